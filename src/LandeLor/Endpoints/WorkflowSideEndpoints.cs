/*
 * Maps the routes around the workflow engine in two groups. The user-bound /api/WorkflowSide group
 * covers step e-mail alerts, folder alerts, step tasks, API triggers, the unit's header, footer
 * and watermark, PDF anonymisation, external-signing preparation, folder metadata, unit config
 * cloning and upload checks. The public /api/public/WorkflowSide group serves public folders and
 * uploads, document status lookups and the external signer's token-based actions. Both groups
 * disable antiforgery so uploaded files bind without a token. Two helpers are shared: FilesStep
 * loads a step record by id or throws KeyNotFoundException, and Bytes buffers an uploaded file
 * into a byte array.
 */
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
            // Minimal APIs check antiforgery tokens for form and IFormFile binding by default;
            // disabling it on the group lets the upload routes bind files without a token.
            var api = app.MapGroup("/api/WorkflowSide").RequireDmsUser().DisableAntiforgery();

            // e-mails of a step
            api.MapGet("/email-alerts", (int flowTemplateStepId, HttpContext http, IWorkflowEmailAlertService s) => s.GetStepEmailAlertsAsync(flowTemplateStepId, http.DmsUser()!.UnitId));
            // Upserts and deletes of step alerts, tasks and triggers carry the caller's unit id
            // into the service.
            api.MapPost("/email-alerts", (UpsertFlowStepEmailAlertRequest req, HttpContext http, IWorkflowEmailAlertService s) => s.UpsertStepEmailAlertAsync(req, http.DmsUser()!.UnitId));
            api.MapDelete("/email-alerts/{id:int}", (int id, HttpContext http, IWorkflowEmailAlertService s) => s.DeleteStepEmailAlertAsync(id, http.DmsUser()!.UnitId));
            // The step record is loaded first through FilesStep, so an unknown filesStepId ends in
            // KeyNotFoundException before any alert is sent; the caller's user id goes with it.
            api.MapPost("/email-alerts/step-completed/{filesStepId:int}", async (int filesStepId, HttpContext http, IApplicationDbContext db, IWorkflowEmailAlertService s) =>
                await s.SendAlertsOnStepCompletedAsync(await FilesStep(db, filesStepId), http.DmsUser()!.Id));
            api.MapPost("/email-alerts/step-entered/{filesStepId:int}", async (int filesStepId, HttpContext http, IApplicationDbContext db, IWorkflowEmailAlertService s) =>
                await s.SendEmailOnStepEnteredAsync(await FilesStep(db, filesStepId), http.DmsUser()!.Id));

            // folder alerts
            api.MapPost("/folder-alerts/get", (List<int> folderIds, HttpContext http, IFolderAlertService s) => s.GetAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id, folderIds));
            api.MapPost("/folder-alerts", (FolderAlertConfigurationDto configuration, HttpContext http, IFolderAlertService s) => s.SaveAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id, configuration));
            // eventName and itemName are required query values; itemFileFolderId is optional.
            api.MapPost("/folder-alerts/dispatch/{folderId:int}", (int folderId, string eventName, string itemName, int? itemFileFolderId, HttpContext http, IFolderAlertService s) =>
                s.DispatchAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id, folderId, eventName, itemName, itemFileFolderId));
            api.MapPost("/folder-alerts/dispatch-item/{fileFolderId:int}", (int fileFolderId, string eventName, HttpContext http, IFolderAlertService s) =>
                s.DispatchForItemAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id, fileFolderId, eventName));

            // tasks that a step makes in the tasks module
            api.MapGet("/step-tasks", (int flowTemplateStepId, HttpContext http, IWorkflowStepTaskService s) => s.GetStepTasksAsync(flowTemplateStepId, http.DmsUser()!.UnitId));
            api.MapPost("/step-tasks", (UpsertFlowStepTaskRequest req, HttpContext http, IWorkflowStepTaskService s) => s.UpsertStepTaskAsync(req, http.DmsUser()!.UnitId));
            api.MapDelete("/step-tasks/{id:int}", (int id, HttpContext http, IWorkflowStepTaskService s) => s.DeleteStepTaskAsync(id, http.DmsUser()!.UnitId));
            // trigger is required and encodedTicketId optional. The service takes the user id
            // before the trigger here, while RunTriggersForStepAsync below takes it after.
            api.MapPost("/step-tasks/create/{filesStepId:int}", async (int filesStepId, string trigger, string? encodedTicketId, HttpContext http, IApplicationDbContext db, IWorkflowStepTaskService s) =>
                await s.CreateTasksForStepAsync(await FilesStep(db, filesStepId), http.DmsUser()!.Id, trigger, encodedTicketId));
            // Completing tasks needs only the loaded step, not the caller.
            api.MapPost("/step-tasks/complete/{filesStepId:int}", async (int filesStepId, IApplicationDbContext db, IWorkflowStepTaskService s) =>
                await s.CompleteTasksForStepAsync(await FilesStep(db, filesStepId)));

            // API triggers of a step
            api.MapGet("/api-triggers", (int flowTemplateStepId, HttpContext http, IWorkflowApiTriggerService s) => s.GetStepApiTriggersAsync(flowTemplateStepId, http.DmsUser()!.UnitId));
            api.MapPost("/api-triggers", (UpsertFlowStepApiTriggerRequest req, HttpContext http, IWorkflowApiTriggerService s) => s.UpsertStepApiTriggerAsync(req, http.DmsUser()!.UnitId));
            api.MapDelete("/api-triggers/{id:int}", (int id, HttpContext http, IWorkflowApiTriggerService s) => s.DeleteStepApiTriggerAsync(id, http.DmsUser()!.UnitId));
            // Loads the step as the task routes do; the caller's id and the optional
            // encodedTicketId go with the trigger.
            api.MapPost("/api-triggers/run/{filesStepId:int}", async (int filesStepId, string trigger, string? encodedTicketId, HttpContext http, IApplicationDbContext db, IWorkflowApiTriggerService s) =>
                await s.RunTriggersForStepAsync(await FilesStep(db, filesStepId), trigger, http.DmsUser()!.Id, encodedTicketId));

            // the unit's letterhead, footer and watermark
            api.MapGet("/unit-header", (HttpContext http, UnitDocumentHeaderService s) => s.GetAsync(http.DmsUser()!.UnitId));
            api.MapGet("/unit-footer", (HttpContext http, UnitDocumentHeaderService s) => s.GetFooterAsync(http.DmsUser()!.UnitId));
            api.MapGet("/unit-watermark", (HttpContext http, UnitDocumentHeaderService s) => s.GetWatermarkAsync(http.DmsUser()!.UnitId));
            // Preparation is static and touches no unit: it reads the whole upload into bytes.
            // footer is true only when the query says true, so null and false both prepare a
            // header.
            api.MapPost("/unit-header/prepare", async (IFormFile file, bool? footer) => UnitDocumentHeaderService.Prepare(await Bytes(file), file.FileName, footer == true));
            api.MapPost("/unit-watermark/prepare", async (IFormFile file) => UnitDocumentWatermark.PrepareImage(await Bytes(file), file.FileName));
            // The three save routes share SaveAsync and differ only in the key. Header and footer
            // share one DTO type and serializer, so the key alone tells them apart once stored.
            api.MapPost("/unit-header/save", (UnitDocumentHeaderDto header, HttpContext http, UnitDocumentHeaderService s) => s.SaveAsync("UnitDocumentHeader", http.DmsUser()!.UnitId, UnitDocumentHeaderService.Serialize(header)));
            api.MapPost("/unit-footer/save", (UnitDocumentHeaderDto footer, HttpContext http, UnitDocumentHeaderService s) => s.SaveAsync("UnitDocumentFooter", http.DmsUser()!.UnitId, UnitDocumentHeaderService.Serialize(footer)));
            api.MapPost("/unit-watermark/save", (UnitDocumentWatermarkDto watermark, HttpContext http, UnitDocumentHeaderService s) => s.SaveAsync("UnitDocumentWatermark", http.DmsUser()!.UnitId, UnitDocumentWatermark.Serialize(watermark)));
            // Renders the posted watermark settings to a PNG without saving anything.
            api.MapPost("/unit-watermark/render", (UnitDocumentWatermarkDto watermark) => Results.File(UnitDocumentWatermark.Render(watermark), "image/png"));
            // The result goes back under the upload's own content type and file name.
            api.MapPost("/unit-header/apply-docx", async (IFormFile file, HttpContext http, UnitDocumentHeaderService s) =>
                Results.File(await s.ApplyDocxAsync(await Bytes(file), http.DmsUser()!.UnitId), file.ContentType, file.FileName));
            api.MapPost("/unit-header/apply", async (IFormFile file, HttpContext http, UnitDocumentHeaderService s) =>
                Results.File(await s.ApplyGeneratedFileAsync(await Bytes(file), file.ContentType, http.DmsUser()!.UnitId), file.ContentType, file.FileName));
            // marker is a required query string; the stamped result is sent as application/pdf
            // under the upload's name.
            api.MapPost("/unit-header/mark-pdf", async (IFormFile file, string marker) => Results.File(UnitDocumentHeaderService.MarkPdf(await Bytes(file), marker), "application/pdf", file.FileName));

            // PDF anonymisation
            api.MapPost("/anonymize", async (IFormFile file, HttpContext http, IPublicDocumentAnonymizationService s) => Results.File(await s.AnonymizePdfAsync(await Bytes(file), http.DmsUser()!.UnitId), "application/pdf", file.FileName));

            // external signing invitation; folder metadata from a file; a unit's configuration cloned
            api.MapPost("/external-signing/prepare/{filesStepId:int}", (int filesStepId, string? publicBaseUrl, ExternalSigningService s) => s.PrepareAsync(filesStepId, publicBaseUrl));
            // publicBaseUrl is optional; the recipient arrives as the JSON body.
            api.MapPost("/external-signing/prepare-for/{filesStepId:int}", (int filesStepId, string? publicBaseUrl, ExternalSigningConfiguration recipient, ExternalSigningService s) => s.PrepareForRecipientAsync(filesStepId, publicBaseUrl, recipient));
            api.MapPost("/external-signing/send/{filesStepId:int}", (int filesStepId, ExternalSigningService s) => s.SendInvitationAsync(filesStepId));
            api.MapGet("/folder-metadata/{folderId:int}", (int folderId, HttpContext http, FolderWorkflowMetadataService s) => s.GetSelection(folderId, http.DmsUser()!.UnitId, http.DmsUser()!.Id));
            api.MapPost("/folder-metadata/{folderId:int}/apply/{sourceFileFolderId:int}", (int folderId, int sourceFileFolderId, HttpContext http, FolderWorkflowMetadataService s) => s.Apply(folderId, sourceFileFolderId, http.DmsUser()!.UnitId, http.DmsUser()!.Id));
            // Both unit ids come from the route, not from the caller's unit.
            api.MapPost("/admin-clone/{sourceUnitId:int}/{targetUnitId:int}", (int sourceUnitId, int targetUnitId, IAdminCloneService s) => s.CloneGeneralConfigAsync(sourceUnitId, targetUnitId));

            // upload check
            api.MapPost("/upload-check", async (IFormFileCollection files, string allowedExtensions) =>
                (await UploadFileSecurity.ValidateAndSanitizeFiles(files.ToList(), allowedExtensions.Split(','))).Select(f => f.FileName));
            // [FromBody] on a string reads the body as a JSON string, so the client posts a quoted
            // string.
            api.MapPost("/remove-html", ([FromBody] string text) => UploadFileSecurity.RemoveHtmlFromText(text));

            // public document status; public upload
            var open = app.MapGroup("/api/public/WorkflowSide").DisableAntiforgery();
            // Returns just the Id of the folder found or created, as a bare number.
            open.MapPost("/folder", async (int unitId, string name, int? parentId, IPublicDocumentManagementService s) => (await s.GetOrCreateFolderForPublicAsync(unitId, name, parentId)).Id);
            // categoryId is a required query int; the single file binds from the multipart form.
            open.MapPost("/upload/{unitId:int}/{folderId:int}", (int unitId, int folderId, int categoryId, IFormFile file, IPublicDocumentManagementService s) =>
                s.UploadSingleFileToFolderPublicAsync(folderId, unitId, file, categoryId));
            // Each posted file is read fully into memory and repacked as a FormFileLikeDTO with
            // Exists set to true. The service's tuple is returned as an object whose fileFolderId
            // is the new id, not the optional one from the query.
            open.MapPost("/upload-files/{unitId:int}/{folderId:int}", async (int unitId, int folderId, int? categoryId, int? fileFolderId, IFormFileCollection files, IPublicDocumentManagementService s) =>
            {
                var list = new List<FormFileLikeDTO>();
                foreach (var f in files) list.Add(new FormFileLikeDTO { FileBytes = await Bytes(f), FileName = f.FileName, Name = f.Name, ContentType = f.ContentType, Length = f.Length, Exists = true });
                var (fileId, newFileFolderId) = await s.UploadFilesToAzureForPublicAsync(folderId, unitId, list, categoryId, fileFolderId);
                return new { fileId, fileFolderId = newFileFolderId };
            });
            // registrationNumber and cnp are both optional; a null result from FindAsync becomes a
            // 404.
            open.MapGet("/document-status", async (int unitId, string? registrationNumber, string? cnp, PublicDocumentStatusService s) =>
                await s.FindAsync(unitId, registrationNumber, cnp) is { } found ? Results.Ok(found) : Results.NotFound());
            // With no actionType, or one that DocumentStatusLinks.IsDocumentStatus accepts, the
            // unit's link is returned; any other actionType gives a 404.
            open.MapGet("/document-status-link/{unitId:int}", (int unitId, string? actionType, IConfiguration c, IHttpContextAccessor h) =>
                actionType is null || DocumentStatusLinks.IsDocumentStatus(actionType) ? Results.Ok(DocumentStatusLinks.ForUnit(unitId, c, h)) : Results.NotFound());
            // the external signer's public actions
            open.MapGet("/external-signing/{token}", (string token, ExternalSigningService s) => s.GetInfoAsync(token));
            // The document is always sent as application/pdf, under the name the service returns.
            open.MapGet("/external-signing/{token}/documents/{documentId:int}", async (string token, int documentId, ExternalSigningService s) =>
            {
                var (bytes, name) = await s.GetDocumentAsync(token, documentId);
                return Results.File(bytes, "application/pdf", name);
            });
            // The remote IP is passed as a string, or as an empty string when the connection has
            // none.
            open.MapPost("/external-signing/{token}/sign", (string token, ExternalSigningSubmission request, HttpContext http, ExternalSigningService s) => s.SignAsync(token, request, http.Connection.RemoteIpAddress?.ToString() ?? ""));
            // The uploaded file is buffered and handed over as bytes with the token and document
            // id.
            open.MapPost("/external-signing/{token}/verify/{documentId:int}", async (string token, int documentId, IFormFile file, ExternalSigningService s) => await s.VerifyElectronicAsync(token, documentId, await Bytes(file)));
            open.MapPost("/external-signing/{token}/upload/{documentId:int}", async (string token, int documentId, string fullName, IFormFile file, HttpContext http, ExternalSigningService s) =>
                await s.UploadElectronicAsync(token, documentId, fullName, await Bytes(file), http.Connection.RemoteIpAddress?.ToString() ?? ""));
            // recipients is a nullable JSON body, so completion can be posted with no body.
            open.MapPost("/external-signing/{token}/complete", (string token, List<WorkflowExternalSigningRecipient>? recipients, ExternalSigningService s) => s.CompleteAsync(token, recipients));
            return app;
        }

        /// <summary>
        /// FindAsync looks the step up by primary key. A null result becomes KeyNotFoundException,
        /// which each step route above relies on to stop before calling its service.
        /// </summary>
        static async Task<DmsFilesStep> FilesStep(IApplicationDbContext db, int id) =>
            await db.DmsFilesSteps.FindAsync(id) ?? throw new KeyNotFoundException("Pasul nu există.");

        /// <summary>
        /// Copies the whole upload into a MemoryStream and returns a new array of its bytes, so
        /// large files are held fully in memory. The stream is disposed when the method ends.
        /// </summary>
        static async Task<byte[]> Bytes(IFormFile file)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }
    }
}
