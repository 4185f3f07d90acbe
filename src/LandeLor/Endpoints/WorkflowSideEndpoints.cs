using IxroNex.Models.DocumentManageement;
using LandeLor.Interfaces;
using LandeLor.Services;
using LandeLor.Workflow;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Endpoints
{
    public static class WorkflowSideEndpoints
    {
        /// <summary>Services around the workflow: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapWorkflowSideEndpoints(this IEndpointRouteBuilder app)
        {
            var api = app.MapGroup("/api/WorkflowSide").RequireDmsUser().DisableAntiforgery();

            // S4, S5: tasks that a step makes in the tasks module
            api.MapGet("/step-tasks", (int flowTemplateStepId, HttpContext http, IWorkflowStepTaskService s) => s.GetStepTasksAsync(flowTemplateStepId, http.DmsUser()!.UnitId));
            api.MapPost("/step-tasks", (UpsertFlowStepTaskRequest req, HttpContext http, IWorkflowStepTaskService s) => s.UpsertStepTaskAsync(req, http.DmsUser()!.UnitId));
            api.MapDelete("/step-tasks/{id:int}", (int id, HttpContext http, IWorkflowStepTaskService s) => s.DeleteStepTaskAsync(id, http.DmsUser()!.UnitId));
            api.MapPost("/step-tasks/create/{filesStepId:int}", async (int filesStepId, string trigger, string? encodedTicketId, HttpContext http, IApplicationDbContext db, IWorkflowStepTaskService s) =>
                await s.CreateTasksForStepAsync(await FilesStep(db, filesStepId), http.DmsUser()!.Id, trigger, encodedTicketId));
            api.MapPost("/step-tasks/complete/{filesStepId:int}", async (int filesStepId, IApplicationDbContext db, IWorkflowStepTaskService s) =>
                await s.CompleteTasksForStepAsync(await FilesStep(db, filesStepId)));

            // S6, S7: API triggers of a step
            api.MapGet("/api-triggers", (int flowTemplateStepId, HttpContext http, IWorkflowApiTriggerService s) => s.GetStepApiTriggersAsync(flowTemplateStepId, http.DmsUser()!.UnitId));
            api.MapPost("/api-triggers", (UpsertFlowStepApiTriggerRequest req, HttpContext http, IWorkflowApiTriggerService s) => s.UpsertStepApiTriggerAsync(req, http.DmsUser()!.UnitId));
            api.MapDelete("/api-triggers/{id:int}", (int id, HttpContext http, IWorkflowApiTriggerService s) => s.DeleteStepApiTriggerAsync(id, http.DmsUser()!.UnitId));
            api.MapPost("/api-triggers/run/{filesStepId:int}", async (int filesStepId, string trigger, string? encodedTicketId, HttpContext http, IApplicationDbContext db, IWorkflowApiTriggerService s) =>
                await s.RunTriggersForStepAsync(await FilesStep(db, filesStepId), trigger, http.DmsUser()!.Id, encodedTicketId));

            // S13: the unit's letterhead, footer and watermark
            api.MapGet("/unit-header", (HttpContext http, UnitDocumentHeaderService s) => s.GetAsync(http.DmsUser()!.UnitId));
            api.MapGet("/unit-footer", (HttpContext http, UnitDocumentHeaderService s) => s.GetFooterAsync(http.DmsUser()!.UnitId));
            api.MapGet("/unit-watermark", (HttpContext http, UnitDocumentHeaderService s) => s.GetWatermarkAsync(http.DmsUser()!.UnitId));
            api.MapPost("/unit-header/prepare", async (IFormFile file, bool? footer) => UnitDocumentHeaderService.Prepare(await Bytes(file), file.FileName, footer == true));
            api.MapPost("/unit-watermark/prepare", async (IFormFile file) => UnitDocumentWatermark.PrepareImage(await Bytes(file), file.FileName));
            api.MapPost("/unit-watermark/render", (UnitDocumentWatermarkDto watermark) => Results.File(UnitDocumentWatermark.Render(watermark), "image/png"));
            api.MapPost("/unit-header/apply-docx", async (IFormFile file, HttpContext http, UnitDocumentHeaderService s) =>
                Results.File(await s.ApplyDocxAsync(await Bytes(file), http.DmsUser()!.UnitId), file.ContentType, file.FileName));
            api.MapPost("/unit-header/apply", async (IFormFile file, HttpContext http, UnitDocumentHeaderService s) =>
                Results.File(await s.ApplyGeneratedFileAsync(await Bytes(file), file.ContentType, http.DmsUser()!.UnitId), file.ContentType, file.FileName));
            api.MapPost("/unit-header/mark-pdf", async (IFormFile file, string marker) => Results.File(UnitDocumentHeaderService.MarkPdf(await Bytes(file), marker), "application/pdf", file.FileName));

            // S17: upload check
            api.MapPost("/upload-check", async (IFormFileCollection files, string allowedExtensions) =>
                (await UploadFileSecurity.ValidateAndSanitizeFiles(files.ToList(), allowedExtensions.Split(','))).Select(f => f.FileName));
            api.MapPost("/remove-html", ([FromBody] string text) => UploadFileSecurity.RemoveHtmlFromText(text));

            // S10: public document status
            var open = app.MapGroup("/api/public/WorkflowSide");
            open.MapGet("/document-status", async (int unitId, string? registrationNumber, string? cnp, PublicDocumentStatusService s) =>
                await s.FindAsync(unitId, registrationNumber, cnp) is { } found ? Results.Ok(found) : Results.NotFound());
            open.MapGet("/document-status-link/{unitId:int}", (int unitId, string? actionType, IConfiguration c, IHttpContextAccessor h) =>
                actionType is null || DocumentStatusLinks.IsDocumentStatus(actionType) ? Results.Ok(DocumentStatusLinks.ForUnit(unitId, c, h)) : Results.NotFound());
            return app;
        }

        static async Task<DmsFilesStep> FilesStep(IApplicationDbContext db, int id) =>
            await db.DmsFilesSteps.FindAsync(id) ?? throw new KeyNotFoundException("Pasul nu există.");

        static async Task<byte[]> Bytes(IFormFile file)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }
    }
}
