/*
 * Completes the current workflow step of a document and hands the document on to a new, manually
 * created "Individual" step assigned to chosen users. The method finds every folder tied to the
 * same document version, takes the newest step among them as the current one, and for public
 * responses checks that the responder is that step's assignee. It then completes the step, runs
 * its on_complete triggers, creates a template step, a step group with assignees and an
 * in-progress step, stores tags, runs on_enter triggers and notifies recipients. The work runs in
 * one serializable transaction, opened here only when the caller has none. An email job is queued
 * only after that transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;
using Hangfire;
using LandeLor.Models;
using Microsoft.AspNetCore.Http;

namespace LandeLor.Services
{
    public partial class WorkFlowService
        : IWorkFlowService
    {
        /// <summary>
        /// Returns false when the document, its version or a current step is missing, when the
        /// public-response check fails, or when no recipient resolves. Returns true when the step
        /// advances, and also when an approval is recorded under an "all" policy while other
        /// approvals are still pending.
        /// </summary>
        public async Task<bool> AdvanceToManualStepWithIndividualAsync(int fileFolderId, int starterUserId, List<int> assignees, string? comments, string? tags, int? personId, bool publicManualResponse, string? advancePolicy, int? departmentId)
        {
            // When tx is null the caller owns the transaction, so every commit and rollback below
            // is guarded and left to that caller.
            using var tx = _dmsDB.Instance.Database.CurrentTransaction == null
                ? await _dmsDB.Instance.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable)
                : null;

            var processedDoc = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(f => f.Id == fileFolderId);
            if (processedDoc == null) return false;

            // Determină fluxul activ urmărit strict pe baza versiunii documentului, cu fallback spre folderul curent.
            List<int> chainFolderIds;
            if (processedDoc.FileId == null)
            {
                chainFolderIds = new List<int> { fileFolderId };
            }
            else
            {
                // Takes the version id from the first version row of this folder; with no row the
                // nullable result is null and the method aborts.
                var versionId = await _dmsDB.DmsFileVersions
                    .Where(v => v.FileFolderId == fileFolderId)
                    .Select(v => v.VersionId)
                    .FirstOrDefaultAsync();

                if (!versionId.HasValue)
                {
                    if (tx != null)
                        await tx.RollbackAsync();
                    return false;
                }

                // Collects every folder id that shares the version id, dropping null ids, so steps
                // recorded on other versions of the same document are also searched.
                chainFolderIds = await _dmsDB.DmsFileVersions
                    .Where(v => v.VersionId == versionId.Value)
                    .Select(v => v.FileFolderId)
                    .Where(id => id.HasValue)
                    .Select(id => id.Value)
                    .ToListAsync();
            }

            // The step with the latest EntryDate across the chain counts as current; its template
            // step is loaded for the policy checks further down.
            var lastStep = await _dmsDB.DmsFilesSteps
                .Include(f => f.FlowTamplateStep)
                .Where(f => chainFolderIds.Contains(f.FileFolderId))
                .OrderByDescending(f => f.EntryDate)
                .FirstOrDefaultAsync();

            if (lastStep == null)
            {
                if (tx != null)
                    await tx.RollbackAsync();
                return false;
            }

            // Pentru public manual response, user-ul curent care răspunde trebuie să fie același ca
            // în intrarea DmsStepGroup curentă botezată ca responsabil manual al pasului efectiv.
            if (publicManualResponse)
            {
                // An active manual step is in progress, carries a manual key and has no template
                // flow id. If the template step is not loaded, the null-conditional yields null
                // and the step still counts as manual.
                var activeManualStep = lastStep.Status == "In Progress"
                                       && lastStep.ManualStepKey != null
                                       && lastStep.FlowTamplateStep?.FlowTamplateId == null;

                if (!activeManualStep)
                    return false;

                if (lastStep.StepGroupId != null)
                {
                    var groupAssigneesBeforeAdvance = await _dmsDB.DmsStepGroupAssignees
                        .Where(a => a.StepGroupId == lastStep.StepGroupId.Value)
                        .ToListAsync();

                    // SingleOrDefault throws if the same user appears twice in the group.
                    var currentAssigneeBeforeAdvance = groupAssigneesBeforeAdvance
                        .SingleOrDefault(a => a.UserId == starterUserId);

                    if (currentAssigneeBeforeAdvance == null)
                        return false;

                    // The approval is saved at once, before deciding whether the whole step
                    // completes.
                    currentAssigneeBeforeAdvance.Decision = "Approved";
                    currentAssigneeBeforeAdvance.DecisionDate = OraRomaniei();
                    currentAssigneeBeforeAdvance.Comments = comments;
                    await _dmsDB.Instance.SaveChangesAsync();

                    // The tracked entity was changed in place, so the current responder already
                    // counts as approved here. Example: with three assignees, one approving now
                    // and two pending, the approval is committed and true is returned while the
                    // step stays "In Progress".
                    if (string.Equals(lastStep.FlowTamplateStep?.AdvancePolicy, "all", StringComparison.OrdinalIgnoreCase)
                        && groupAssigneesBeforeAdvance.Any(a => a.Decision != "Approved"))
                    {
                        if (tx != null)
                            await tx.CommitAsync();

                        return true;
                    }
                }
                else if (lastStep.UserId != starterUserId)
                {
                    return false;
                }
            }

            lastStep.CompletionDate = OraRomaniei();
            lastStep.Status = "Completed";
            lastStep.Comments = comments;

            if (lastStep.StepGroupId != null)
            {
                // Also records the starter's approval on the non-public path; on the public path
                // it marks the same row again. SingleOrDefault throws on duplicate rows.
                var groupAssignee = await _dmsDB.DmsStepGroupAssignees
                    .SingleOrDefaultAsync(a => a.StepGroupId == lastStep.StepGroupId.Value && a.UserId == starterUserId);
                if (groupAssignee != null)
                {
                    groupAssignee.Decision = "Approved";
                    groupAssignee.DecisionDate = lastStep.CompletionDate;
                    groupAssignee.Comments = comments;
                }
            }
            await _dmsDB.Instance.SaveChangesAsync();

            // Trigger API — on_complete pentru pasul terminat manual cu individual
            try
            {
                // Trigger failures are only logged, so advancing the workflow never depends on
                // them.
                await _workflowApiTriggerService.RunTriggersForStepAsync(lastStep, "on_complete", starterUserId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_API_TRIGGER_COMPLETE_ADD_INDIVIDUAL] stepId={lastStep.FlowTamplateStepId} folderId={lastStep.FileFolderId} {ex}");
            }

            // Determine assignees for new step
            List<int> recipients;
            if (assignees != null && assignees.Count > 0)
            {
                // Incoming ids are wrapped as person ids and resolved to user ids; non-positive
                // and duplicate results are dropped, and an empty result aborts the whole advance.
                var resolved = await ResolveAssigneesForIndividualAsync(assignees.Select(id => new IndividualAssigneeDTO { PersonId = id }).ToList(), starterUserId);
                recipients = resolved
                    .Where(x => x > 0)
                    .Distinct()
                    .ToList();

                if (recipients.Count == 0)
                {
                    if (tx != null)
                        await tx.RollbackAsync();
                    return false;
                }
            }
            else
            {
                // default to previous responsible
                var defaultUser = personId ?? (lastStep.UserId ?? starterUserId);
                // The fallback order is the given personId, then the previous step's user, then
                // the starter.
                recipients = new List<int> { defaultUser };
            }

            var now = OraRomaniei();
            // More than one recipient makes the new step parallel.
            var isParallel = recipients.Count > 1;
            // A blank policy becomes "any"; otherwise it is trimmed and lowercased, so " ALL "
            // becomes "all", matching the case-insensitive check used on later responses.
            var normalizedAdvancePolicy = string.IsNullOrWhiteSpace(advancePolicy)
                ? "any"
                : advancePolicy.Trim().ToLowerInvariant();

            // Create ephemeral flow-template step representing manual replacement
            var newTpl = new DmsFlowTamplateStep
            {
                Name = "Pas individual",
                SendEmailOnEnter = lastStep.FlowTamplateStep?.SendEmailOnEnter,
                StepType = "Individual",
                OrderIndex = (lastStep.FlowTamplateStep?.OrderIndex ?? 0) + 1,
                DepartmentId = departmentId,
                PersonId = null,
                Tags = tags,
                Observations = "-",
                FlowTamplateId = null,
                IsParallel = isParallel,
                AdvancePolicy = normalizedAdvancePolicy,
                ReturnPolicy = "any",
                WasPersonManuallySelected = true
            };
            _dmsDB.DmsFlowTamplateSteps.Add(newTpl);
            // Saved at once because the group and the step both need newTpl.Id.
            await _dmsDB.Instance.SaveChangesAsync();

            // Create DmsStepGroup + assignees
            var group = new DmsStepGroup
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = newTpl.Id,
                EntryDate = now,
                Status = "In Progress"
            };
            _dmsDB.DmsStepGroups.Add(group);
            // Saved at once so group.Id exists for the assignees and the step.
            await _dmsDB.Instance.SaveChangesAsync();

            var groupAssignees = recipients
                .Distinct()
                .Select(uid => new DmsStepGroupAssignee { StepGroupId = group.Id, UserId = uid })
                .ToList();
            // The assignee rows are only added here and are persisted by the save after the step
            // is added.
            _dmsDB.DmsStepGroupAssignees.AddRange(groupAssignees);

            // Create the ephemeral in-progress step
            var manualKey = lastStep.ManualStepKey ?? Guid.NewGuid();
            // Reusing the previous manual key keeps a chain of manual steps under one key, and a
            // fresh Guid starts a new chain. UserId is null because responsibility sits with the
            // group's assignees.
            var inProgressStep = new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = newTpl.Id,
                StepGroupId = group.Id,
                UserId = null,
                EntryDate = now,
                Status = "In Progress",
                Comments = comments,
                Tags = tags,
                ManualStepKey = manualKey
            };
            _dmsDB.DmsFilesSteps.Add(inProgressStep);
            await _dmsDB.Instance.SaveChangesAsync();

            // Persist step tags
            if (!string.IsNullOrWhiteSpace(tags))
            {
                // Tags are stored against the folder as well as on the step row.
                await AddTagsForStepAsync(fileFolderId, tags);
            }

            // Trigger API — on_enter pentru pasul individual creat
            try
            {
                await _workflowApiTriggerService.RunTriggersForStepAsync(inProgressStep, "on_enter", starterUserId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_API_TRIGGER_ENTER_ADD_INDIVIDUAL] stepId={inProgressStep.FlowTamplateStepId} folderId={inProgressStep.FileFolderId} {ex}");
            }

            // Notify
            var (_, docName) = await GetUnitAndNameForFolderAsync(fileFolderId);
            // Notifications are sent inside the transaction, one per distinct recipient.
            foreach (var uid in recipients.Distinct())
            {
                await NotifyAsync(
                    userId: uid,
                    folderId: fileFolderId,
                    subject: "Ai primit un pas de flux",
                    body: $"Ți-a fost asignat documentul '{docName}'."
                );
            }

            // Only a transaction opened by this method is committed here.
            if (tx != null)
                await tx.CommitAsync();

            // Enqueue email jobs AFTER commit
            if (!publicManualResponse && tx != null && newTpl.SendEmailOnEnter == true)
            {
                // The job is queued only on non-public responses, only when this method committed
                // its own transaction, and only if the template step asks for email on enter, so
                // the job can load the committed step by inProgressStep.Id.
                var clientPublicBaseUrl = ResolveClientPublicBaseUrl();
                BackgroundJob.Enqueue<WorkFlowService>(service =>
                    service.ProcessManualStepEmailPostCommitAsync(
                        inProgressStep.Id,
                        starterUserId,
                        clientPublicBaseUrl));
            }

            return true;
        }
    }
}
