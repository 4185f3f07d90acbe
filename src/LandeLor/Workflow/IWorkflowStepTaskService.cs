/*
 * Describes work on the tasks of workflow steps within a unit. Task definitions are listed,
 * upserted and deleted per template step. Tasks are also created for a running step instance,
 * naming the acting user and a trigger, and later completed on it, with an optional bearer token
 * passed along.
 */
using SyviTecDB.Models.ContextGeneral;
using IxroNex.Models.DocumentManageement;

namespace LandeLor.Workflow;

public interface IWorkflowStepTaskService
{
    Task<List<FlowStepTaskDTO>> GetStepTasksAsync(int flowTemplateStepId, int unitId);
    Task<int> UpsertStepTaskAsync(UpsertFlowStepTaskRequest req, int unitId);
    Task<bool> DeleteStepTaskAsync(int id, int unitId);

    Task CreateTasksForStepAsync(
        DmsFilesStep stepInstance,
        int actionUserId,
        string trigger,
        string? encodedTicketId = null,
        string? bearerToken = null);

    Task CompleteTasksForStepAsync(DmsFilesStep stepInstance, string? bearerToken = null);
}
