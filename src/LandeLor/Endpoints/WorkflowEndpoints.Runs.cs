/*
 * Maps the flow-run routes under /api/workflow onto IWorkFlowService. These cover starting and
 * advancing flows, returning, restarting and cancelling them, reading progress and history,
 * listing files in work, and directory lookups. Request records define the JSON bodies. Wherever a
 * handler passes the caller's user id, unit id or admin flag, it takes them from http.DmsUser()
 * through the three small helpers, not from the request. The clone route resolves the concrete
 * WorkFlowService and the db context to load the file entity itself.
 */
using DevExtreme.AspNet.Mvc;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Services;
using SyviTecDB.Models;

namespace LandeLor.Endpoints
{
    public static partial class WorkflowEndpoints
    {
        /// <summary>
        /// JSON body of /flows/start; the starting user is not in it but comes from the DmsUser.
        /// </summary>
        public record StartFlowRequest(int FileFolderId, int FlowTemplateId, PetentDataDTO PetentData);
        /// <summary>
        /// Body shared by /flows/individual and /flows/individual/steps. PetentData, CategoryId and
        /// SendEmailOnEnter are read only when starting the flow, and PublicManualResponse only
        /// when adding a step, where it defaults to false if omitted.
        /// </summary>
        public record IndividualFlowRequest(int FileFolderId, int? DepartmentId, int? PersonId, string Tags, string Comments, PetentDataDTO PetentData,
            List<IndividualAssigneeDTO> Assignees, string AdvancePolicy, int? CategoryId, bool? SendEmailOnEnter, bool PublicManualResponse = false);
        /// <summary>
        /// Body of /flows/complete; ExternalSigningRecipients may be null and is passed on
        /// unchanged.
        /// </summary>
        public record CompleteStepRequest(int NewFileFolderId, int PreviousFileFolderId, string Comments, string Tags, List<WorkflowExternalSigningRecipient>? ExternalSigningRecipients);
        /// <summary>
        /// A null TargetFlowTemplateStepId selects a return to the previous step instead of a
        /// chosen one.
        /// </summary>
        public record ReturnRequest(string Reason, int? TargetFlowTemplateStepId);
        public record RestartRequest(int ExpectedStepId, string Reason);
        public record CommentRequest(string Comment);

        /// <summary>
        /// The three helpers dereference DmsUser() with !, so they rely on a user being present for
        /// every request that reaches this group.
        /// </summary>
        private static int UserId(HttpContext http) => http.DmsUser()!.Id;
        private static int UnitId(HttpContext http) => http.DmsUser()!.UnitId;
        /// <summary>
        /// True for an admin or a super admin; the flag feeds the restart routes.
        /// </summary>
        private static bool IsAdmin(HttpContext http) => http.DmsUser()!.IsAdmin || http.DmsUser()!.IsSuperAdmin;

