/*
 * Maps the dossier AI routes under /api/ai-dossier. They read and save a category's check prompt,
 * give a folder's check context and run the check, and give the reply letter's context,
 * generation, preview and save. Every route needs a DMS user. The category prompt routes pass that
 * user's unit. The folder routes pass the unit and the user id.
 */
using LandeLor.Services;
using Microsoft.AspNetCore.Mvc;

namespace LandeLor.Endpoints
{
    public static partial class AiEndpoints
    {
        static partial void MapDossier(IEndpointRouteBuilder app)
        {
            // Antiforgery is off for the whole group, so the form-posting reply routes accept
            // posts without an antiforgery token.
            var d = app.MapGroup("/api/ai-dossier").RequireDmsUser().DisableAntiforgery();
            d.MapGet("/category-prompt/{categoryId:int}", (HttpContext h, AiDossierCheckService s, int categoryId, CancellationToken ct) => s.GetCategoryPrompt(categoryId, h.DmsUser()!.UnitId, ct));
            // The prompt is read from the request body as a JSON string and may be null.
            d.MapPost("/category-prompt/{categoryId:int}", (HttpContext h, AiDossierCheckService s, int categoryId, [FromBody] string? prompt, CancellationToken ct) => s.SaveCategoryPrompt(categoryId, h.DmsUser()!.UnitId, prompt, ct));
            d.MapGet("/context/{folderId:int}", (HttpContext h, AiDossierCheckService s, int folderId, CancellationToken ct) => s.GetContext(folderId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, ct));
            d.MapPost("/check/{folderId:int}", (HttpContext h, AiDossierCheckService s, int folderId, [FromBody] string? prompt, CancellationToken ct) => s.Check(folderId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, prompt, ct));
            d.MapGet("/response-context/{folderId:int}", (HttpContext h, AiDossierResponseService s, int folderId, CancellationToken ct) => s.GetResponseContext(folderId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, ct));
            d.MapPost("/response/{folderId:int}/generate", (HttpContext h, AiDossierResponseService s, int folderId, [FromForm] string? prompt, [FromForm] string? fileName, [FromForm] string? additionalInstructions, CancellationToken ct)
                => s.GenerateResponse(folderId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, prompt, fileName, additionalInstructions, ct));
            // Preview and save take a required token and an optional title, text and file name
            // from the form; generation instead takes a prompt, file name and extra instructions.
            d.MapPost("/response/{folderId:int}/preview", (HttpContext h, AiDossierResponseService s, int folderId, [FromForm] string token, [FromForm] string? title, [FromForm] string? text, [FromForm] string? fileName, CancellationToken ct)
                => s.PreviewResponse(folderId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, token, title, text, fileName, ct));
            d.MapPost("/response/{folderId:int}/save", (HttpContext h, AiDossierResponseService s, int folderId, [FromForm] string token, [FromForm] string? title, [FromForm] string? text, [FromForm] string? fileName, CancellationToken ct)
                => s.SaveResponse(folderId, h.DmsUser()!.UnitId, h.DmsUser()!.Id, token, title, text, fileName, ct));
        }
    }
}
