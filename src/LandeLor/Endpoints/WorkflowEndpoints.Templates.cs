/*
 * Maps the flow-template routes under /api/workflow onto the workflow service. These cover listing
 * and paging templates; reading, creating, updating, deleting, cloning and duplicating them;
 * restoring versions; step document and metadata permissions; and the unit's action types. Unit
 * and user come from http.DmsUser(), and create and update stamp the bound body with them before
 * the service sees it.
 */
using LandeLor.Interfaces;
using LandeLor.Services;

namespace LandeLor.Endpoints
{
    public static partial class WorkflowEndpoints
    {
        // Templates: lists, read, create/save/delete, clone/duplicate, versions; step permissions,
        // template fields; action types.
        static partial void MapTemplates(IEndpointRouteBuilder app)
        {
            var wf = app.MapGroup("/api/workflow").RequireDmsUser();
            // categoryId is an optional query filter passed alongside the caller's unit.
            wf.MapGet("/templates", (HttpContext http, IWorkFlowService s, int? categoryId) => s.GetAllFlowTemplatesAsync(http.DmsUser()!.UnitId, categoryId));
            // skip and take are required query ints; with no sort values the service gets ("id",
            // true).
            wf.MapGet("/templates/dx", (HttpContext http, IWorkFlowService s, int skip, int take, string? filter, string? sortField, bool? sortDesc) =>
                s.GetFlowTemplatesDxAsync(http.DmsUser()!.UnitId, skip, take, filter, sortField ?? "id", sortDesc ?? true));
            wf.MapGet("/templates/byunit", (HttpContext http, IWorkFlowService s) => s.GetFlowTemplatesByUnitAsync(http.DmsUser()!.UnitId));
            wf.MapGet("/templates/{id:int}", (int id, IWorkFlowService s) => s.GetFlowTemplateByIdAsync(id));
            // Resolves the concrete WorkFlowService rather than IWorkFlowService, so that class
            // must be registered in DI under its own type; /duplicate does the same.
            wf.MapGet("/templates/{id:int}/steps", (int id, WorkFlowService s) => s.GetWorkflowTemplateWithStepsAsync(id));
            wf.MapPost("/templates", (HttpContext http, CreateFlowTemplateRequest body, IWorkFlowService s) => s.CreateFlowTemplateAsync(ForCaller(http, body)));
            wf.MapPut("/templates/{id:int}", (int id, HttpContext http, CreateFlowTemplateRequest body, IWorkFlowService s) => s.UpdateFlowTemplateAsync(id, ForCaller(http, body)));
            wf.MapDelete("/templates/{id:int}", (int id, IWorkFlowService s) => s.DeleteFlowTemplateAsync(id));
            wf.MapGet("/templates/{id:int}/inuse", (int id, IWorkFlowService s) => s.IsFlowTemplateInUseAsync(id));
            // The target unit comes from the query, not from the caller's unit, so the template is
            // copied into whichever unit is named.
            wf.MapPost("/templates/{id:int}/clone", (int id, int targetUnitId, IWorkFlowService s) => s.CloneFlowTemplateToUnitAsync(id, targetUnitId));
            wf.MapPost("/templates/{id:int}/duplicate", (int id, WorkFlowService s) => s.DuplicateFlowTemplateAsync(id));
            wf.MapGet("/templates/{id:int}/versions", (int id, HttpContext http, IWorkFlowService s) => s.GetTemplateVersionsAsync(id, http.DmsUser()!.UnitId));
            // expectedVersionNumber is a required query int, passed along with the caller's unit
            // and user id.
            wf.MapPost("/templates/{id:int}/versions/{versionId:int}/restore", (int id, int versionId, int expectedVersionNumber, HttpContext http, IWorkFlowService s) =>
                s.RestoreTemplateVersionAsync(id, versionId, expectedVersionNumber, http.DmsUser()!.UnitId, http.DmsUser()!.Id));
            // stepId is an optional query value, passed as null when absent.
            wf.MapGet("/templates/{id:int}/extrafields", (int id, int? stepId, IWorkFlowService s) => s.GetExtraFieldsByFlowTemplateIdAsync(id, stepId));
            wf.MapGet("/templates/{id:int}/next", (int id, int? categoryId, IWorkFlowService s) => s.GetAvailableNextFlowTemplatesAsync(id, categoryId));

            wf.MapGet("/steps/{stepId:int}/documentpermissions", (int stepId, IWorkFlowService s) => s.GetDocumentPermissionsByStepIdAsync(stepId));
            // Permission adds and deletes carry the caller's unit id into the service.
            wf.MapPost("/documentpermissions", (HttpContext http, DocumentPermissionsDTO body, IWorkFlowService s) => s.AddFilePermissionAsync(body, http.DmsUser()!.UnitId));
            wf.MapDelete("/documentpermissions/{id:int}", (int id, HttpContext http, IWorkFlowService s) => s.DeleteFilePermissionAsync(id, http.DmsUser()!.UnitId));
            wf.MapGet("/steps/{stepId:int}/metadatapermissions", (int stepId, IWorkFlowService s) => s.GetMetadataPermissionsByStepIdAsync(stepId));
            wf.MapPost("/metadatapermissions", (HttpContext http, MetadataPermissionDTO body, IWorkFlowService s) => s.AddMetadataPermissionAsync(body, http.DmsUser()!.UnitId));
            wf.MapDelete("/metadatapermissions/{id:int}", (int id, HttpContext http, IWorkFlowService s) => s.DeleteMetadataPermissionAsync(id, http.DmsUser()!.UnitId));

            wf.MapGet("/actiontypes", (HttpContext http, IWorkFlowService s) => s.GetActionTypesAsync(http.DmsUser()!.UnitId));
            // id is an optional query value and name a required one; both go to the service with
            // the caller's unit.
            wf.MapPost("/actiontypes", (HttpContext http, int? id, string name, IWorkFlowService s) => s.SaveActionTypeAsync(http.DmsUser()!.UnitId, id, name));
            wf.MapDelete("/actiontypes/{id:int}", (int id, HttpContext http, IWorkFlowService s) => s.DeleteActionTypeAsync(http.DmsUser()!.UnitId, id));
            wf.MapGet("/items/{itemId:int}/actions", (int itemId, HttpContext http, IWorkFlowService s) => s.GetItemDetailsForActions(itemId, http.DmsUser()!.UnitId));
        }

        // A template is saved in the caller's unit, by the caller.
        private static CreateFlowTemplateRequest ForCaller(HttpContext http, CreateFlowTemplateRequest request)
        {
            // Overwrites the values from the body. For example, a caller in unit 3 posting UnitId
            // 7 still saves the template under unit 3, with ActorUserId set to the caller's id.
            // The same bound instance is returned.
            request.UnitId = http.DmsUser()!.UnitId;
            request.ActorUserId = http.DmsUser()!.Id;
            return request;
        }
    }
}
