// Stand-in for ANAF's company lookup (webservicesp.anaf.ro, api/PlatitorTvaRest/v9/tva): each
// requested CUI is looked up in registration-seed.json ("anaf") and answered under "found" with its
// date_generale for the requested date, or listed under "notFound".
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class AnafHost
{
    public static WebApplication MapAnafHost(this WebApplication app)
    {
        app.MapPost("/api/PlatitorTvaRest/v9/tva", (JsonArray body) =>
        {
            var found = new JsonArray();
            var notFound = new JsonArray();
            foreach (var item in body)
            {
                var cui = item?["cui"]?.GetValue<int>() ?? 0;
                var company = RegistrationSeed.List("anaf").FirstOrDefault(c => c!["cui"]!.GetValue<int>() == cui);
                if (company is null) { notFound.Add(cui); continue; }
                var general = company.DeepClone().AsObject();
                general["data"] = item?["data"]?.GetValue<string>();
                found.Add(new JsonObject { ["date_generale"] = general });
            }
            return Results.Json(new JsonObject { ["cod"] = 200, ["message"] = "SUCCESS", ["found"] = found, ["notFound"] = notFound });
        });
        return app;
    }
}
