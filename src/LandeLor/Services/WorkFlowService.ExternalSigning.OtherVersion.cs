/*
 * Decides the outcome of an external-signing step for its main file. External signing is queued
 * once, the validated engagements go to ApprovalThresholdReached, and its answer picks a path. If
 * the threshold is not reached, the changes are saved and an error is returned. Approval finishes
 * the step and forwards progress. Rejection first tries to re-activate an earlier completed
 * sibling step and otherwise closes the step as refused with an error. A null result means the
 * caller may continue.
 */
using DevExtreme.AspNet.Core;
using SyviTecDB.Models;
using Microsoft.EntityFrameworkCore;
using LandeLor.Configuration;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

using Microsoft.Extensions.Hosting;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LandeLor.Services.PdfDrawing;
using LandeLor.Services.PdfTables;
using Aspose.Words;
using Aspose.Words.Saving;
using System.Text.Json;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace LandeLor.Services
{
    public class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Needs instance.Processable loaded, because the main file is found through its
        /// DmsFilesDataId.
        /// </summary>
        private async Task<CompleteStepResult> CheckExternalSigningRecipientsAsync(DmsFilesStep instance, DmsFlowTamplateStep current, int newFolderId, int previousFolderId, int userId)
        {
            var mainFile = await _dmsDB.DmsFilesDatas.Where(f => f.Id == instance.Processable.DmsFilesDataId).FirstOrDefaultAsync();
            if (mainFile == null) return new CompleteStepResult { Error = "Documentul principal nu fost găsit", IssueId = "EXR" };

            // Queueing happens only when this step has no live system-triggered external
            // engagement, so repeated calls do not queue it again.
            var externalEngagements = await _dmsDB.DmsFilesEngagements.Where(e => e.DmsFilesStepId == instance.Id && e.StepUserType == ExternalSigningType && e.AssignmentIntent == "declanșat de sistem" && e.IsDeleted != true).ToListAsync();
            if (externalEngagements.Count == 0) await QueueExternalSigningAsync(instance);

            // Only engagements with ValidatedAt set count as answers, whatever their
            // AssignmentIntent.
            var signingEngagements = await _dmsDB.DmsFilesEngagements.Where(e => e.DmsFilesStepId == instance.Id && e.IsDeleted != true && e.StepUserType == ExternalSigningType && e.ValidatedAt != null).ToListAsync();
            if (ApprovalThresholdReached(current.ReturnPolicy, mainFile, signingEngagements, userId, out var rejected))
            {
                if (rejected)
                {
                    // ClientStepIdFalse takes precedence. With neither value set, no return is
                    // tried and the step is refused.
                    var targetTemplateStepId = current.ClientStepIdFalse ?? current.ReturnTargetFlowTemplateStepId;
                    var returned = false;
                    
                    if (targetTemplateStepId.HasValue)
                    {
                        var returnEntries = instance.FilesStepToBeReturnedTo ?? new List<DmsFilesStep>();
                        // For step 57 and user 3 these are "[sibling-return:57]", written into the
                        // candidate's notes and this step's log, and "[user-return:3:57]", logged
                        // on the candidate and looked for in the return entries.
                        var markers = new[] { $"[sibling-return:{instance.Id}]", $"[user-return:{userId}:{instance.Id}]" };
                        // Finds the newest other step of the target template in the same workflow
                        // that is not completed. Without a WorkflowId, no search is made.
                        var candidate = instance.WorkflowId == null ? null : await _dmsDB.DmsFilesSteps
                            .Where(s => s.Id != instance.Id && s.WorkflowId == instance.WorkflowId && s.IsCompleted != true
                                        && s.IsDeleted != true && s.FlowTamplateStepId == targetTemplateStepId.Value)
                            .OrderByDescending(s => s.InitiateNextStepDate ?? s.InitiatedDate ?? s.CreateDate)
                            .FirstOrDefaultAsync();
                        
                        // Poate exista o instanta anterior tocmai inchisa
                        if (candidate == null)
                        {
                            // These are the template ids of this workflow's completed steps, in
                            // the order they ran.
                            var orderPath = instance.WorkflowId == null ? null : await _dmsDB.DmsFilesSteps
                                .Where(s => s.WorkflowId == instance.WorkflowId && s.IsCompleted == true && s.IsDeleted != true)
                                .OrderBy(s => s.InitiateNextStepDate ?? s.InitiatedDate ?? s.CreateDate)
                                .Select(s => s.FlowTamplateStepId).ToListAsync();
                            if (orderPath != null)
                            {
                                // Searches back from the last run of the target template, or of
                                // this step's own template when the target never ran, and takes
                                // the newest step of the nearest earlier template. For [A, B, C,
                                // B] and target B, index 3 is found and C at index 2 is tried
                                // first.
                                var lastIndex = orderPath.FindLastIndex(id => id == targetTemplateStepId.Value);
                                if (lastIndex < 0) lastIndex = orderPath.FindLastIndex(id => id == instance.FlowTamplateStepId);
                                if (lastIndex >= 0)
                                {
                                    for (var index = lastIndex - 1; index >= 0; index--)
                                    {
                                        var stepId = orderPath[index];
                                        var earlier = await _dmsDB.DmsFilesSteps
                                            .Where(s => s.Id != instance.Id && s.WorkflowId == instance.WorkflowId && s.IsDeleted != true
                                                        && s.FlowTamplateStepId == stepId)
                                            .OrderByDescending(s => s.InitiateNextStepDate ?? s.InitiatedDate ?? s.CreateDate)
                                            .FirstOrDefaultAsync();
                                        if (earlier != null) { candidate = earlier; break; }
                                    }
                                }
                            }
                        }

                        // Only a completed candidate whose assigned tasks are still open can be
                        // re-activated.
                        if (candidate != null && candidate.IsCompleted == true && candidate.AssignedTasksAreFinished != true)
                        {
                            // Allowed when there are no return entries, or when one already points
                            // at the candidate or carries this user's marker.
                            if (returnEntries.Any(s => s.Id == candidate.Id || (s.Notes ?? "").Contains(markers[1])) || returnEntries.Count == 0)
                            {
                                // Symmetric-step return: instead of undoing this step, apply the return on the completed
                                // sibling so that it is re-activated and the external flow can be triggered again.
                                instance.FilesStepToBeReturnedTo = new List<DmsFilesStep>();
                                // The candidate now points back to this step, and this step's own
                                // return list was emptied just before.
                                candidate.FilesStepToBeReturnedTo = new List<DmsFilesStep> { new DmsFilesStep { Id = instance.Id } };
                                // Trim drops the leading space when Notes was null.
                                candidate.Notes = (candidate.Notes + " " + markers[0]).Trim();
                                var returnNote = $"Semnarea externă a eșuat — re-inițiere pentru {candidate.StepName} (nu se ocolește pașii parcurși).";
                                LogEngagement(instance, "SEN", returnNote, userId, markers[0], null, GetCachedUserName(userId));
                                LogEngagement(candidate, "SEN", $"Re-inițiere din {instance.StepName}.", userId, markers[1], null, GetCachedUserName(userId));
                                // The auto-filing task is started and not awaited.
                                _ = OrganisationsAutoFile(new DmsOrganisationDatum { ActionCode = "SEN", Operation = "update", MessageDescriptionRo = returnNote, JsonFile = JsonSerializer.Serialize(new DataComponser { FirstDataType = "DmsFilesSteps", FirstDataId = new List<int> { instance.Id }, SecondDataType = "DmsFilesDatas", SecondDataId = new List<int> { mainFile.Id } }), Host = "localhost" });
                                returned = true;
                            }
                        }
                    }
                    
                    // Reached when no target was set or no candidate qualified.
                    if (!returned)
                    {
                        mainFile.FilesStatusId = 1;
                        instance.AssignedTasksAreFinished = true;
                        LogEngagement(instance, "SEN", "Respins semnarea externă", userId, "respins");
                        // Takes the newest positive engagement with a non-blank QueryAnswer, else
                        // the newest engagement of any kind with one; the result is null when none
                        // answered.
                        var positiveResponse = signingEngagements.Where(x => x.EngagementIsPositive == true).OrderByDescending(x => x.ValidatedAt).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.QueryAnswer))
                                               ?? signingEngagements.OrderByDescending(x => x.ValidatedAt).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.QueryAnswer));
                        instance.QueryAnswer = positiveResponse?.QueryAnswer;
                        instance.SignedFilesIds = positiveResponse?.SignedFilesIds;
                        var prog = ProgressForwarding(instance, mainFile, false);
                        _ = OrganisationsAutoFile(new DmsOrganisationDatum { ActionCode = "SEN", Operation = "update", MessageDescriptionRo = "Procesul de semnare externă a fost respins.", JsonFile = JsonSerializer.Serialize(prog.composite), Host = "localhost" });
                        await _dmsDB.Instance.SaveChangesAsync();
                        // A refund is tried only when TrimmitereExternaTransfer is set; otherwise
                        // RefundedAccount stays null.
                        return new CompleteStepResult { Error = "A fost respins semnarea externă și nu poate continua la următoarea etapă",  IssueId = "EXR", File = mainFile, RefundedAccount = TrimmitereExternaTransfer != null ? await TryRefundExternalCharge() : null };
                    }
                }
                else
                {
                    // The step's tasks are marked finished before progress is forwarded, and
                    // saving comes only after OrganisationsAutoFile has been started.
                    instance.AssignedTasksAreFinished = true;
                    LogEngagement(instance, "SEN", "Semnare externă completată", userId, "aprobat");
                    
                    var positiveResponse = signingEngagements.Where(x => x.EngagementIsPositive == true).OrderByDescending(x => x.ValidatedAt).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.QueryAnswer))
                                           ?? signingEngagements.OrderByDescending(x => x.ValidatedAt).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.QueryAnswer));
                    instance.QueryAnswer = positiveResponse?.QueryAnswer;
                    instance.SignedFilesIds = positiveResponse?.SignedFilesIds;

                    var prog = ProgressForwarding(instance, mainFile, false);
                    _ = OrganisationsAutoFile(new DmsOrganisationDatum { ActionCode = "SEN", Operation = "update", MessageDescriptionRo = "Procesul de semnare externă a fost completat.", JsonFile = JsonSerializer.Serialize(prog.composite), Host = "localhost" });
                    
                    await _dmsDB.Instance.SaveChangesAsync();
                }
            }
            else
            {
                // Saving here keeps the queueing and any other tracked changes even though the
                // step stays open. This error carries no IssueId.
                await _dmsDB.Instance.SaveChangesAsync();
                return new CompleteStepResult { Error = "Semnarea externă nu este completată.", File = mainFile };
            }
            return null; // Nu întoarce eroare
        }
    }
}
