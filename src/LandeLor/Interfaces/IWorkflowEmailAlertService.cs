using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Serviciu pentru alerte Email configurate pe pasul de flux.
    /// </summary>
    public interface IWorkflowEmailAlertService
    {
        /// <summary>
        /// Email alerts are configured per template step and scoped by unitId.
        /// </summary>
        Task<List<FlowStepEmailAlertDTO>> GetStepEmailAlertsAsync(int flowTemplateStepId, int unitId);
        Task<int> UpsertStepEmailAlertAsync(UpsertFlowStepEmailAlertRequest req, int unitId);
        Task<bool> DeleteStepEmailAlertAsync(int id, int unitId);

        /// <summary>
        /// Trimite email-urile configurate pentru pasul finalizat.
        /// </summary>
        Task SendAlertsOnStepCompletedAsync(DmsFilesStep completedStep, int actionUserId);

        /// <summary>
        /// Trimite email-urile configurate pe pasul nou creat/intrat in flux.
        /// </summary>
        Task SendEmailOnStepEnteredAsync(DmsFilesStep enteredStep, int? actionUserId = null, string clientPublicBaseUrl = null);
    }
}
