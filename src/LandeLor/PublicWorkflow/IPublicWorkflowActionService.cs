/*
 * Describes token-based public workflow actions. CreateAsync returns a raw token and its stored
 * row for one files step, by default allowing "both" actions with a single use. GetInfoAsync and
 * ExecuteAsync take that raw token back.
 */
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.PublicWorkflow;

public interface IPublicWorkflowActionService
{
    Task<(string RawToken, DmsPublicWorkflowAction Row)> CreateAsync(
        int unitId,
        int fileFolderId,
        int filesStepId,
        int createdByUserId,
        string allowedActions = "both",
        DateTime? expiresAt = null,
        int? maxUses = 1);

    Task<PublicWorkflowActionInfoDto> GetInfoAsync(string rawToken);

    Task<PublicWorkflowActionResultDto> ExecuteAsync(string rawToken, PublicWorkflowActionRequestDto req);
}
