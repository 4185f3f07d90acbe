// Stand-in for the ALOP API (its base address is the setting AppSettings:ExternalApis:Alop:*):
// GET /api/agreements/getConfiguredDmsCategoryList and /api/reports/getConfiguredDmsCategoryList
// answer the seed's categories of that kind (registration-seed.json, "alop"); a call without
// the caller's bearer token is refused.
namespace Stubs.Hosts;

public static class AlopHost
{
    public static WebApplication MapAlopHost(this WebApplication app)
    {
        app.MapGet("/api/{kind:regex(^(agreements|reports)$)}/getConfiguredDmsCategoryList", (string kind, HttpRequest request) =>
            request.Headers.Authorization.ToString().StartsWith("Bearer ")
                ? Results.Json(new { title = kind == "agreements" ? "Acorduri" : "Rapoarte", categories = RegistrationSeed.List("alop." + kind) })
                : Results.Unauthorized());
        return app;
    }
}
