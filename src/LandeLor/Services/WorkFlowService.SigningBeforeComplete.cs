/*
 * Decides, before a workflow step is completed, whether the completion must first collect
 * recipients for the external-signing steps that come next. It first checks that the user may act
 * on the step, either as a group assignee with no decision yet or as the step's own user. It then
 * returns null early when the group return policy, the join mode or a parallel step still in
 * progress means the completion needs nothing more. Otherwise it resolves the next steps and keeps
 * only the external-signing ones. It then returns the missing recipients, prefilled from the
 * folder's main register petent, or validates the recipients already supplied in
 * _externalSigningRecipients.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>Verifică, înainte de completarea unui pas, dacă urmează pași de semnare externă.
        /// Returnează `null` când completarea nu cere nimic suplimentar, un rezultat gol când utilizatorul
        /// nu poate decide pasul și `RequiredExternalSigningRecipients` când lipsesc destinatarii semnării.
        /// </summary>
        private async Task<CompleteStepResult?> CheckExternalSigningBeforeCompleteAsync(DmsFilesStep instance, int userId, DmsFlowTamplateStep current, int previousFolderId, int newFolderId)
        {
            // When the step gives no join mode, ALL is used; upper-casing makes the comparisons
            // below case-insensitive.
            string joinMode = (GetJoinModeFromStep(current) ?? "ALL").ToUpperInvariant();
            if (instance.StepGroupId != null)
            {
                List<DmsStepGroupAssignee> assignees = await _dmsDB.DmsStepGroupAssignees.Where(a => a.StepGroupId == instance.StepGroupId).ToListAsync();
                DmsStepGroupAssignee? entry = assignees.FirstOrDefault(a => a.PetentType == instance.PetentType && a.PetentId == instance.PetentId);
                // If the caller is not an assignee of the group, or has already decided, the
                // result is an empty CompleteStepResult, which is distinct from the null "nothing
                // extra needed" answer.
                if (entry == null || entry.Decision != null) return new CompleteStepResult();
                // Return policy defaults to ANY and is trimmed before comparison.
                string mode = (current.ReturnPolicy ?? "ANY").Trim().ToUpperInvariant();
                // Only the other assignees count. Under ANY, one of them already at Proceed gives
                // null. Under ALL, any of them not at Proceed, including undecided, gives null:
                // with three assignees where one other is still undecided, this returns null.
                if ((mode == "ANY" && assignees.Any(a => !(a.PetentType == instance.PetentType && a.PetentId == instance.PetentId) && a.Decision == StepGroupDecisionEnum.Proceed))
                    || (mode == "ALL" && assignees.Any(a => !(a.PetentType == instance.PetentType && a.PetentId == instance.PetentId) && a.Decision != StepGroupDecisionEnum.Proceed)))
                    return null;
                // Under an ALL join, a user who has already replied for any assignee of the group
                // gets null.
                if (joinMode == "ALL" && assignees.Any(a => a.RepliedByUserId == userId)) return null;
            }
            else
            {
                // Without a group, only the user assigned to the instance may go on.
                if (instance.UserId != userId) return new CompleteStepResult();
            }

            // ALL-JOIN: dacă pe lanțul de foldere mai există un pas paralel în lucru, completarea nu avansează fluxul.
            if (current.FlowTamplateId != null && joinMode == "ALL" && current.StepType != InitiatorFixStepType)
            {
                List<int> chain = await GetChainFolderIdsAsync(previousFolderId);
                // On the main path, every main-path step of the template at the same OrderIndex
                // counts as a parallel sibling; off the main path, only the step itself counts.
                List<int> siblings = await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => s.FlowTamplateId == current.FlowTamplateId && (current.IsMainPath ? s.IsMainPath && s.OrderIndex == current.OrderIndex : s.Id == current.Id))
                    .Select(s => s.Id)
                    .ToListAsync();
                // Another instance of those steps still "In Progress" on any folder of the chain
                // means the join is not met yet.
                if (await _dmsDB.DmsFilesSteps.AnyAsync(s => s.Id != instance.Id && chain.Contains(s.FileFolderId) && siblings.Contains(s.FlowTamplateStepId) && s.Status == "In Progress"))
                    return null;
            }

            List<DmsFlowTamplateStep> signingSteps = (await ResolveNextCompletionStepsAsync(current, newFolderId, previousFolderId)).Where(s => s.StepType == ExternalSigningType).ToList();
            if (signingSteps.Count == 0) return null;

            // Recipients are keyed by template step id; a step with no name is labelled with the
            // signing type constant.
            List<WorkflowExternalSigningRecipient> missingRecipients = signingSteps
                .Where(s => !_externalSigningRecipients.ContainsKey(s.Id))
                .Select(s => new WorkflowExternalSigningRecipient { FlowTemplateStepId = s.Id, StepName = s.Name ?? ExternalSigningType })
                .ToList();
            if (missingRecipients.Count > 0)
            {
                // Precompletăm datele de contact din petentul înregistrării principale a dosarului.
                List<int> chainIds = await GetChainFolderIdsAsync(previousFolderId);
                // The newest register on the chain that has no secondary register, chosen by
                // highest Id, supplies the petent.
                DmsRegister? register = await _dmsDB.DmsRegisters.AsNoTracking()
                    .Where(r => chainIds.Contains(r.FileFolderId) && r.SecoundaryRegisterId == null)
                    .OrderByDescending(r => r.Id)
                    .FirstOrDefaultAsync();
                if (register != null)
                {
                    PetentDirectory directory = await PetentDirectory.LoadAsync(_authDirectory, register.UnitId);
                    var petent = directory.Resolve(register.PetentType, register.PetentId);
                    foreach (WorkflowExternalSigningRecipient recipient in missingRecipients)
                    {
                        // A missing petent or field gives an empty string, not null.
                        recipient.Email = petent?.Email?.Trim() ?? "";
                        recipient.Phone = petent?.Phone?.Trim() ?? "";
                    }
                }
                return new CompleteStepResult { RequiredExternalSigningRecipients = missingRecipients };
            }

            foreach (DmsFlowTamplateStep step in signingSteps)
            {
                // Every step has an entry here, because any missing one already returned above.
                var recipient = _externalSigningRecipients[step.Id];
                ValidateExternalSigningRecipient(recipient);
                // A recipient with only a phone number needs SMS to be configured, otherwise an
                // exception is thrown.
                if (recipient.Email.Length == 0 && !_externalSigningSmsConfigured)
                    throw new ArgumentException("Trimiterea doar prin telefon necesită configurarea serviciului SMS al aplicației. Completează un email sau configurează serviciul SMS.");
            }
            return null;
        }
    }
}
