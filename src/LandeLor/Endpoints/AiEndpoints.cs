using LandeLor.Interfaces;

namespace LandeLor.Endpoints
{
    public static class AiEndpoints
    {
        /// <summary>AI import, dossiers and keys: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapAiEndpoints(this IEndpointRouteBuilder app)
        {
            var keys = app.MapGroup("/api/ai-keys").RequireDmsUser();
            keys.MapGet("/get", (HttpContext http, IKeysSettingsService s) => s.GetAsync(http.DmsUser()!.UnitId));
            keys.MapPost("/save", (HttpContext http, IKeysSettingsService s, SaveUnitAiSettingsRequest req) => s.SaveAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id, req));
            keys.MapPost("/reset", (HttpContext http, IKeysSettingsService s) => s.ResetAsync(http.DmsUser()!.UnitId));
            keys.MapGet("/runtime", (HttpContext http, IKeysSettingsService s) => s.GetRuntimeSettingsAsync(http.DmsUser()!.UnitId));
            keys.MapGet("/chatbot-enabled", (HttpContext http, IKeysSettingsService s) => s.IsChatbotAssistantEnabledAsync(http.DmsUser()!.UnitId));
            return app;
        }
    }
}
