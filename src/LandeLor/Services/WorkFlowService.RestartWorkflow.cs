/*
 * Restarts an in-progress workflow on a folder, finishes an external signing step, and creates
 * returned assignments. GetRestartStateAsync finds the newest active step and decides whether the
 * caller may restart. RestartWorkflowAsync repeats that check inside a serializable transaction,
 * marks the active steps of the folder chain and their groups as "Restarted", expires public and
 * signing links, and opens an initiator correction step. CompleteExternalSigningAsync sets the
 * shared fields _completingExternalSigning and _externalSigningRecipients before calling
 * CompleteCurrentStepCore, and it resets them in finally.
 */
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Data;
using SyviTecDB.Models;
using Microsoft.Extensions.Caching.Distributed;
using System.Security.Cryptography;
using PELVAVIOKronosys.Authenticator.Client;
using System.Net.Http.Json;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<CompleteStepResult> CompleteExternalSigningAsync(int filesStepId, string comment, List<WorkflowExternalSigningRecipient>? externalSigningRecipients = null)
        {
            var step = await _dmsDB.DmsFilesSteps.Include(x => x.FlowTamplateStep).SingleAsync(x => x.Id == filesStepId);
            // The step must still be "In Progress" and of the external signing type, or the call
            // fails before any shared state is set.
            if (step.Status != "In Progress" || step.FlowTamplateStep.StepType != ExternalSigningType) throw new ArgumentException("Pasul de semnare nu mai este activ.");
            _completingExternalSigning = true;
            // A null list gives an empty map. When several recipients share a template step id,
            // only the first email and phone are kept.
            _externalSigningRecipients = (externalSigningRecipients ?? new()).GroupBy(x => x.FlowTemplateStepId).ToDictionary(x => x.Key, x => new ExternalSigningConfiguration { Email = x.First().Email, Phone = x.First().Phone });
            try
            {
                // The step's folder id is passed for both folder arguments, and the step is
                // completed as the public actor user.
                var result = await CompleteCurrentStepCore(step.FileFolderId, step.FileFolderId, _publicActorUserId, comment, null, filesStepId);
                // A failed result is returned only when it asks for more external signing
                // recipients. Any other failure throws.
                if (!result.Success && (result.RequiredExternalSigningRecipients?.Count ?? 0) == 0) throw new ArgumentException("Fluxul nu a putut continua după semnare.");
                return result;
            }
            finally { _completingExternalSigning = false; _externalSigningRecipients.Clear(); }
        }

        private async Task AttachGroupedFilesAsync(int rootId, int userId, List<DmsFilesFolder> files)
        {
            // An empty list returns at once, so the root folder's owner is left unchanged.
            if (files.Count == 0) return;
            var root = await _dmsDB.DmsFilesFolders.SingleAsync(f => f.Id == rootId);
            // The owner change is saved before the files are duplicated into the root.
            root.UserId = userId;
            await _dmsDB.Instance.SaveChangesAsync();
            foreach (var file in files) await DuplicateFileAndAttachToFolder(file, rootId, userId);
        }

        public async Task<WorkflowRestartState> GetRestartStateAsync(int folderId, int userId, int unitId, bool isAdmin)
        {
            // Only the current, non-deleted version in the caller's unit counts. If several steps
            // are active, the one with the highest Id wins, and no match gives a default state.
            var step = await _dmsDB.DmsFilesSteps.AsNoTracking().Include(s => s.FlowTamplateStep)
                .Where(s => s.FileFolderId == folderId && s.FileFolder.UnitId == unitId && s.FileFolder.DeletedDate == null && s.FileFolder.IsCurrentVersion == true && s.Status == "In Progress" && s.CompletionDate == null)
                .OrderByDescending(s => s.Id).FirstOrDefaultAsync();
            if (step == null) return new();
            // A correction step is recognised by both type and name. Restart is refused while one
            // is active, so a restart cannot restart its own correction.
            bool correction = step.FlowTamplateStep.StepType == InitiatorFixStepType && step.FlowTamplateStep.Name == RestartCorrectionStepName;
            // Restart needs an admin or the initiator, plus a route to rebuild: a template id, a
            // system template id or a manual step key.
            return new()
            {
                CurrentStepId = step.Id,
                IsCorrectionStep = correction,
                CanRestart = !correction && (isAdmin || await GetInitiatorUserIdAsync(folderId) == userId) && (step.FlowTamplateStep.FlowTamplateId != null || step.FlowTamplateStep.SystemForTemplateId != null || step.ManualStepKey != null)
            };
        }

        public async Task RestartWorkflowAsync(int folderId, int expectedStepId, int userId, int unitId, bool isAdmin, string reason)
        {
            reason = (reason ?? "").Trim();
            // A null reason becomes empty. After trimming it must be 1 to 1500 characters long.
            if (reason.Length == 0 || reason.Length > 1500) throw new ArgumentException("Completează motivul reluării (maximum 1500 de caractere).");
            await using var tx = await _dmsDB.Instance.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            var state = await GetRestartStateAsync(folderId, userId, unitId, isAdmin);
            if (!state.CanRestart) throw new UnauthorizedAccessException("Nu ai permisiunea de a relua acest flux.");
            // The client's step id must still match the current step, so a stale page cannot
            // restart a flow that has moved on.
            if (state.CurrentStepId != expectedStepId) throw new ArgumentException("Pasul s-a modificat între timp. Reîncarcă dosarul.");
            var initiator = await GetInitiatorUserIdAsync(folderId) ?? throw new ArgumentException("Inițiatorul dosarului nu a fost găsit.");
            // Active steps are collected across every folder id in the chain, not only this
            // folder.
            var chainIds = await GetChainFolderIdsAsync(folderId);
            var active = await _dmsDB.DmsFilesSteps.Include(s => s.FlowTamplateStep)
                .Where(s => chainIds.Contains(s.FileFolderId) && s.Status == "In Progress").ToListAsync();
            // On PostgreSQL, transaction-scoped advisory locks are taken in ascending step id
            // order, so concurrent restarts queue in the same order. The locks are released at
            // commit.
            if (_dmsDB.Instance.Database.IsNpgsql())
                foreach (var step in active.OrderBy(s => s.Id))
                    await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock({724810053}, {step.Id})");
            // Single throws if the expected step is not among the chain's active steps.
            var current = active.Single(s => s.Id == expectedStepId);
            var templateId = current.FlowTamplateStep.FlowTamplateId ?? current.FlowTamplateStep.SystemForTemplateId;
            if (templateId == null && current.ManualStepKey == null) throw new ArgumentException("Fluxul nu are un traseu care poate fi repornit.");
            // The user name is used only for a user of the same unit; otherwise the audit shows
            // the numeric id.
            var actor = await _dmsDB.UsersViews.Where(u => u.Id == userId && u.UnitId == unitId).Select(u => u.UserName).FirstOrDefaultAsync();
            var audit = "Reluare flux de către " + (actor ?? userId.ToString()) + ". Motiv: " + reason;
            var now = OraRomaniei();
            // Pașii activi devin „Restarted”.
            foreach (var step in active)
            {
                step.Status = "Restarted";
                step.CompletionDate = now;
                const int maxLength = 1999;
                var previous = string.IsNullOrWhiteSpace(step.Comments) ? "" : step.Comments + "\n";
                // The audit text is always kept whole, and the earlier comments are cut to fit the
                // 1999 limit. Example: for a 100-character audit and 2000 characters of earlier
                // text, the first 1899 are kept, giving 1999.
                step.Comments = previous.Substring(0, Math.Min(previous.Length, Math.Max(0, maxLength - audit.Length))) + audit;
            }
            var groupIds = active.Where(s => s.StepGroupId != null).Select(s => s.StepGroupId!.Value).ToList();
            foreach (var group in await _dmsDB.DmsStepGroups.Where(g => groupIds.Contains(g.Id)).ToListAsync())
            {
                group.Status = "Restarted";
                group.CompletionDate = now;
            }
            var ids = active.Select(s => s.Id).ToList();
            foreach (var link in await _dmsDB.DmsPublicWorkflowActions.Where(l => ids.Contains(l.FilesStepId)).ToListAsync())
                link.ExpiresAt = now.AddSeconds(-1);
            foreach (var link in await _dmsDB.Instance.Set<DmsExternalSigningRequest>().Where(l => ids.Contains(l.FilesStepId)).ToListAsync())
                link.ExpiresAt = now.AddSeconds(-1);
            // The restarted states are saved before the correction step is created.
            await _dmsDB.Instance.SaveChangesAsync();
            // A template id takes precedence over the manual step key.
            if (templateId != null)
                await CreateInitiatorFixStepInstanceAsync(folderId, templateId.Value, initiator, audit, true);
            else
                await CreateInitiatorFixStepInstanceForManualAsync(folderId, current.ManualStepKey!.Value, initiator, audit, true);
            await tx.CommitAsync();
            // Tasks are completed only after commit. Each failure is logged, so it neither stops
            // the other steps nor undoes the restart.
            foreach (var step in active) try { await _workflowStepTaskService.CompleteTasksForStepAsync(step); } catch (Exception ex) { Console.WriteLine($"[WF_RESTART_TASK] {ex}"); }
        }

        private async Task CreateReturnedAssignmentAsync(int folderId, DmsFlowTamplateStep template, IEnumerable<int> users, string reason, DateTime enteredAt, Guid? manualKey = null)
        {
            // Duplicate users are removed, and an empty set throws.
            var userIds = users.Distinct().ToList();
            if (userIds.Count == 0) throw new InvalidOperationException("Pasul returnat nu are destinatari.");
            int? groupId = null;
            // A group is used for several users or a parallel template. It is saved early to get
            // its generated Id, which the assignees and the step need.
            if (userIds.Count > 1 || template.IsParallel)
            {
                var group = new DmsStepGroup { FileFolderId = folderId, FlowTamplateStepId = template.Id, EntryDate = enteredAt, Status = "In Progress" };
                _dmsDB.DmsStepGroups.Add(group);
                await _dmsDB.Instance.SaveChangesAsync();
                groupId = group.Id;
                _dmsDB.DmsStepGroupAssignees.AddRange(userIds.Select(id => new DmsStepGroupAssignee { StepGroupId = group.Id, UserId = id, CreatedAt = enteredAt }));
            }
            // Without a group, the step goes directly to the single user. This method does not
            // save the step or the assignees; they stay pending until the caller saves.
            _dmsDB.DmsFilesSteps.Add(new DmsFilesStep { FileFolderId = folderId, FlowTamplateStepId = template.Id, StepGroupId = groupId, UserId = groupId == null ? userIds[0] : null, ManualStepKey = manualKey, EntryDate = enteredAt, Status = "In Progress", Comments = reason, Tags = template.Tags });
        }
    }
}
