using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Serviciu pentru triggerele API ale pasului de flux.
    /// </summary>
    public interface IWorkflowApiTriggerService
    {
        /// <summary>
        /// All trigger operations take unitId, so triggers are read and changed only within a unit.
        /// </summary>
        Task<List<FlowStepApiTriggerDTO>> GetStepApiTriggersAsync(int flowTemplateStepId, int unitId);
        Task<int> UpsertStepApiTriggerAsync(UpsertFlowStepApiTriggerRequest req, int unitId);
        Task<bool> DeleteStepApiTriggerAsync(int id, int unitId);

        /// <summary>
        /// Rulează fluxurile configurate pentru evenimentul indicat al pasului.
        /// </summary>
        Task RunTriggersForStepAsync(DmsFilesStep step, string trigger, int actionUserId, string encodedTicketId = null);
    }
}
