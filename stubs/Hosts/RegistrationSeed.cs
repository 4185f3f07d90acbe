// Seed of the stand-ins for the registration area's outside hosts (ANAF, tax module, ALOP):
// registration-seed.json, read once.
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class RegistrationSeed
{
    private static readonly Lazy<JsonObject> Seed = new(() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registration-seed.json")))!.AsObject());

    public static JsonArray List(string path) =>
        path.Split('.').Aggregate((JsonNode)Seed.Value, (node, key) => node[key]!).AsArray();
}
