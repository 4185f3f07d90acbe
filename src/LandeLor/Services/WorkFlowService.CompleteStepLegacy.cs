/*
 * Records a user's completion of an in-progress workflow step on a file folder and then either
 * waits, restarts the flow or creates the next step instances. It finds the newest matching step
 * and hands some cases to other handlers: official registration steps, external-signing steps and
 * the signing-recipient check. It then checks who may complete the step, a single owner or a
 * member of a parallel group ruled by join and return policies. Once the step is marked Completed,
 * the method restarts initiator-fix flows, waits for siblings or creates the next steps with their
 * groups, tags, emails, tasks, triggers and notifications. When nothing remains in progress across
 * the folder chain, it finalizes deliverables, registration status and any chained flow. All
 * changes go through the shared _dmsDB context, which is saved before any generated group Id is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{

    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns Success=false when no matching step, template step or permission is found. It
        /// returns Success=true with IsFinalStep=false when the completion was recorded but the
        /// flow goes on, and IsFinalStep=true only when no step in the folder chain is still In
        /// Progress. previousFileFolderId holds the step being completed, and newFileFolderId
        /// receives any steps created here.
        /// </summary>
        public async Task<CompleteStepResult> CompleteStepAsync(
            int previousFileFolderId,
            int? filesStepId,
            int userId,
            int newFileFolderId,
            string comments,
            string tags)
        {
            // Runs before the lookup, so the step query below reads whatever state this call
            // leaves for the folder and user.
            await NormalizeReturnedAssignmentsAsync(previousFileFolderId, userId);

            // With no filesStepId, any in-progress step on the folder qualifies and the newest
            // EntryDate wins. For example, of two steps entered at 09:00 and 10:00, the 10:00 one
            // is completed. A given filesStepId pins the exact row.
            var currentStep = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.FileFolderId == previousFileFolderId &&
                             fs.Status == "In Progress" &&
                             (!filesStepId.HasValue || fs.Id == filesStepId.Value))
                .OrderByDescending(fs => fs.EntryDate)
                .FirstOrDefaultAsync();

            if (currentStep == null)
                return new CompleteStepResult { Success = false, IsFinalStep = false };

            // The template step supplies the type, join and return policies, order and main-path
            // flag used by every branch below.
            var currentTemplateStep = await _dmsDB.DmsFlowTamplateSteps
                .FirstOrDefaultAsync(s => s.Id == currentStep.FlowTamplateStepId);

            if (currentTemplateStep == null)
                return new CompleteStepResult { Success = false, IsFinalStep = false };

            // ✅ hook pentru Check-out oficial
            if (
                currentTemplateStep.StepType == "Official" &&
                (currentTemplateStep.FlowTamplateId == null && currentTemplateStep.SystemForTemplateId == null && currentStep.StepGroupId == null)
            )
            {
                // An Official step with no template, no system template and no group is handed off
                // entirely, and that handler's result is returned unchanged.
                return await CompleteOfficialRegistrationAsync(currentStep, userId, comments, tags);
            }

            // ✅ Semnare externă (configurată explicit pe pas, nu prin UI)
            if (currentTemplateStep.StepType == ExternalSigningType && !_completingExternalSigning)
            {
                // An external-signing step fails here unless the _completingExternalSigning field
                // is set, and no step record is changed on this path.
                var result = new CompleteStepResult { Success = false };
                return result;
            }

            // A non-null result from the recipient check ends the completion and goes back to the
            // caller as is. Null means the step may continue.
            var sigVerify = await CheckExternalSigningRecipientsAsync(
                currentStep,
                currentTemplateStep,
                newFileFolderId,
                previousFileFolderId,
                userId);
            if (sigVerify != null)
                return sigVerify;

            // joinMode defaults to ALL and returnPolicy to ANY when unset. Both are upper-cased so
            // the comparisons below ignore case, and only returnPolicy is trimmed.
            var joinMode = (GetJoinModeFromStep(currentTemplateStep) ?? "ALL").ToUpperInvariant();
            var returnPolicy = (currentTemplateStep.ReturnPolicy ?? "ANY").Trim().ToUpperInvariant();

            // A step without a group has a single owner, and only that UserId may complete it.
            if (currentStep.StepGroupId == null)
            {
                if (currentStep.UserId != userId)
                    return new CompleteStepResult { Success = false, IsFinalStep = false };
            }
            else
            {
                // All group assignees are loaded and tracked, so the decision set below also shows
                // in this list for the All/Any checks.
                var parallelAssignees = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => a.StepGroupId == currentStep.StepGroupId)
                    .ToListAsync();

                var myAssignee = parallelAssignees.FirstOrDefault(a => a.UserId == userId);
                if (myAssignee == null)
                    return new CompleteStepResult { Success = false, IsFinalStep = false };

                // Each assignee decides only once. A second completion by the same user, or one
                // after a Returned decision, fails.
                if (myAssignee.Decision != null)
                    return new CompleteStepResult { Success = false, IsFinalStep = false };

                // Saved at once so the approval persists even when the join is not yet met and the
                // method returns early.
                myAssignee.Decision = "Approved";
                myAssignee.DecisionDate = OraRomaniei();
                myAssignee.Comments = comments;
                await _dmsDB.Instance.SaveChangesAsync();

                // Computed after this user's approval. For example, with three assignees where one
                // already approved and this user approves, allApproved is false and anyApproved is
                // true. Under ANY the step completes, while under ALL it waits for the third
                // assignee.
                var allApproved = parallelAssignees.All(a => a.Decision == "Approved");
                var anyApproved = parallelAssignees.Any(a => a.Decision == "Approved");
                var allReturned = parallelAssignees.All(a => a.Decision == "Returned");
                var anyReturned = parallelAssignees.Any(a => a.Decision == "Returned");

                // Checked before the join. Because this user just approved, a return under ANY
                // comes from other assignees' Returned decisions, and under ALL it needs every
                // assignee, this user included, to be Returned.
                var returnTriggered =
                    (returnPolicy == "ANY" && anyReturned) ||
                    (returnPolicy == "ALL" && allReturned);

                if (returnTriggered)
                {
                    // The whole step instance becomes Returned, no next step is created, and the
                    // initiator is notified if one is found.
                    currentStep.Status = "Returned";
                    currentStep.CompletionDate = OraRomaniei();

                    var (prevFileId, prevFileName) = await GetUnitAndNameAsync(previousFileFolderId);
                    var returnFileName = prevFileName;
                    var inițiatorId = await GetInitiatorUserIdAsync(previousFileFolderId);
                    if (inițiatorId != null)
                    {
                        await NotifyAsync(
                            inițiatorId.Value,
                            previousFileFolderId,
                            "Un pas paralel a fost returnat",
                            $"Documentul '{returnFileName}' a fost returnat conform politicii de return."
                        );
                    }

                    // Persists the Returned status and completion date set above.
                    await _dmsDB.Instance.SaveChangesAsync();

                    return new CompleteStepResult { Success = true, IsFinalStep = false };
                }

                // If the join is not met, the step stays In Progress and success is still
                // reported, because this user's approval was saved.
                var joinSatisfied =
                    (joinMode == "ALL" && allApproved) ||
                    (joinMode == "ANY" && anyApproved);

                if (!joinSatisfied)
                    return new CompleteStepResult { Success = true, IsFinalStep = false };
            }

            // From here the step counts as finished: either its single owner completed it or the
            // group join was satisfied.
            currentStep.CompletionDate = OraRomaniei();
            currentStep.Status = "Completed";
            currentStep.Tags = tags;
            currentStep.Comments = comments;
            await _dmsDB.Instance.SaveChangesAsync();

            try
            {
                // A task-completion failure is only logged and does not undo the Completed status
                // already saved.
                await _workflowStepTaskService.CompleteTasksForStepAsync(currentStep);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_STEP_TASK_COMPLETE] {ex}");
            }

            // These folder ids bound the sibling check and the final "anything still running"
            // check below.
            var chainIds = await GetChainFolderIdsAsync(previousFileFolderId);
            // ✅ cache-uim datele necesare aici, ca să facem ramificarea corect în afara blocului
            var templateId = currentTemplateStep.FlowTamplateId;
            var systemForTemplateId = currentTemplateStep.SystemForTemplateId;
            var currentOrder = currentTemplateStep.OrderIndex;
            // Only steps with a FlowTamplateId take part in the sibling join check. Steps tied
            // only to a system template skip it and always proceed.
            var canResolveSameFlowNext = templateId.HasValue;

            // An initiator-fix step does not move on by OrderIndex. It restarts the flow at its
            // first real step, found from the template or, without one, through the ManualStepKey
            // history.
            if (string.Equals(currentTemplateStep.StepType, InitiatorFixStepType, StringComparison.OrdinalIgnoreCase))
            {
                // FlowTamplateId takes precedence, and SystemForTemplateId serves as the template
                // id when the step has none.
                var tid = templateId ?? systemForTemplateId;

                if (tid != null)
                {
                    // The first real order is the lowest OrderIndex among main-path steps that are
                    // not initiator-fix steps.
                    var firstRealOrder = await _dmsDB.DmsFlowTamplateSteps
                        .Where(s => s.FlowTamplateId == tid.Value &&
                                    s.IsMainPath &&
                                    s.StepType != InitiatorFixStepType)
                        .Select(s => s.OrderIndex)
                        .MinAsync();

                    // Every main-path step at that lowest order is started together, ordered by
                    // Id. For example, two steps at OrderIndex 1 both begin as parallel branches.
                    var stepsToStart = await _dmsDB.DmsFlowTamplateSteps
                        .Where(s => s.FlowTamplateId == tid.Value &&
                                    s.IsMainPath &&
                                    s.OrderIndex == firstRealOrder)
                        .OrderBy(s => s.Id)
                        .ToListAsync();

                    // Instances are created on newFileFolderId. This exit skips the alerts,
                    // on_complete tasks and triggers that the other exits run.
                    await CreateNextStepsInstancesAsync(
                        newFileFolderId,
                        previousFileFolderId,
                        userId,
                        stepsToStart,
                        comments);

                    return new CompleteStepResult { Success = true, IsFinalStep = false };
                }
                else
                {
                    // Without a template, the restart target is found by ManualStepKey, and a step
                    // lacking a key just completes.
                    if (currentStep.ManualStepKey == null)
                    {
                        return new CompleteStepResult { Success = true, IsFinalStep = false };
                    }

                    var mk = currentStep.ManualStepKey.Value;

                    // The first real step is the earliest one on the old folder with the same key,
                    // not in Started status, whose template step is not an initiator-fix. Both
                    // sides of the type comparison are upper-cased so case is ignored.
                    var firstReal = await _dmsDB.DmsFilesSteps
                        .Include(fs => fs.FlowTamplateStep)
                        .Where(fs => fs.FileFolderId == previousFileFolderId &&
                                     fs.ManualStepKey == mk &&
                                     fs.Status != "Started" &&
                                     fs.FlowTamplateStep != null &&
                                     (fs.FlowTamplateStep.StepType == null ||
                                      fs.FlowTamplateStep.StepType.ToUpper() != InitiatorFixStepType.ToUpper()))
                        .OrderBy(fs => fs.EntryDate)
                        .FirstOrDefaultAsync();

                    if (firstReal == null)
                    {
                        return new CompleteStepResult { Success = true, IsFinalStep = false };
                    }

                    // Prevents duplicate restarts: if that template step is already In Progress on
                    // the destination folder under the same key, nothing is created.
                    var hasRunning = await _dmsDB.DmsFilesSteps.AnyAsync(fs =>
                        fs.FileFolderId == newFileFolderId &&
                        fs.ManualStepKey == mk &&
                        fs.Status == "In Progress" &&
                        fs.FlowTamplateStepId == firstReal.FlowTamplateStepId);

                    if (hasRunning)
                    {
                        return new CompleteStepResult { Success = true, IsFinalStep = false };
                    }

                    // Assignees are copied from the original first step, either its group's
                    // distinct members or its single user.
                    List<int> assignees;

                    if (firstReal.StepGroupId != null)
                    {
                        assignees = await _dmsDB.DmsStepGroupAssignees
                            .Where(a => a.StepGroupId == firstReal.StepGroupId.Value)
                            .Select(a => a.UserId)
                            .Distinct()
                            .ToListAsync();
                    }
                    else
                    {
                        assignees = firstReal.UserId != null
                            ? new List<int> { firstReal.UserId.Value }
                            : new List<int>();
                    }

                    // If the original step had neither group members nor a user, the completing
                    // user becomes the sole assignee.
                    if (assignees.Count == 0)
                    {
                        assignees = new List<int> { userId };
                    }

                    // The restarted step is always created as a group, even with one assignee,
                    // with UserId null on the step row. One timestamp is shared by the group, its
                    // assignees and the step.
                    var now = OraRomaniei();
                    var newGroup = new DmsStepGroup
                    {
                        FileFolderId = newFileFolderId,
                        FlowTamplateStepId = firstReal.FlowTamplateStepId,
                        EntryDate = now,
                        Status = "In Progress"
                    };

                    _dmsDB.DmsStepGroups.Add(newGroup);
                    // Saved first so the database-generated group Id is available for the assignee
                    // rows and the step row.
                    await _dmsDB.Instance.SaveChangesAsync();

                    var newAssignees = assignees.Select(uidAssignee => new DmsStepGroupAssignee
                    {
                        StepGroupId = newGroup.Id,
                        UserId = uidAssignee,
                        EntryDate = now,
                        Status = "In Progress"
                    }).ToList();

                    _dmsDB.DmsStepGroupAssignees.AddRange(newAssignees);

                    // ManualStepKey is carried over so a later restart of this manual flow finds
                    // the same history.
                    _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                    {
                        FileFolderId = newFileFolderId,
                        FlowTamplateStepId = firstReal.FlowTamplateStepId,
                        StepGroupId = newGroup.Id,
                        UserId = null,
                        EntryDate = now,
                        Status = "In Progress",
                        Comments = comments,
                        Tags = firstReal.Tags,
                        ManualStepKey = mk
                    });

                    await _dmsDB.Instance.SaveChangesAsync();

                    var (dstFileId, dstFileName) = await GetUnitAndNameAsync(newFileFolderId);
                    // Each distinct assignee gets exactly one notification.
                    foreach (var uidAssignee in assignees.Distinct())
                    {
                        await NotifyAsync(
                            uidAssignee,
                            newFileFolderId,
                            "Documentul a revenit la primul pas",
                            $"Documentul '{dstFileName}' a revenit la primul pas din fluxul individual."
                        );
                    }

                    return new CompleteStepResult { Success = true, IsFinalStep = false };
                }
            }

            // Stays true for steps outside a flow template, so they always go on to next-step
            // resolution.
            var canProceedToNext = true;

            if (canResolveSameFlowNext)
            {
                // Siblings are the main-path steps at the same OrderIndex. A step off the main
                // path counts only itself, so it waits only for other running instances of the
                // same template step.
                var siblingStepIds = await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => s.FlowTamplateId == templateId.Value &&
                                (currentTemplateStep.IsMainPath
                                    ? (s.IsMainPath && s.OrderIndex == currentOrder)
                                    : s.Id == currentTemplateStep.Id))
                    .Select(s => s.Id)
                    .ToListAsync();

                // Searches every folder in the chain, not just the current one. The just-completed
                // step is no longer In Progress, so it is excluded.
                var siblingRunning = await _dmsDB.DmsFilesSteps
                    .Where(fs => siblingStepIds.Contains(fs.FlowTamplateStepId) &&
                                 chainIds.Contains(fs.FileFolderId) &&
                                 fs.Status == "In Progress")
                    .ToListAsync();

                // Under ALL the flow waits until no sibling is running. For example, with two
                // main-path steps at OrderIndex 2, completing the first leaves the second running,
                // so nothing new is created yet.
                if ((joinMode ?? "ALL") == "ALL")
                {
                    canProceedToNext = siblingRunning.Count == 0;
                }
                else
                {
                    // Under any other join mode the first completion wins: running siblings are
                    // closed as Completed, their tasks are completed, and the flow advances.
                    if (siblingRunning.Count > 0)
                    {
                        foreach (var s in siblingRunning)
                        {
                            s.Status = "Completed";
                            s.CompletionDate = OraRomaniei();
                        }
                        await _dmsDB.Instance.SaveChangesAsync();

                        foreach (var s in siblingRunning)
                        {
                            try
                            {
                                await _workflowStepTaskService.CompleteTasksForStepAsync(s);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[WF_STEP_TASK_COMPLETE] {ex}");
                            }
                        }
                    }

                    canProceedToNext = true;
                }
            }

            // While siblings are still running, only this step's completion side effects run, and
            // the sibling whose completion finds none running resolves the next steps.
            if (!canProceedToNext)
            {
                await _dmsDB.Instance.SaveChangesAsync();

                try
                {
                    await _workflowEmailAlertService.SendAlertsOnStepCompletedAsync(currentStep, userId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_EMAIL_ALERT] {ex}");
                }
                try
                {
                    await _workflowStepTaskService.CreateTasksForStepAsync(currentStep, userId, "on_complete");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_STEP_TASK] {ex}");
                }
                // The order is alerts, on_complete tasks, API trigger, then any next flow
                // configured on the step. The same sequence repeats on both exits below.
                await TryRunApiTriggerAsync(currentStep, "on_complete", userId);
                await TryStartStepNextFlowAsync(currentStep, currentTemplateStep, userId);
                return new CompleteStepResult { Success = true, IsFinalStep = false };
            }

            // An empty result means this branch has nothing after the current step.
            var nextSteps = await ResolveNextCompletionStepsAsync(currentTemplateStep, newFileFolderId, previousFileFolderId);

            if (nextSteps.Any())
            {
                var assignedUserIds = new List<int>();
                var tagsToAdd = new List<string>();
                var createdSteps = new List<DmsFilesStep>();

                foreach (var nextStep in nextSteps)
                {
                    // With no resolved assignee, the template's PersonId is used, or else the
                    // completing user, so each created step has at least one assignee.
                    var resolvedAssignees = await ResolveAssigneesAsync(nextStep, userId, previousFileFolderId);
                    if (resolvedAssignees == null || resolvedAssignees.Count == 0)
                    {
                        resolvedAssignees = new List<int> { nextStep.PersonId ?? userId };
                    }

                    var distinctAssignees = resolvedAssignees.Distinct().ToList();
                    // A step becomes a group either because the template marks it parallel or
                    // because it resolved to several users. For example, users 4 and 7 give a
                    // group of two with UserId null on the row, while user 4 alone gives a plain
                    // row with UserId 4.
                    var isParallel = nextStep.IsParallel || distinctAssignees.Count > 1;

                    if (isParallel)
                    {
                        var group = new DmsStepGroup
                        {
                            FileFolderId = newFileFolderId,
                            FlowTamplateStepId = nextStep.Id,
                            EntryDate = OraRomaniei(),
                            Status = "In Progress"
                        };

                        _dmsDB.DmsStepGroups.Add(group);
                        // Saved so group.Id is generated before the assignee and step rows
                        // reference it.
                        await _dmsDB.Instance.SaveChangesAsync();

                        var groupAssignees = distinctAssignees.Select(uidAssignee => new DmsStepGroupAssignee
                        {
                            StepGroupId = group.Id,
                            UserId = uidAssignee,
                            EntryDate = OraRomaniei(),
                            Status = "In Progress"
                        }).ToList();

                        _dmsDB.DmsStepGroupAssignees.AddRange(groupAssignees);

                        var groupStep = new DmsFilesStep
                        {
                            FileFolderId = newFileFolderId,
                            FlowTamplateStepId = nextStep.Id,
                            StepGroupId = group.Id,
                            UserId = null,
                            EntryDate = OraRomaniei(),
                            Status = "In Progress",
                            Comments = comments,
                            Tags = nextStep.Tags
                        };

                        _dmsDB.DmsFilesSteps.Add(groupStep);
                        createdSteps.Add(groupStep);
                        assignedUserIds.AddRange(distinctAssignees);
                    }
                    else
                    {
                        // A non-parallel step has exactly one distinct assignee here, so index 0
                        // is that user.
                        var assigneeId = distinctAssignees[0];

                        var singleStep = new DmsFilesStep
                        {
                            FileFolderId = newFileFolderId,
                            FlowTamplateStepId = nextStep.Id,
                            UserId = assigneeId,
                            EntryDate = OraRomaniei(),
                            Status = "In Progress",
                            Comments = comments,
                            Tags = nextStep.Tags
                        };

                        _dmsDB.DmsFilesSteps.Add(singleStep);
                        createdSteps.Add(singleStep);
                        assignedUserIds.Add(assigneeId);
                    }

                    if (!string.IsNullOrWhiteSpace(nextStep.Tags))
                        tagsToAdd.Add(nextStep.Tags);
                }

                // Tags from all created steps are split on commas, trimmed and de-duplicated
                // ignoring case, keeping the first spelling. For example, "A, b" and "B,c" merge
                // to "A,b,c".
                var mergedTags = string.Join(",", tagsToAdd
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .SelectMany(t => t.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
                    .Distinct(StringComparer.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(mergedTags))
                {
                    await AddTagsForStepAsync(newFileFolderId, mergedTags);
                }

                // Persists the new step rows and assignees, giving them generated Ids before they
                // are passed to the email, task and trigger calls below.
                await _dmsDB.Instance.SaveChangesAsync();

                var stepIdsToCheck = createdSteps.Select(x => x.FlowTamplateStepId).Distinct().ToList();

                // Reads the SendEmailOnEnter flag once per distinct template step, and a null flag
                // counts as false.
                var sendEmailOnEnter = await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => stepIdsToCheck.Contains(s.Id))
                    .Select(s => new { s.Id, s.SendEmailOnEnter })
                    .ToDictionaryAsync(x => x.Id, x => x.SendEmailOnEnter ?? false);

                // Entry emails, on_enter tasks and on_enter triggers run as separate passes over
                // all created steps. A failed email or task is logged and the pass moves on.
                foreach (var createdStep in createdSteps)
                {
                    if (!sendEmailOnEnter.TryGetValue(createdStep.FlowTamplateStepId, out var sendEmail) || !sendEmail)
                        continue;

                    try
                    {
                        await _workflowEmailAlertService.SendEmailOnStepEnteredAsync(createdStep, userId);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WF_EMAIL_ENTER_NEXT] stepId={createdStep.FlowTamplateStepId} folderId={createdStep.FileFolderId} {ex}");
                    }
                }

                foreach (var createdStep in createdSteps)
                {
                    try
                    {
                        await _workflowStepTaskService.CreateTasksForStepAsync(createdStep, userId, "on_enter");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WF_STEP_TASK_ENTER] {ex}");
                    }
                }

                foreach (var createdStep in createdSteps)
                {
                    await TryRunApiTriggerAsync(createdStep, "on_enter", userId);
                }

                var (nextFileId, nextFileName) = await GetUnitAndNameAsync(newFileFolderId);
                // Each user is notified once, even when assigned to several of the new steps.
                foreach (var uidAssignee in assignedUserIds.Distinct())
                {
                    await NotifyAsync(
                        uidAssignee,
                        newFileFolderId,
                        "Ai primit un pas de flux",
                        $"Ți-a fost asignat documentul '{nextFileName}'."
                    );
                }

                try
                {
                    await _workflowEmailAlertService.SendAlertsOnStepCompletedAsync(currentStep, userId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_EMAIL_ALERT] {ex}");
                }
                try
                {
                    await _workflowStepTaskService.CreateTasksForStepAsync(currentStep, userId, "on_complete");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_STEP_TASK] {ex}");
                }
                await TryRunApiTriggerAsync(currentStep, "on_complete", userId);
                await TryStartStepNextFlowAsync(currentStep, currentTemplateStep, userId);
                return new CompleteStepResult { Success = true, IsFinalStep = false };
            }

            // Reached when the step completed and this branch has no next step.
            await _dmsDB.Instance.SaveChangesAsync();

            try
            {
                await _workflowEmailAlertService.SendAlertsOnStepCompletedAsync(currentStep, userId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_EMAIL_ALERT] {ex}");
            }
            try
            {
                await _workflowStepTaskService.CreateTasksForStepAsync(currentStep, userId, "on_complete");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_STEP_TASK] {ex}");
            }
            await TryRunApiTriggerAsync(currentStep, "on_complete", userId);
            await TryStartStepNextFlowAsync(currentStep, currentTemplateStep, userId);

            // Other branches in the chain may still be running, so the flow is final only when
            // none of their steps is In Progress.
            var anyInProgress = await _dmsDB.DmsFilesSteps.AnyAsync(fs =>
                chainIds.Contains(fs.FileFolderId) &&
                fs.Status == "In Progress");

            if (anyInProgress)
                return new CompleteStepResult { Success = true, IsFinalStep = false };

            var initiatorId = await GetInitiatorUserIdAsync(previousFileFolderId);
            if (initiatorId.HasValue)
            {
                var (finalFileId, finalFileName) = await GetUnitAndNameAsync(previousFileFolderId);
                await NotifyAsync(
                    initiatorId.Value,
                    previousFileFolderId,
                    "Flux finalizat",
                    $"Documentul '{finalFileName}' a parcurs toți pașii."
                );
            }

            // Stays 0 if the root lookup fails, which skips the status update and chained-flow
            // start below.
            var registeredRootId = 0;
            try
            {
                // Deliverables are sent before they are registered and linked. Any failure in
                // these three calls is logged and finalization continues.
                registeredRootId = await GetRegisteredSystemRootAsync(previousFileFolderId);
                await TrySendDeliverablesToPetentAsync(registeredRootId, userId);
                await TryRegisterDeliverablesAndLinkAsync(registeredRootId, userId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeliverablesAutoShare] {ex}");
            }

            if (registeredRootId > 0)
            {
                // This call is not wrapped in a try, so its exception reaches the caller after the
                // step is already saved as Completed.
                await _registrationService.SetRegisterStatusAsync(registeredRootId, "FINALIZED");
            }

            try
            {
                // A chained flow starts only when a registered root exists and the step belongs to
                // a flow template, so steps tied only to a system template do not chain here.
                if (registeredRootId > 0 && templateId.HasValue)
                {
                    await TryStartNextFlowAndLinkAsync(registeredRootId, templateId.Value, userId, null);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_CHAIN_NEXT] {ex}");
            }

            // Reached only after the chain has no In Progress step left, which is the sole case
            // that reports IsFinalStep=true.
            return new CompleteStepResult { Success = true, IsFinalStep = true };
        }

    }
}
