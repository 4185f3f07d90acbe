/*
 * Moves a document's workflow back from its active step, choosing among several routes: cancelling
 * the flow, sending it to the initiator through an Initiator Fix step, jumping to a chosen earlier
 * step, or a natural return to the predecessor. The actor is checked first, and template and
 * manual flows are then handled apart. Template flows find the predecessor by OrderIndex or branch
 * source, while manual flows order their ManualStepKey groups by first row Id. Every route marks
 * the active row Returned and saves before creating new rows or notifying users, and every status
 * query spans all folders of the chain.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using DmsFilesStep = SyviTecDB.Models.ContextGeneral.DmsFilesStep;

namespace LandeLor.Services
{

    public partial class WorkFlowService: IWorkFlowService
    {
        /// <summary>
        /// Returns false when there is no active step, the actor may not act, required data is
        /// missing, or the earlier step is already back in work. A targetFlowTemplateStepId of -1
        /// means back to the initiator, any other value means a chosen step, and null means a
        /// natural return.
        /// </summary>
        public async Task<bool> ReturnSelectedStepAsync(
    int fileFolderId, int userId, string? reason, int? targetFlowTemplateStepId)
        {
            // Runs before the active step is read, so the lookup below sees whatever this
            // normalisation changes.
            await NormalizeReturnedAssignmentsAsync(fileFolderId, userId);

            // When several rows of the folder are In Progress, the one with the highest Id is
            // taken as the current step.
            var current = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.FileFolderId == fileFolderId && fs.Status == "In Progress")
                .OrderByDescending(fs => fs.Id)
                .FirstOrDefaultAsync();

            if (current == null) return false;

            // The public actor skips the stakeholder check below and may return any active step.
            bool isPublicActor = userId == _publicActorUserId;

            var currentStep = await _dmsDB.DmsFlowTamplateSteps
                .FirstOrDefaultAsync(s => s.Id == current.FlowTamplateStepId);

            if (currentStep == null) return false;

            // One timestamp is reused for every CompletionDate and EntryDate written in this call,
            // so the closed rows and the new rows carry the same time.
            var now = OraRomaniei();

            // Status queries below use every folder id in this chain, not only fileFolderId, so
            // steps in linked folders are closed or searched too.
            var chainIds = await GetChainFolderIdsAsync(fileFolderId);

            DmsFlowTamplateStep? branchSource = null;

            // Validate stakeholder
            if (!isPublicActor)
            {
                // On a group step the actor must be an assignee of that group who has not yet
                // given a decision; on an ungrouped step the actor must be the step's own user.
                if (current.StepGroupId != null)
                {
                    var actorInGroup = await _dmsDB.DmsStepGroupAssignees
                        .FirstOrDefaultAsync(a => a.StepGroupId == current.StepGroupId && a.UserId == userId);
                    if (actorInGroup == null || actorInGroup.Decision != null) return false;
                }
                else if (current.UserId != userId)
                {
                    return false;
                }
            }

            // Returning from an Initiator Fix step has nowhere earlier to go, so the whole flow is
            // cancelled instead.
            if (string.Equals(currentStep.StepType, InitiatorFixStepType, StringComparison.OrdinalIgnoreCase))
            {
                return await CancelFlowAsync(fileFolderId, userId, reason);
            }

            if (targetFlowTemplateStepId == -1)
            {
                // Back to initiator
                var initiatorId = await GetInitiatorUserIdAsync(fileFolderId);
                // An initiator is needed, and so is either a template id or a manual key, because
                // one of the two creation calls below must have it.
                if (initiatorId == null || (currentStep.FlowTamplateId == null && current.ManualStepKey == null))
                    return false;

                var activeSteps = await _dmsDB.DmsFilesSteps
                    .Where(step => chainIds.Contains(step.FileFolderId) && step.Status == "In Progress")
                    .ToListAsync();

                foreach (var step in activeSteps)
                {
                    // The current row becomes Returned and every other active row in the chain
                    // becomes Canceled, so no parallel work stays open once the flow goes back to
                    // the initiator.
                    step.Status = step.Id == current.Id ? "Returned" : "Canceled";
                    step.CompletionDate = now;
                    if (step.Id == current.Id)
                        step.Comments = string.IsNullOrWhiteSpace(step.Comments) ? reason : step.Comments + "\n" + reason;
                }

                // Called before the save so that whatever it stages on the context is written in
                // the same SaveChangesAsync.
                await RecordReturnDecisionAsync(current, userId, reason);
                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                // Template flows build the fix step from the template id; manual flows build it
                // from the current ManualStepKey, which the check above guarantees is set here.
                if (currentStep.FlowTamplateId != null)
                {
                    await CreateInitiatorFixStepInstanceAsync(
                        fileFolderId, currentStep.FlowTamplateId.Value, initiatorId.Value, reason, false);
                }
                else
                {
                    await CreateInitiatorFixStepInstanceForManualAsync(
                        fileFolderId, current.ManualStepKey!.Value, initiatorId.Value, reason, false);
                }

                return true;
            }

            if (targetFlowTemplateStepId.HasValue)
            {
                // Any explicit target other than -1 is handled by the selected-step routine with
                // the already computed chain ids.
                return await ReturnToSelectedPreviousStepAsync(
                    fileFolderId, userId, reason, current, chainIds, targetFlowTemplateStepId.Value);
            }

            // Natural return
            if (currentStep.FlowTamplateId != null)
            {
                int templateId = currentStep.FlowTamplateId.Value;

                // A branch step returns to the step it branched from; if that source cannot be
                // resolved, the flow is cancelled.
                if (!currentStep.IsMainPath)
                {
                    branchSource = await ResolveBranchSourceStepAsync(currentStep, templateId);

                    if (branchSource == null)
                    {
                        return await CancelFlowAsync(fileFolderId, userId, reason);
                    }
                }

                // Smallest OrderIndex among main-path steps, ignoring Initiator Fix steps. For
                // example, with main steps at 1, 2 and 3, the value is 1, and a current step at 1
                // is treated as the first. Branch steps skip this query by using int.MinValue.
                int firstMainOrderIndex = currentStep.IsMainPath
                    ? await _dmsDB.DmsFlowTamplateSteps
                        .Where(s => s.FlowTamplateId == templateId
                                 && s.IsMainPath
                                 && s.StepType != InitiatorFixStepType)
                        .Select(s => s.OrderIndex)
                        .MinAsync()
                    : int.MinValue;

                if (currentStep.IsMainPath && currentStep.OrderIndex <= firstMainOrderIndex)
                {
                    // First main path step: cancel the flow and create an Initiator Fix step
                    var initiatorUserId = await GetInitiatorUserIdAsync(fileFolderId);
                    if (initiatorUserId == null)
                        return await CancelFlowAsync(fileFolderId, userId, reason);

                    // Sibling template steps share the current OrderIndex, whatever their path, so
                    // parallel steps at the first level are closed together.
                    var siblingStepIds = await _dmsDB.DmsFlowTamplateSteps
                        .Where(s => s.FlowTamplateId == templateId &&
                                    s.OrderIndex == currentStep.OrderIndex)
                        .Select(s => (int?)s.Id)
                        .ToListAsync();

                    var siblingsToCancel = await _dmsDB.DmsFilesSteps
                        .Where(fs => chainIds.Contains(fs.FileFolderId) &&
                                     fs.Status == "In Progress" &&
                                     siblingStepIds.Contains(fs.FlowTamplateStepId))
                        .ToListAsync();

                    // The status is set before the decision is recorded and the comment is then
                    // extended with the reason on a new line, all before the single save below.
                    current.Status = "Returned";
                    await RecordReturnDecisionAsync(current, userId, reason);
                    current.CompletionDate = now;
                    current.Comments = string.IsNullOrWhiteSpace(current.Comments) ? reason : current.Comments + "\n" + reason;

                    foreach (var sib in siblingsToCancel.Where(fs => fs.Id != current.Id))
                    {
                        sib.Status = "Canceled";
                        sib.CompletionDate = now;
                    }

                    await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                    await CreateInitiatorFixStepInstanceAsync(
                        fileFolderId, templateId, initiatorUserId.Value, reason, false);

                    return true;
                }

                // If no earlier row in the chain exists other than Started rows, there is nothing
                // to return to, so the flow is cancelled.
                bool anyEarlier = await _dmsDB.DmsFilesSteps.AnyAsync(fs =>
                    chainIds.Contains(fs.FileFolderId) &&
                    fs.EntryDate < current.EntryDate &&
                    fs.Status != "Started");

                if (!anyEarlier)
                    return await CancelFlowAsync(fileFolderId, userId, reason);
            }

            // Non-manual steps need the same earlier-row check before a natural return.
            if (current.ManualStepKey == null)
            {
                bool anyEarlierStep = await _dmsDB.DmsFilesSteps.AnyAsync(fs =>
                    chainIds.Contains(fs.FileFolderId) &&
                    fs.EntryDate < current.EntryDate &&
                    fs.Status != "Started");

                if (!anyEarlierStep)
                    return await CancelFlowAsync(fileFolderId, userId, reason);
            }

            // Natural return with TEMPLATE flow
            if (currentStep.FlowTamplateId != null)
            {
                // Main-path siblings are all main steps at the same OrderIndex, while a branch
                // step only closes rows of its own template step.
                var siblingStepIds = await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => s.FlowTamplateId == currentStep.FlowTamplateId &&
                                (currentStep.IsMainPath
                                    ? s.IsMainPath && s.OrderIndex == currentStep.OrderIndex
                                    : s.Id == currentStep.Id))
                    .Select(s => (int?)s.Id)
                    .ToListAsync();

                var siblingsToCancel = await _dmsDB.DmsFilesSteps
                    .Where(fs => chainIds.Contains(fs.FileFolderId) &&
                                 fs.Status == "In Progress" &&
                                 siblingStepIds.Contains(fs.FlowTamplateStepId))
                    .ToListAsync();

                current.Status = "Returned";
                await RecordReturnDecisionAsync(current, userId, reason);
                current.CompletionDate = now;
                // When there were no comments and reason is null, an empty string is stored
                // instead of null.
                current.Comments = string.IsNullOrWhiteSpace(current.Comments) ? reason ?? "" : current.Comments + "\n" + reason;

                foreach (var sib in siblingsToCancel.Where(fs => fs.Id != current.Id))
                {
                    sib.Status = "Canceled";
                    sib.CompletionDate = now;
                }

                // The steps to return to are the branch source for branch steps; otherwise they
                // are all main-path steps one OrderIndex lower, ordered by Id. For example, a
                // current step at 3 gives every main step at 2.
                List<DmsFlowTamplateStep> prevSteps;
                if (branchSource != null)
                {
                    prevSteps = new List<DmsFlowTamplateStep> { branchSource };
                }
                else
                {
                    var predecessorOrderIndex = currentStep.OrderIndex - 1;

                    prevSteps = await _dmsDB.DmsFlowTamplateSteps
                        .Where(s => s.FlowTamplateId == currentStep.FlowTamplateId
                                 && s.IsMainPath
                                 && s.OrderIndex == predecessorOrderIndex)
                        .OrderBy(s => s.Id)
                        .ToListAsync();
                }

                if (prevSteps.Count > 0)
                {
                    var notifiedUserIds = new List<int>();

                    foreach (var prev in prevSteps)
                    {
                        // If no assignees resolve, the template's PersonId is used, and failing
                        // that the returning user, so each returned assignment has someone.
                        var assignees = await ResolveAssigneeUserIdsAsync(prev, userId, fileFolderId);
                        if (assignees == null || assignees.Count == 0)
                            assignees = new List<int> { prev.PersonId ?? userId };

                        await CreateReturnedAssignmentAsync(fileFolderId, prev, assignees, reason, now, null);

                        // Users are collected across every previous step and de-duplicated at
                        // notification time, so a user assigned on two parallel steps gets one
                        // message.
                        notifiedUserIds.AddRange(assignees.Distinct());

                        if (!string.IsNullOrWhiteSpace(prev.Tags))
                            await AddTagsForStepAsync(fileFolderId, prev.Tags);
                    }

                    // One save covers the closed rows and all new returned assignments before any
                    // notification is sent.
                    await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                    var (_, documentName) = await GetUnitAndNameForFolderAsync(fileFolderId);

                    foreach (var notifiedUserId in notifiedUserIds.Distinct())
                    {
                        await NotifyAsync(notifiedUserId, fileFolderId, "Un pas de flux s-a întors",
                            "Documentul '" + documentName + "' s-a întors la nivelul anterior.");
                    }

                    return true;
                }

                // With no template predecessor, the latest earlier completed row in the chain that
                // is not Started is reopened as a new In Progress row.
                var lastActive = await _dmsDB.DmsFilesSteps
                    .Where(fs => chainIds.Contains(fs.FileFolderId)
                              && fs.EntryDate < current.EntryDate
                              && fs.CompletionDate != null
                              && fs.Status != "Started")
                    .OrderByDescending(fs => fs.EntryDate)
                    .FirstOrDefaultAsync();

                // The Returned and Canceled changes are saved first so they persist before the
                // flow is cancelled.
                if (lastActive == null)
                {
                    await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();
                    return await CancelFlowAsync(fileFolderId, userId, reason);
                }

                _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                {
                    FileFolderId = lastActive.FileFolderId,
                    FlowTamplateStepId = lastActive.FlowTamplateStepId,
                    UserId = lastActive.UserId,
                    EntryDate = now,
                    Status = "In Progress",
                    Comments = reason,
                    Tags = lastActive.Tags
                });
                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                var returnedToUserId = lastActive.UserId;
                // Only a row that had a user gets a notification; group rows with a null UserId
                // notify nobody here.
                if (returnedToUserId.HasValue)
                {
                    var (_, documentName) = await GetUnitAndNameForFolderAsync(lastActive.FileFolderId);

                    await NotifyAsync(returnedToUserId.Value, lastActive.FileFolderId, "Un pas de flux s-a întors la tine",
                        "Documentul '" + documentName + "' a fost returnat pe flux la tine.");
                }

                return true;
            }

            // Natural return with MANUAL flow
            var currentKey = current.ManualStepKey;
            // A step with neither a template nor a manual key has no route back, so the flow is
            // cancelled.
            if (currentKey == null)
            {
                return await CancelFlowAsync(fileFolderId, userId, reason);
            }

            // All rows sharing the current manual key across the chain, in entry order with Id
            // breaking ties; the step template is included so StepType can be read when looking
            // for the previous row.
            var keySteps = await _dmsDB.DmsFilesSteps
                .Include(fs => fs.FlowTamplateStep)
                .Where(fs => chainIds.Contains(fs.FileFolderId) && fs.ManualStepKey == currentKey)
                .OrderBy(fs => fs.EntryDate)
                .ThenBy(fs => fs.Id)
                .ToListAsync();

            var route = BuildActiveReturnRoute(keySteps);
            int currentIndex = route.FindLastIndex(fs => fs.Id == current.Id);

            // Among route entries before the current row, the latest Completed one that is not an
            // Initiator Fix step is taken. An index of 0 or -1 leaves no earlier entry.
            var previousInRoute = currentIndex <= 0
                ? null
                : route.Take(currentIndex)
                    .LastOrDefault(fs => fs.Status == "Completed" && fs.FlowTamplateStep.StepType != InitiatorFixStepType);

            // Manual keys are ordered by their lowest row Id, meaning the order in which they were
            // first created. For example, key A first at Id 10 and key B first at Id 25 give [A,
            // B].
            var flowKeys = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId) && fs.ManualStepKey != null)
                .GroupBy(fs => fs.ManualStepKey)
                .Select(g => new { Key = g.Key!.Value, FirstId = g.Min(x => x.Id) })
                .OrderBy(x => x.FirstId)
                .ToListAsync();

            int keyIndex = flowKeys.FindIndex(x => x.Key == currentKey);
            if (keyIndex < 0)
            {
                return await CancelFlowAsync(fileFolderId, userId, reason);
            }

            // The first key with no earlier completed row in its route leaves only the initiator,
            // so the flow is routed into a manual Initiator Fix step.
            if (keyIndex == 0 && previousInRoute == null)
            {
                // No previous step: cancel the flow and create an Initiator Fix step
                Guid flowKey = flowKeys[0].Key;

                // The initiator is the user on the earliest Started row of either the first key or
                // the current key.
                var initiatorUserIdManual = await _dmsDB.DmsFilesSteps
                    .Where(fs => chainIds.Contains(fs.FileFolderId)
                              && fs.Status == "Started"
                              && (fs.ManualStepKey == flowKey || fs.ManualStepKey == currentKey.Value))
                    .OrderBy(fs => fs.EntryDate)
                    .Select(fs => fs.UserId)
                    .FirstOrDefaultAsync();

                if (initiatorUserIdManual == null)
                {
                    return await CancelFlowAsync(fileFolderId, userId, reason);
                }

                var activeInChain = await _dmsDB.DmsFilesSteps
                    .Where(fs => chainIds.Contains(fs.FileFolderId) && fs.Status == "In Progress")
                    .ToListAsync();

                // As in the -1 route, the current row is marked Returned and every other active
                // row in the chain is marked Canceled.
                foreach (var fs in activeInChain)
                {
                    if (fs.Id == current.Id)
                    {
                        fs.Status = "Returned";
                        fs.CompletionDate = now;
                        fs.Comments = string.IsNullOrWhiteSpace(fs.Comments) ? reason : fs.Comments + "\n" + reason;
                    }
                    else
                    {
                        fs.Status = "Canceled";
                        fs.CompletionDate = now;
                    }
                }

                await RecordReturnDecisionAsync(current, userId, reason);
                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                // current.FileFolderId equals fileFolderId, since the current row was selected by
                // that folder id.
                await CreateInitiatorFixStepInstanceForManualAsync(
                    current.FileFolderId, flowKey, initiatorUserIdManual.Value, reason, false);

                return true;
            }

            // With keyIndex 1 in the [A, B] example, the previous key is A; the first key keeps
            // its own key.
            Guid prevManualKey = keyIndex <= 0 ? currentKey.Value : flowKeys[keyIndex - 1].Key;

            // A previous completed row in the current route is preferred. Otherwise the latest
            // completed row of the previous key is used, excluding the current template step and
            // anything that entered after the current row.
            var lastCompleted = previousInRoute ?? await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId)
                          && fs.ManualStepKey == prevManualKey
                          && fs.FlowTamplateStepId != current.FlowTamplateStepId
                          && fs.EntryDate < current.EntryDate
                          && fs.CompletionDate != null
                          && fs.Status == "Completed")
                .OrderByDescending(fs => fs.EntryDate)
                .ThenByDescending(fs => fs.Id)
                .FirstOrDefaultAsync();

            if (lastCompleted == null)
            {
                return await CancelFlowAsync(fileFolderId, userId, reason);
            }

            // If another row of the previous key is already In Progress, the step was already
            // returned, so the user is told and nothing is changed.
            bool alreadyReturned = await _dmsDB.DmsFilesSteps.AnyAsync(fs =>
                chainIds.Contains(fs.FileFolderId)
                && fs.Id != current.Id
                && fs.Status == "In Progress"
                && fs.ManualStepKey == prevManualKey);

            if (alreadyReturned)
            {
                return await NotifyAlreadyReturned(userId, current.FileFolderId);
            }

            // Unlike the template routes, the manual route prefixes the reason with RETURN: in the
            // step's comment.
            current.Status = "Returned";
            await RecordReturnDecisionAsync(current, userId, reason);
            current.CompletionDate = now;
            current.Comments = string.IsNullOrWhiteSpace(current.Comments)
                ? $"RETURN: {reason}"
                : $"{current.Comments}\nRETURN: {reason}";

            // An ungrouped earlier row is reopened as a one-member group holding its user; without
            // a user there is no one to return to, and the flow is cancelled.
            if (lastCompleted.StepGroupId == null)
            {
                int[] stakeholders = lastCompleted.UserId.HasValue
                    ? new[] { lastCompleted.UserId.Value }
                    : Array.Empty<int>();

                if (!stakeholders.Any())
                {
                    return await CancelFlowAsync(fileFolderId, userId, reason);
                }

                var singleGroup = new DmsStepGroup
                {
                    FileFolderId = lastCompleted.FileFolderId,
                    FlowTamplateStepId = lastCompleted.FlowTamplateStepId,
                    EntryDate = now,
                    Status = "In Progress"
                };
                _dmsDB.DmsStepGroups.Add(singleGroup);
                // Saved before the assignee and file-step rows are added so that singleGroup.Id
                // carries the key those rows point to.
                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                _dmsDB.DmsStepGroupAssignees.Add(new DmsStepGroupAssignee
                {
                    StepGroupId = singleGroup.Id,
                    UserId = stakeholders[0],
                    CreatedAt = now
                });

                // The reopened row has no direct UserId; its assignee is reached through the new
                // group, and it takes the previous key.
                _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                {
                    FileFolderId = lastCompleted.FileFolderId,
                    FlowTamplateStepId = lastCompleted.FlowTamplateStepId,
                    StepGroupId = singleGroup.Id,
                    UserId = null,
                    EntryDate = now,
                    Status = "In Progress",
                    Comments = reason,
                    Tags = lastCompleted.Tags,
                    ManualStepKey = prevManualKey
                });

                if (!string.IsNullOrWhiteSpace(lastCompleted.Tags))
                    await AddTagsForStepAsync(lastCompleted.FileFolderId, lastCompleted.Tags);

                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

                var (_, singleDocumentName) = await GetUnitAndNameForFolderAsync(lastCompleted.FileFolderId);

                await NotifyAsync(stakeholders[0], lastCompleted.FileFolderId, "Un pas de flux s-a întors la tine",
                    "Documentul '" + singleDocumentName + "' a fost returnat pe flux la tine.");

                return true;
            }

            // A grouped earlier row is reopened with a new group copying its assignees. Distinct
            // avoids duplicate assignee rows, and an empty list yields a group with no assignees
            // and no notifications.
            var groupUserIds = await _dmsDB.DmsStepGroupAssignees
                .Where(a => a.StepGroupId == lastCompleted.StepGroupId)
                .Select(a => a.UserId)
                .ToListAsync();

            var returnedGroup = new DmsStepGroup
            {
                FileFolderId = lastCompleted.FileFolderId,
                FlowTamplateStepId = lastCompleted.FlowTamplateStepId,
                EntryDate = now,
                Status = "In Progress"
            };
            _dmsDB.DmsStepGroups.Add(returnedGroup);
            // As above, this save gives returnedGroup.Id its value before the dependent rows use
            // it.
            await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

            foreach (var groupUserId in groupUserIds.Distinct())
            {
                _dmsDB.DmsStepGroupAssignees.Add(new DmsStepGroupAssignee
                {
                    StepGroupId = returnedGroup.Id,
                    UserId = groupUserId,
                    CreatedAt = now
                });
            }

            _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
            {
                FileFolderId = lastCompleted.FileFolderId,
                FlowTamplateStepId = lastCompleted.FlowTamplateStepId,
                StepGroupId = returnedGroup.Id,
                UserId = null,
                EntryDate = now,
                Status = "In Progress",
                Comments = reason,
                Tags = lastCompleted.Tags,
                ManualStepKey = prevManualKey
            });

            if (!string.IsNullOrWhiteSpace(lastCompleted.Tags))
                await AddTagsForStepAsync(lastCompleted.FileFolderId, lastCompleted.Tags);

            // The assignees, the reopened row and any tag changes are written together before the
            // copied assignees are notified.
            await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

            var (_, groupDocumentName) = await GetUnitAndNameForFolderAsync(lastCompleted.FileFolderId);

            foreach (var groupUserId in groupUserIds.Distinct())
            {
                await NotifyAsync(groupUserId, lastCompleted.FileFolderId, "Un pas de flux s-a întors la tine",
                    "Documentul '" + groupDocumentName + "' a fost returnat pe flux la tine.");
            }

            return true;
        }

        // The user is told the earlier step is already back in work; nothing changes.
        private async Task<bool> NotifyAlreadyReturned(int userId, int fileFolderId)
        {
            await NotifyAsync(userId, fileFolderId, "Pas deja returnat", "Pasul anterior a fost deja returnat și este în lucru.");
            // False tells ReturnSelectedStepAsync's caller that no return took place.
            return false;
        }
    }
}