        // Flow runs: start, complete, return, restart, cancel; views, work lists, directory, files of a flow.
        // CompleteExternalSigningAsync is reached through ExternalSigningService's public signing route.
        static partial void MapRuns(IEndpointRouteBuilder app)
        {
            var wf = app.MapGroup("/api/workflow").RequireDmsUser();
            wf.MapPost("/flows/start", (HttpContext http, StartFlowRequest b, IWorkFlowService s) => s.RegisterAndStartFlowAsync(b.FileFolderId, b.FlowTemplateId, UserId(http), b.PetentData));
            wf.MapPost("/flows/individual", (HttpContext http, IndividualFlowRequest b, IWorkFlowService s) =>
                s.RegisterAndStartIndividualFlowAsync(b.FileFolderId, UserId(http), b.DepartmentId, b.PersonId, b.Tags, b.Comments, b.PetentData, b.Assignees, b.AdvancePolicy, b.CategoryId, b.SendEmailOnEnter));
            // AdvancePolicy can still be null when the JSON omits it. Here it falls back to "any",
            // while /flows/individual passes it on unchanged.
            wf.MapPost("/flows/individual/steps", (HttpContext http, IndividualFlowRequest b, IWorkFlowService s) =>
                s.AddIndividualStepAsync(b.FileFolderId, UserId(http), b.DepartmentId, b.PersonId, b.Tags, b.Comments, b.Assignees, b.AdvancePolicy ?? "any", b.PublicManualResponse));
            wf.MapGet("/flows/individual/emailapproval", (HttpContext http, IWorkFlowService s) => s.GetManualFlowEmailApprovalDefaultAsync(UnitId(http)));
            wf.MapPost("/flows/{fileFolderId:int}/finalize", (int fileFolderId, HttpContext http, PetentDataDTO b, IWorkFlowService s) => s.RegisterAndFinalizeFlowAsync(fileFolderId, UserId(http), b));
            wf.MapPost("/flows/{fileFolderId:int}/official", (int fileFolderId, HttpContext http, PetentDataDTO b, IWorkFlowService s) => s.RegisterOfficialFlowInProgressAsync(fileFolderId, UserId(http), b));
            wf.MapPost("/flows/complete", (HttpContext http, CompleteStepRequest b, IWorkFlowService s) =>
                s.CompleteCurrentStep(b.NewFileFolderId, b.PreviousFileFolderId, UserId(http), b.Comments, b.Tags, b.ExternalSigningRecipients));
            // The GET form checks a return target given as a required query int; the POST below
            // performs the return.
            wf.MapGet("/flows/{fileFolderId:int}/return", (int fileFolderId, int targetFlowTemplateStepId, IWorkFlowService s) => s.ValidateReturnTargetAsync(fileFolderId, targetFlowTemplateStepId));
            // Example: a body {Reason: "x", TargetFlowTemplateStepId: 12} goes to
            // ReturnSelectedStepAsync with 12, while the same body without the id goes to
            // ReturnToPreviousStep.
            wf.MapPost("/flows/{fileFolderId:int}/return", (int fileFolderId, HttpContext http, ReturnRequest b, IWorkFlowService s) => b.TargetFlowTemplateStepId.HasValue
                ? s.ReturnSelectedStepAsync(fileFolderId, UserId(http), b.Reason, b.TargetFlowTemplateStepId) : s.ReturnToPreviousStep(fileFolderId, UserId(http), b.Reason));
            wf.MapGet("/flows/{fileFolderId:int}/restart", (int fileFolderId, HttpContext http, IWorkFlowService s) => s.GetRestartStateAsync(fileFolderId, UserId(http), UnitId(http), IsAdmin(http)));
            // The restart is awaited and then answered with a 200 without a body; the caller's
            // user, unit and admin flag travel with ExpectedStepId.
            wf.MapPost("/flows/{fileFolderId:int}/restart", async (int fileFolderId, HttpContext http, RestartRequest b, IWorkFlowService s) =>
            {
                await s.RestartWorkflowAsync(fileFolderId, b.ExpectedStepId, UserId(http), UnitId(http), IsAdmin(http), b.Reason);
                return Results.Ok();
            });
            wf.MapPost("/flows/{fileFolderId:int}/cancel", (int fileFolderId, HttpContext http, CommentRequest b, IWorkFlowService s) => s.CancelFlowAsync(fileFolderId, UserId(http), b.Comment));

            wf.MapGet("/flows/{fileFolderId:int}/progress", (int fileFolderId, IWorkFlowService s) => s.GetFlowProgress(fileFolderId));
            wf.MapGet("/flows/{fileFolderId:int}/history", (int fileFolderId, IWorkFlowService s) => s.GetWorkflowHistoryForFile(fileFolderId));
            wf.MapGet("/flows/{fileFolderId:int}/preview", (int fileFolderId, IWorkFlowService s) => s.GetWorkflowStepsPreview(fileFolderId));
            wf.MapGet("/flows/{fileFolderId:int}/status", (int fileFolderId, IWorkFlowService s) => s.GetCurrentWorkflowStatusAsync(fileFolderId));
            wf.MapGet("/flows/{fileFolderId:int}/active", (int fileFolderId, IWorkFlowService s) => s.IsFileInActiveFlow(fileFolderId));

            // scope is a required query string passed to the service unchanged.
            wf.MapGet("/files", (HttpContext http, string scope, IWorkFlowService s) => s.GetFilesInWorkflowAsync(UserId(http), scope));
            // A missing skip or take becomes 0 in the DevExtreme load options, and
            // RequireTotalCount asks for the total count alongside the page.
            wf.MapGet("/files/dx", (HttpContext http, string scope, int? skip, int? take, IWorkFlowService s) =>
                s.GetFilesInWorkflowDxAsync(UserId(http), scope, new DataSourceLoadOptions { Skip = skip ?? 0, Take = take ?? 0, RequireTotalCount = true }));
            wf.MapGet("/files/{fileFolderId:int}", (int fileFolderId, HttpContext http, IWorkFlowService s) => s.GetWorkflowFileByFolderIdAsync(fileFolderId, UserId(http)));

            wf.MapGet("/directory/departments", (HttpContext http, string? search, IWorkFlowService s) => s.GetDepartmentsForUnit(UnitId(http), search));
            wf.MapGet("/directory/persons", (HttpContext http, string? search, IWorkFlowService s) => s.GetPersonsForUnit(UnitId(http), search));
            wf.MapGet("/directory/companycontacts", (HttpContext http, IWorkFlowService s) => s.GetAllCompanyContactPersonsAsync(UnitId(http)));
            wf.MapGet("/directory/petent", (HttpContext http, int categoryId, IWorkFlowService s) => s.GetInternalDocumentPetentAsync(categoryId, UserId(http), UnitId(http)));
            wf.MapGet("/directory/realpersons", (HttpContext http, string? search, IWorkFlowService s) => s.GetRealPersonsForUnit(UnitId(http), search));
            wf.MapGet("/directory/groups", (HttpContext http, string? search, IWorkFlowService s) => s.GetGroupsForUnit(UnitId(http), search));
            wf.MapGet("/directory/departments/{departmentId:int}/persons", (int departmentId, IWorkFlowService s) => s.GetPersonsForDepartment(departmentId));
            wf.MapGet("/directory/departments/{departmentId:int}/leader", (int departmentId, IWorkFlowService s) => s.GetDepartmentLeader(departmentId));
            wf.MapGet("/directory/mydepartment", (HttpContext http, IWorkFlowService s) => s.GetCurrentUserDepartmentAsync(UserId(http)));
            wf.MapGet("/directory/hierarchy", (HttpContext http, IWorkFlowService s) => s.GetAllDepartmentsForHierarchyAsync(UnitId(http)));

            // workflowFolderId is an optional query value; the listing also gets the caller's user
            // and unit.
            wf.MapGet("/folders/{folderId:int}/files", (int folderId, int? workflowFolderId, HttpContext http, IWorkFlowService s) => s.GetCurrentFilesForFolder(folderId, workflowFolderId, UserId(http), UnitId(http)));
            wf.MapDelete("/flows/{workflowFolderId:int}/files/{fileFolderId:int}", (int workflowFolderId, int fileFolderId, HttpContext http, IWorkFlowService s) =>
                s.DeleteAddedDocumentAsync(workflowFolderId, fileFolderId, UserId(http), UnitId(http)));
            wf.MapGet("/filefolders/{fileFolderId:int}", (int fileFolderId, IWorkFlowService s) => s.GetFileInfoByFileFolderId(fileFolderId));
            wf.MapGet("/filefolders/incategory", (HttpContext http, int fileId, int categoryId, IWorkFlowService s) => s.IsCurrentFileInCategoryAndUnitAsync(fileId, categoryId, UnitId(http)));
            // Both ids come from the query string of this POST; no user or unit is passed.
            wf.MapPost("/steps/filefolder", (int oldFileFolderId, int newFileFolderId, IWorkFlowService s) => s.UpdateFileFolderIdInCurrentStep(oldFileFolderId, newFileFolderId));
            wf.MapGet("/folders/{folderId:int}/tree", (int folderId, IWorkFlowService s) => s.GetFolderTreeAsync(folderId));
            // Takes the concrete WorkFlowService from DI, so that type must be registered under
            // its own type. The file entity is loaded first: FindAsync yields null for an unknown
            // id, and the handler then throws KeyNotFoundException before any clone runs.
            wf.MapPost("/filefolders/{fileFolderId:int}/clone", async (int fileFolderId, string name, IApplicationDbContext db, WorkFlowService s) =>
                await s.CloneWithCustomNameAsync(await db.DmsFilesFolders.FindAsync(fileFolderId) ?? throw new KeyNotFoundException("Fișierul nu a fost găsit."), name));
        }
    }
}
