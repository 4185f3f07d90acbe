// Stand-in for the external tax module the online forms pay into (its address comes from the
// unit's tax credential): POST /taxe/login signs in a user of registration-seed.json ("taxUsers")
// and gives a token; GET /taxe/taxe-fara-debit lists the seed's no-debit taxes; POST
// /taxe/confirmare-plata records a confirmed payment (refused for an unknown tax key or a repeated
// Idempotency-Key); GET /taxe/confirmari shows what was recorded.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class TaxModuleHost
{
    public static WebApplication MapTaxModuleHost(this WebApplication app)
    {
        var tokens = new ConcurrentDictionary<string, string>();
        var confirmed = new ConcurrentDictionary<string, JsonObject>();
        bool Signed(HttpRequest r) => tokens.ContainsKey(r.Headers.Authorization.ToString().Replace("Bearer ", ""));

        app.MapPost("/taxe/login", (JsonObject body) =>
        {
            var user = RegistrationSeed.List("taxUsers").FirstOrDefault(u =>
                u!["username"]!.GetValue<string>() == body["username"]?.GetValue<string>()
                && u["password"]!.GetValue<string>() == body["password"]?.GetValue<string>());
            if (user is null) return Results.Unauthorized();
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user["username"]!.GetValue<string>();
            return Results.Json(new { data = new { token } });
        });
        app.MapGet("/taxe/taxe-fara-debit", (HttpRequest request) =>
            Signed(request) ? Results.Json(RegistrationSeed.List("taxes")) : Results.Unauthorized());
        app.MapPost("/taxe/confirmare-plata", (HttpRequest request, JsonObject body) =>
        {
            if (!Signed(request)) return Results.Unauthorized();
            var key = request.Headers["Idempotency-Key"].ToString();
            var taxKeys = body["obligations"]!.AsArray().Select(o => o!["cheie_taxa"]!.GetValue<int>().ToString());
            if (!taxKeys.All(k => RegistrationSeed.List("taxes").Any(t => t!["taxa"]!.GetValue<string>() == k)))
                return Results.Json(new { isSuccess = false, message = "Taxă necunoscută." });
            return Results.Json(new { isSuccess = confirmed.TryAdd(key, body) });
        });
        app.MapGet("/taxe/confirmari", () => Results.Json(confirmed.Values));
        return app;
    }
}
