/*
 * Maps the AI routes. The key settings live under /api/ai-keys and the import pipeline under
 * /api/ai-import, followed by one anonymous classify route and then the dossier routes. Every
 * route except the anonymous one needs a DMS user, whose unit and, for most routes, user id are
 * passed to the service. Each handler returns the service task, and the framework writes its
 * result as the response.
 */
using IxroNex.Models.Plugin;
using IxroNex.Services.Contracts;
using LandeLor.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace LandeLor.Endpoints
{
    public static partial class AiEndpoints
    {
        /// <summary>AI import, dossiers and keys: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapAiEndpoints(this IEndpointRouteBuilder app)
        {
            var keys = app.MapGroup("/api/ai-keys").RequireDmsUser();
            keys.MapGet("/get", (HttpContext http, IKeysSettingsService s) => s.GetAsync(http.DmsUser()!.UnitId));
            // Only save passes the user id as well as the unit; the other key routes pass just the
            // unit.
            keys.MapPost("/save", (HttpContext http, IKeysSettingsService s, SaveUnitAiSettingsRequest req) => s.SaveAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id, req));
            keys.MapPost("/reset", (HttpContext http, IKeysSettingsService s) => s.ResetAsync(http.DmsUser()!.UnitId));
            keys.MapGet("/runtime", (HttpContext http, IKeysSettingsService s) => s.GetRuntimeSettingsAsync(http.DmsUser()!.UnitId));
            keys.MapGet("/chatbot-enabled", (HttpContext http, IKeysSettingsService s) => s.IsChatbotAssistantEnabledAsync(http.DmsUser()!.UnitId));

            // Antiforgery is off for the import group, so the multipart uploads of start,
            // classify, plugin and dossier text are accepted without a token.
            var ai = app.MapGroup("/api/ai-import").RequireDmsUser().DisableAntiforgery();
            // A null request falls back to a new empty one. The uploaded file collection is copied
            // into a list for the service.
            ai.MapPost("/start", (HttpContext h, IAIImportService s, [FromForm] AIImportStartRequest req, IFormFileCollection files) => s.StartAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req ?? new(), files.ToList()));
            ai.MapPost("/pdf-bytes", (HttpContext h, IAIImportService s, AIImportPdfBytesMinimalRequest req) => s.ImportPdfBytesAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req));
            // The :int constraint means a non-numeric job id does not match the route at all,
            // instead of reaching the service.
            ai.MapGet("/status/{jobId:int}", (HttpContext h, IAIImportService s, int jobId) => s.GetStatusAsync(jobId, h.DmsUser()!.UnitId, h.DmsUser()!.Id));
            ai.MapPost("/finalize/{jobId:int}", (HttpContext h, IAIImportService s, int jobId, AIImportFinalizeRequest req) => s.FinalizeAsync(jobId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, req));
            ai.MapPost("/cleanup/{jobId:int}", (HttpContext h, IAIImportService s, int jobId) => s.CleanupAsync(jobId, h.DmsUser()!.UnitId, h.DmsUser()!.Id));
            ai.MapPost("/override-category/{jobId:int}", (HttpContext h, IAIImportService s, int jobId, AIImportOverrideCategoryRequest req) => s.OverrideCategoryAsync(jobId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, req));
            // Both the job id and the import file id must be integers for this route to match.
            ai.MapPost("/remove-file/{jobId:int}/{importFileId:int}", (HttpContext h, IAIImportService s, int jobId, int importFileId) => s.RemoveFileFromJobAsync(jobId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, importFileId));
            ai.MapPost("/classify", (HttpContext h, IAIImportService s, [FromForm] AIImportClassifyRequest req, IFormFile file) => s.ClassifyAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req, file));
            ai.MapPost("/classify-for-category", (HttpContext h, IAIImportService s, [FromForm] AIImportClassifyForCategoryRequest req, IFormFile file) => s.ClassifyForCategoryAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req, file));
            // The system folder routes take no body; only the caller's unit and user id are
            // passed.
            ai.MapPost("/system-folders/facturi", (HttpContext h, IAIImportService s) => s.EnsureSystemFacturiFoldersAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id));
            ai.MapPost("/system-folders/succesiuni", (HttpContext h, IAIImportService s) => s.EnsureSystemSuccesiuniFoldersAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id));
            ai.MapPost("/system-folders/archive", (HttpContext h, IAIImportService s) => s.EnsureSystemArchiveFoldersAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id));
            // The folder name is bound from the query string, since it is not a route segment.
            ai.MapGet("/folder-id", (HttpContext h, IAIImportService s, string name) => s.GetFolderIdByNameAsync(h.DmsUser()!.UnitId, name));
            ai.MapPost("/check-duplicates", (HttpContext h, IAIImportService s, CheckDuplicatesRequest req) => s.CheckDuplicatesAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req));
            ai.MapPost("/plugin/suggest-categories", (HttpContext h, IAIImportService s, [FromForm] PluginAiSuggestCategoriesRequestDto req, IFormFile file) => s.SuggestPluginCategoriesAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req, file));
            ai.MapPost("/plugin/extract-fields", (HttpContext h, IAIImportService s, [FromForm] PluginAiExtractFieldsRequestDto req, IFormFile file) => s.ExtractPluginFieldsForCategoryAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, req, file));
            // Only this route takes a CancellationToken, which minimal APIs bind to the request's
            // abort token.
            ai.MapPost("/dossier-text", (HttpContext h, IAIImportService s, IFormFile file, CancellationToken ct) => s.ExtractDossierTextAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, file, ct));

            // Mapped outside any group and without RequireDmsUser, so no unit or user id is
            // passed; antiforgery is disabled on this route alone.
            app.MapPost("/api/public/ai-import/classify-for-category", (IAIImportService s, [FromForm] AIImportClassifyForCategoryRequest req, IFormFile file) => s.ClassifyForCategoryPublicAsync(req, file)).DisableAntiforgery();
            // The dossier routes build their own group from app, with their own user requirement
            // and antiforgery setting.
            MapDossier(app);
            return app;
        }

        /// <summary>The dossier check and reply letter routes (AiEndpoints.Dossier.cs, joined with IWorkFlowService).</summary>
        static partial void MapDossier(IEndpointRouteBuilder app);
    }
}
