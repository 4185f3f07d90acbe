/*
 * Drives a document through its workflow. It completes the current step, creates the group,
 * assignees, per-user steps and approvals of each next template step, returns a flow to the steps
 * that led into its current ones, creates initiator-correction steps, reports a flow's progress
 * and lists flow templates. CompleteCurrentStep fills the shared _externalSigningRecipients field
 * for the length of one call and then runs CompleteCurrentStepCore. That method picks the next
 * template steps from routes or from ResolveNextCompletionStepsAsync and hands them to
 * CreateNextStepsInstancesAsync. ReturnToPreviousStep wraps its core in a transaction when none is
 * open and queues external signing only after a successful return. All methods work on the _dmsDB
 * context and save it in between, because group and step Ids must exist before the rows that point
 * to them are added.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using LandeLor.Models;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml.Packaging;
using DevExtreme.AspNet.Data;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Groups the optional recipients by template step, so each external signing step gets one
        /// email and phone. With duplicates the first recipient of a step wins: two entries for
        /// step 7 keep the first one's contact data. A null list gives an empty dictionary. The
        /// dictionary lives in a field of the service only while this call runs, and the finally
        /// block clears it even when the core throws, so a later call never sees these recipients.
        /// </summary>
        public async Task<CompleteStepResult> CompleteCurrentStep(int newFileFolderId, int previousFileFolderId,
            int userId, string comments, string tags, List<WorkflowExternalSigningRecipient>? externalSigningRecipients = null)
        {
            _externalSigningRecipients = (externalSigningRecipients ?? new())
                .GroupBy(x => x.FlowTemplateStepId)
                .ToDictionary(
                    x => x.Key,
                    x => new ExternalSigningConfiguration
                    {
                        Email = x.First().Email,
                        Phone = x.First().Phone
                    });

            try
            {
                return await CompleteCurrentStepCore(
                    newFileFolderId, previousFileFolderId, userId, comments, tags);
            }
            finally
            {
                _externalSigningRecipients.Clear();
            }
        }

        /// <summary>
        /// Finds the step to complete in one of two ways. An explicit filesStepId selects that step
        /// and checks it is active and held by the user. Without one, the user's in-progress step
        /// in previousFileFolderId is searched, with a fallback over Initiator steps. The method
        /// then marks the step completed, approves its approvals and, once its parallel group is
        /// done, enters the next template steps or finishes the flow. Failures come back as a
        /// CompleteStepResult with Success false instead of an exception.
        /// </summary>
        private async Task<CompleteStepResult> CompleteCurrentStepCore(int newFileFolderId, int previousFileFolderId,
            int userId, string comments, string tags, int? filesStepId = null)
        {
            // One timestamp is taken for the whole completion, so completion dates,
            // auto-completion dates and later entries all carry the same value.
            var now = OraRomaniei();

            DmsFilesStep currentStep;
            DmsFilesStep? autoCompletedFirstStep = null;
            if (filesStepId.HasValue)
            {
                // Reads only the template step type, without tracking. The result is null when the
                // step does not exist or has no template step.
                var targetStepType = await _dmsDB.DmsFilesSteps
                    .AsNoTracking()
                    .Where(s => s.Id == filesStepId.Value)
                    .Select(s => s.FlowTamplateStep != null ? s.FlowTamplateStep.StepType : null)
                    .FirstOrDefaultAsync();
                // An Initiator step cannot be finished while a folder still exists that has
                // previousFileFolderId as PreviousFileFolderId, newFileFolderId as FlowTemplateId
                // and no unit. In that case a BadRequest result is returned and nothing is
                // changed.
                if (targetStepType == "Initiator")
                {
                    var childExists = await _dmsDB.DmsFilesFolders
                        .AnyAsync(ff => ff.PreviousFileFolderId == previousFileFolderId
                                     && ff.FlowTemplateId == newFileFolderId
                                     && ff.UnitId == null);
                    if (childExists)
                    {
                        var msg = "Nu se poate finaliza fluxul cât timp Task-ul Initiator nu este gol.";
                        return new CompleteStepResult
                        {
                            Success = false,
                            Status = ExecuteStatus.BadRequest,
                            Message = msg,
                            Data = new { message = msg }
                        };
                    }
                }

                // The template step, folder and group assignees are loaded with the step so that
                // the assignment check and everything after it can use these navigations directly.
                currentStep = await _dmsDB.DmsFilesSteps
                    .Include(s => s.FlowTamplateStep)
                    .Include(s => s.FileFolder)
                    .Include(s => s.StepGroup)
                        .ThenInclude(g => g.Assignees)
                    .FirstOrDefaultAsync(s => s.Id == filesStepId.Value);

                // Only an InProgress step can be completed. A completed, cancelled or missing step
                // gives NotFound.
                if (currentStep is null || currentStep.Status != StepStatusType.InProgress)
                    return new CompleteStepResult { Success = false, Message = "Step-ul specificat nu este activ sau nu a fost găsit.", Status = ExecuteStatus.NotFound };

                // Validă că userId e asignat pe acest pas
                bool isAssigned = currentStep.UserId == userId
                    || (currentStep.StepGroup?.Assignees.Any(a => a.UserId == userId) ?? false);
                // The user must be the step's own user or an assignee of its group. Otherwise the
                // result has Success false while Status stays Ok.
                if (!isAssigned)
                    return new CompleteStepResult { Success = false, Message = "Nu sunteți asignat pe acest pas.", Status = ExecuteStatus.Ok };
            }
            else
            {
                // Looks for any in-progress step of the folder that the user can act on: the
                // step's own user, a member of its group, or any user when the step has no group
                // at all.
                currentStep = await _dmsDB.DmsFilesSteps
                    .Include(s => s.FlowTamplateStep)
                    .Include(s => s.FileFolder)
                    .Include(s => s.StepGroup)
                        .ThenInclude(g => g.Assignees)
                    .FirstOrDefaultAsync(s => s.FileFolderId == previousFileFolderId
                                           && s.Status == StepStatusType.InProgress
                                           && (s.UserId == userId || s.StepGroup == null || s.StepGroup.Assignees.Any(a => a.UserId == userId)));

                if (currentStep is null)
                {
                    // Fallback over the folder's in-progress Initiator steps the user can act on,
                    // ordered by OrderInFlow with a null order counted as 0.
                    var initiatorSteps = await _dmsDB.DmsFilesSteps
                        .Include(s => s.FlowTamplateStep)
                        .Where(s => s.FileFolderId == previousFileFolderId
                                 && s.Status == StepStatusType.InProgress
                                 && (s.UserId == userId || s.StepGroup == null || s.StepGroup.Assignees.Any(a => a.UserId == userId))
                                 && s.FlowTamplateStep != null
                                 && s.FlowTamplateStep.StepType == StepTypeStatus.Initiator)
                        .OrderBy(s => s.OrderInFlow ?? 0)
                        .ToListAsync();

                    if (initiatorSteps.Count > 0)
                    {
                        var childExists = await _dmsDB.DmsFilesFolders
                            .AnyAsync(ff => ff.PreviousFileFolderId == previousFileFolderId
                                         && ff.FlowTemplateId == newFileFolderId
                                         && ff.UnitId == null);

                        // When a child folder already exists, the last Initiator step is
                        // completed. Otherwise the first one is. With orders 1, 2 and 3 and no
                        // child, the step of order 1 becomes current.
                        currentStep = childExists
                            ? initiatorSteps.Last()
                            : initiatorSteps.First();

                        // Without a child, every Initiator step but the last is auto-completed.
                        // With three steps, the steps at positions 0 and 1 are marked completed
                        // with the automatic comment. Position 0 is also the current step and is
                        // kept as autoCompletedFirstStep, so its Id is later returned as
                        // RedirectFileStepId. The last Initiator step stays in progress.
                        if (!childExists && initiatorSteps.Count > 1)
                        {
                            var toAutoComplete = initiatorSteps.Take(initiatorSteps.Count - 1).ToList();
                            foreach (var step in toAutoComplete)
                            {
                                step.Status = StepStatusType.Completed;
                                step.CompletionDate = now;
                                step.Comments = "Completat automat - inițierea unui flux nou";
                                await FileUpload.SaveFileStep(_dmsDB, step);
                            }
                            autoCompletedFirstStep = toAutoComplete[0];
                        }
                    }
                    else
                    {
                        // No step and no Initiator step for this user: a failure with Status Ok
                        // and the message repeated in Data.
                        var msg = "Nu există nici un task în acest flux asignat userului curent!";
                        return new CompleteStepResult
                        {
                            Success = false,
                            Status = ExecuteStatus.Ok,
                            Message = msg,
                            Data = new { message = msg }
                        };
                    }
                }
            }

            // The folder is captured before any change, because a folder without a unit is removed
            // further down and is still needed for the notifications sent after that.
            var fileFolder = currentStep.FileFolder;
            if (fileFolder is null)
                return new CompleteStepResult { Success = false, Message = "Folderul asociat step-ului nu a fost găsit.", Status = ExecuteStatus.NotFound };

            // The template step Id is the key for the outgoing routes looked up once the group is
            // complete.
            var flowTemplateStepId = currentStep.FlowTamplateStep?.Id;
            if (flowTemplateStepId is null)
                return new CompleteStepResult { Success = false, Message = "Template step-ul curent nu a fost găsit.", Status = ExecuteStatus.NotFound };

            // ✅ hook pentru Check-out oficial: a step with no template, no system template and no
            // group is handed off in full, so none of the logic below runs for it.
            if (currentStep.FlowTamplateStep!.StepType == "Official" && currentStep.FlowTamplateStep.FlowTamplateId == null
                && currentStep.FlowTamplateStep.SystemForTemplateId == null && currentStep.StepGroupId == null)
                return await CompleteOfficialRegistrationAsync(currentStep, userId, comments, tags);

            // Completing overwrites Comments and Tags. For an auto-completed first Initiator step
            // this replaces the automatic comment set just before with the user's text.
            currentStep.Status = StepStatusType.Completed;
            currentStep.CompletionDate = now;
            currentStep.Comments = comments;
            currentStep.Tags = tags;

            // Failures in closing the step's tasks are only written to the console, so the
            // completion carries on.
            await FileUpload.SaveFileStep(_dmsDB, currentStep);
            try { await _workflowStepTaskService.CompleteTasksForStepAsync(currentStep); } catch (Exception ex) { Console.WriteLine($"[WF_STEP_TASK_COMPLETE] {ex}"); }

            // A folder without a unit is deleted as soon as its step completes. Notifications go
            // out and the method returns early, so approvals, group checks, next steps, alerts and
            // triggers below never run for it. The message is "Redirect" only when an Initiator
            // step was auto-completed.
            if (currentStep.FileFolder.UnitId == null)
            {
                _dmsDB.DmsFilesFolders.Remove(currentStep.FileFolder);
                await _dmsDB.Instance.SaveChangesAsync();
                // The folder captured before the removal is passed on, so the notification still
                // has the folder's data.
                await SendOddNotifications(currentStep, fileFolder, userId, comments);
                return new CompleteStepResult
                {
                    Success = true,
                    Status = ExecuteStatus.Ok,
                    Data = "Document deleted because it is a shared one and no unit is associated to it",
                    Message = autoCompletedFirstStep != null ? "Redirect" : null,
                    RedirectFileStepId = autoCompletedFirstStep?.Id
                };
            }

            // Every approval tied to the completed step gets the decision "Approved", whatever
            // decision it had before, and is saved at once.
            var approvalsThisFile = await _dmsDB.DmsFileApprovals
                .Where(x => x.FileStepId == currentStep.Id)
                .ToListAsync();

            approvalsThisFile.ForEach(a => a.Decision = "Approved");
            await _dmsDB.Instance.SaveChangesAsync();

            // Outcome flags for the result. stepGroupComplete starts true, so a step without a
            // group always advances right away.
            bool workflowFinished = false;
            int? advanceActionUserId = null;
            int? manualDecisionAssignedUserId = null;
            int? manualDialogAssignedUserId = null;
            bool stepGroupComplete = true;

            // Advance only when every parallel branch has completed — pending branches keep the flow waiting
            if (currentStep.StepGroupId.HasValue)
            {
                // All sibling steps of the same group in the same folder are read from the
                // database. The flow advances only if each of them is Completed. With three
                // members of which two are done, this completion is saved but no next step is
                // created. The third completion advances the flow.
                var groupStepsOfCurrent = await _dmsDB.DmsFilesSteps
                    .Where(s => s.FileFolderId == currentStep.FileFolderId
                             && s.StepGroupId == currentStep.StepGroupId)
                    .ToListAsync();

                stepGroupComplete = groupStepsOfCurrent.All(s => s.Status == StepStatusType.Completed);
            }

            if (stepGroupComplete)
            {
                // Collect the acting user (only from the branch that completed last)
                advanceActionUserId = userId;

                // When an Initiator step was auto-completed, the folder's last history is pointed
                // at this folder and at that step's user (0 when it has none), and the folder's
                // CurrentFileStepId is set to the auto-completed step.
                if (autoCompletedFirstStep != null)
                {
                    var historyList = currentStep.FileFolder.PELVAVIOTeSystemHistories.ToList();
                    if (historyList.Any())
                    {
                        var hist = historyList.Last();
                        hist.FileFolderId = currentStep.FileFolder.Id;
                        hist.UserId = autoCompletedFirstStep.UserId ?? 0;
                        await FileUpload.SaveHistory(_dmsDB, hist);
                    }
                    currentStep.FileFolder.CurrentFileStepId = autoCompletedFirstStep.Id;
                    await FileUpload.SaveFileFolder(_dmsDB, currentStep.FileFolder);
                }

                // Load only one route — incoming routes share advance semantics, so route to the earliest one just completed
                List<DmsFilesStep>? completedIncomingFilesSteps = null;
                int? incomingTemplateStepId = null;
                if (currentStep.StepGroupId.HasValue)
                {
                    // For a grouped step, the first step returned by LoadIncomingRouteStepsAsync
                    // supplies the template step Id used to narrow the routes.
                    completedIncomingFilesSteps = await LoadIncomingRouteStepsAsync(currentStep.FileFolderId, currentStep.StepGroupId.Value);
                    incomingTemplateStepId = completedIncomingFilesSteps.FirstOrDefault()?.FlowTamplateStepId;
                }

                // Both conditions test FromStepId, so routes are found only when there is no
                // incoming template step or it equals the current one. With current 10 and
                // incoming 10, the routes from 10 are used. With incoming 12, no routes match and
                // the next steps come from ResolveNextCompletionStepsAsync.
                var nextStepRoutes = await _dmsDB.DmsFlowStepRoutes
                    .Where(r => r.FromStepId == flowTemplateStepId
                        && (incomingTemplateStepId == null || r.FromStepId == incomingTemplateStepId))
                    .ToListAsync();

                // A template saved through the editor has no routes: its next steps come from its
                // branches and main-path order.
                var stepsToEnter = nextStepRoutes.Count == 0
                    ? await ResolveNextCompletionStepsAsync(currentStep.FlowTamplateStep!, newFileFolderId, previousFileFolderId)
                    : await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => nextStepRoutes.Select(r => r.FlowTemplateStepId).Contains(s.Id))
                    .ToListAsync();

                // ApplyMergeStrategies is given the steps to enter, the routes and the incoming
                // template step. It is called only for grouped steps, because
                // incomingTemplateStepId stays null otherwise.
                if (incomingTemplateStepId != null)
                {
                    ApplyMergeStrategies(stepsToEnter, nextStepRoutes, incomingTemplateStepId.Value);
                }

                // No next step finishes the flow. The folder becomes Completed in status and
                // stage, and its current initiator task, type and assignment time are copied from
                // the initiator fields.
                if (stepsToEnter.Count == 0)
                {
                    currentStep.FileFolder.Status = TableStatusType.Completed;
                    currentStep.FileFolder.Stage = StepStatusType.Completed;
                    currentStep.FileFolder.CurrentInitiatorTask = currentStep.FileFolder.InitiatorTask;
                    currentStep.FileFolder.CurrentInitiatorTaskType = currentStep.FileFolder.InitiatorTaskType;
                    currentStep.FileFolder.CurrentInitiatorTaskAssignedTaskAt = currentStep.FileFolder.InitiatorTaskAssignedTaskAt;
                    await FileUpload.SaveFileFolder(_dmsDB, currentStep.FileFolder);
                    workflowFinished = true;
                }
                else
                {
                    // Only the first step to enter shapes the folder's last history. A
                    // ManualDecision step takes over a forwarded receiver and resets the
                    // forwarding. Any other step type writes the first step's person, or 0, as the
                    // history user.
                    var firstStepToEnter = stepsToEnter.FirstOrDefault();
                    var history = currentStep.FileFolder.PELVAVIOTeSystemHistories.LastOrDefault();

                    if (history != null)
                    {
                        if (firstStepToEnter?.StepType == StepTypeStatus.ManualDecision)
                        {
                            if (history.IsForwarded == true)
                            {
                                // The forwarded receiver is kept before the reset so that it can
                                // be returned as ManualDecisionForwardedAssignedUserId.
                                manualDecisionAssignedUserId = history.ForwardedReceiverUserId;
                                history.UserId = 0;
                                history.EntryDate = null;
                                history.IsForwarded = null;
                                history.ForwardedReceiverUserId = null;
                                await FileUpload.SaveHistory(_dmsDB, history);
                            }
                        }
                        else
                        {
                            history.UserId = firstStepToEnter?.PersonId ?? 0;
                            await FileUpload.SaveHistory(_dmsDB, history);
                        }
                    }

                    // The current step's folder Id is passed into the callee's newFileFolderId
                    // parameter, so the next steps are created in the folder whose step just
                    // completed.
                    await CreateNextStepsInstancesAsync(
                        currentStep.FileFolderId,
                        previousFileFolderId,
                        userId,
                        stepsToEnter,
                        comments);

                    // A ManualDialog first step is flagged even without a person: the 0 fallback
                    // keeps the value non-null, so IsManualDialogWorkflow is set.
                    if (firstStepToEnter?.StepType == StepTypeStatus.ManualDialog)
                        manualDialogAssignedUserId = firstStepToEnter.PersonId ?? 0;
                }
            }

            // The completion alerts run once the next steps exist, so a "next_step" alert finds
            // their people; the step's on_complete tasks and triggers run for every flow.
            try { await _workflowEmailAlertService.SendAlertsOnStepCompletedAsync(currentStep, userId); } catch (Exception ex) { Console.WriteLine($"[WF_EMAIL_ALERT] {ex}"); }
            // These follow-ups run even when the group is still waiting for other branches. Alert
            // and task failures only go to the console. The trigger call has no such guard here,
            // so an exception from it ends the completion.
            try { await _workflowStepTaskService.CreateTasksForStepAsync(currentStep, userId, "on_complete"); } catch (Exception ex) { Console.WriteLine($"[WF_STEP_TASK] {ex}"); }
            await TryRunApiTriggerAsync(currentStep, "on_complete", userId, null);

            // The approval check uses newFileFolderId and a fresh time. Approvals without a
            // decision whose expiration has passed no longer count as pending.
            var hasPending = await _dmsDB.DmsFileApprovals
                .AnyAsync(a =>
                    a.FileFolderId == newFileFolderId &&
                    a.Decision == null &&
                    a.ExpirationDate > OraRomaniei());

            // When nothing is pending, the folder with Id newFileFolderId, if it exists, gets the
            // status "Aprobat" and the stage "Finalizat". This also happens after approvals were
            // just marked approved for a step whose group is still incomplete.
            if (!hasPending)
            {
                var file = await _dmsDB.DmsFilesFolders
                    .FirstOrDefaultAsync(f => f.Id == newFileFolderId);

                if (file != null)
                {
                    file.Status = "Aprobat";
                    file.Stage = "Finalizat";
                    await _dmsDB.Instance.SaveChangesAsync();
                }
            }

            // AdvanceToNextStepResult is filled only when the group was complete, since only then
            // is advanceActionUserId set. RedirectFileStepId carries the auto-completed Initiator
            // step, if any.
            return new CompleteStepResult
            {
                Success = true,
                Status = ExecuteStatus.Ok,
                Message = "Step completat cu succes.",
                IsWorkflowFinished = workflowFinished,
                AdvanceToNextStepResult = advanceActionUserId != null
                    ? new AdvanceToNextStepResult
                    {
                        AdvanceToNextStepActionUserId = advanceActionUserId,
                        IsManualDecisionForwardedWorkflow = manualDecisionAssignedUserId != null,
                        ManualDecisionForwardedAssignedUserId = manualDecisionAssignedUserId,
                        IsManualDialogWorkflow = manualDialogAssignedUserId != null,
                        ManualDialogAssignedUserId = manualDialogAssignedUserId,
                    }
                    : null,
                RedirectFileStepId = autoCompletedFirstStep?.Id,
            };
        }

        /// <summary>
        /// For each template step to enter, this creates a step group, its assignees, one
        /// in-progress file step per assigned user and, for folders with a unit, one approval per
        /// user. The folder's current-task fields are then updated, the group is either sent to
        /// external signing or notified, and the entered steps' on-enter follow-ups run. Groups and
        /// file steps are saved one by one, because their generated Ids are needed by the assignee
        /// and approval rows that follow.
        /// </summary>
        private async Task CreateNextStepsInstancesAsync(
            int newFileFolderId,
            int previousFileFolderId,
            int actionUserId,
            List<DmsFlowTamplateStep> stepsToEnter,
            string comments)
        {
            var now = OraRomaniei();

            // FirstAsync throws when the folder is missing. Callers pass a folder that already
            // holds the completed step.
            var fileFolder = await _dmsDB.DmsFilesFolders
                .FirstAsync(f => f.Id == newFileFolderId);

            DmsFilesFolder? newFileFolder = null;

            // For a folder without a unit, the first folder whose PreviousFileFolderId matches is
            // used as the new folder. FirstAsync throws when there is none.
            if (fileFolder.UnitId == null)
            {
                newFileFolder = await _dmsDB.DmsFilesFolders
                    .FirstAsync(ff => ff.PreviousFileFolderId == previousFileFolderId);
            }

            var stepIdsToEnter = stepsToEnter.Select(s => s.Id).ToList();
            // Routes that enter the steps being entered are loaded in one query. They decide each
            // step's merge strategy.
            var routes = await _dmsDB.DmsFlowStepRoutes
                .Where(r => stepIdsToEnter.Contains(r.FlowTemplateStepId))
                .ToListAsync();
            var enteredSteps = new List<DmsFilesStep>();

            foreach (var step in stepsToEnter)
            {

                var group = new DmsStepGroup
                {
                    FileFolderId = newFileFolderId,
                    FlowTamplateStepId = step.Id,
                    Name = step.Name,
                    EntryDate = now,
                    Status = "In Progress"
                };

                // Saved right away so that group.Id is set before assignees, file steps and
                // approvals refer to it.
                _dmsDB.DmsStepGroups.Add(group);
                await _dmsDB.Instance.SaveChangesAsync();

                if (fileFolder.UnitId == null)
                {
                    // For a folder without a unit, the new group is also added to the child
                    // folder's StepGroups when that collection is loaded.
                    newFileFolder?.StepGroups?.Add(group);
                }

                // All wins as soon as any route into the step says All. Otherwise, and also when
                // no route enters the step, Any applies. Routes with Any and All give All.
                var mergeStrategies = routes
                    .Where(r => r.FlowTemplateStepId == step.Id)
                    .Select(r => r.MergeStrategy)
                    .Distinct()
                    .ToList();

                var mergeStrategy = mergeStrategies.Contains(DmsFlowMergeKind.All) ? DmsFlowMergeKind.All : DmsFlowMergeKind.Any;

                var assignedUsers = new List<int>();
                // People chosen in the editor's assignee list (DmsFlowTamplateStepAssignees) hold
                // the step; the rules below apply only to a step without such a list.
                var hasAssigneeList = await _dmsDB.DmsFlowTamplateStepAssignees.AnyAsync(a => a.FlowTamplateStepId == step.Id);

                // Under Any, at most one user is assigned. The order tried is the step's person,
                // the first active department user, the public signer for external signing steps, the first admin
                // of type 1 of the folder's unit for System steps, and otherwise the admin of the folder's unit.
                if (!hasAssigneeList && mergeStrategy == DmsFlowMergeKind.Any)
                {
                    if (step.PersonId != null)
                    {
                        assignedUsers.Add(step.PersonId.Value);
                    }
                    else if (step.DepartmentId != null)
                    {
                        // The department fallback takes the first active user the query returns.
                        // No ordering is given.
                        var deptUsers = await _dmsDB.DmsUsers
                            .Where(u => u.DmsDepartmentIds.Contains(step.DepartmentId.Value) && u.Activated == true)
                            .Select(u => u.Id)
                            .ToListAsync();

                        if (deptUsers.Any()) assignedUsers.Add(deptUsers.First());
                    }
                    else if (step.StepType == ExternalSigningType)
                    {
                        assignedUsers.Add(_publicActorUserId);
                    }
                    else if (step.StepType == StepTypeStatus.System)
                    {
                        var admins = await _dmsDB.DmsUsers
                            .Where(u => u.AdminType == 1 && u.UnitId == fileFolder.UnitId)
                            .Select(u => u.Id)
                            .ToListAsync();

                        if (admins.Any()) assignedUsers.Add(admins.First());
                    }
                    else
                    {
                        if (fileFolder.UnitId != null)
                        {
                            var unitAdmin = await _dmsDB.DmsUsers
                                .FirstOrDefaultAsync(u => u.UnitId == fileFolder.UnitId && u.AdminType == 1);

                            if (unitAdmin != null) assignedUsers.Add(unitAdmin.Id);
                        }
                    }
                }
                else if (!hasAssigneeList)
                {
                    // Under All, every active user of the department is assigned, or the single
                    // person when one is set. No admin or public-signer fallback applies here.
                    if (step.PersonId != null)
                    {
                        assignedUsers.Add(step.PersonId.Value);
                    }
                    else if (step.DepartmentId != null)
                    {
                        var deptUsers = await _dmsDB.DmsUsers
                            .Where(u => u.DmsDepartmentIds.Contains(step.DepartmentId.Value) && u.Activated == true)
                            .Select(u => u.Id)
                            .ToListAsync();

                        assignedUsers.AddRange(deptUsers);
                    }
                }

                // The assignee list, or when the rules find nobody the step's person or the acting
                // user, as EnterNextStepsAsync does: no group is left without people.
                if (assignedUsers.Count == 0)
                    assignedUsers = await ResolveAssigneeUserIdsAsync(step, actionUserId, previousFileFolderId);

                // Distinct keeps a user who appears twice from becoming two assignees of the same
                // group.
                foreach (var uid in assignedUsers.Distinct())
                {
                    _dmsDB.DmsStepGroupAssignees.Add(new DmsStepGroupAssignee
                    {
                        StepGroupId = group.Id,
                        UserId = uid,
                        CreatedAt = now
                    });
                }

                await _dmsDB.Instance.SaveChangesAsync();

                // Maps each assigned user to their new file step, so each approval below can point
                // to that user's own step.
                var stepByUser = new Dictionary<int, DmsFilesStep>();
                foreach (var uid in assignedUsers.Distinct())
                {
                    // Each step is saved on its own, so its Id exists when the approval row for
                    // the same user is built.
                    var fileStep = stepByUser[uid] = new DmsFilesStep
                    {
                        FileFolderId = newFileFolderId,
                        FlowTamplateStepId = step.Id,
                        StepGroupId = group.Id,
                        UserId = uid,
                        EntryDate = now,
                        Status = "In Progress",
                        Comments = comments
                    };

                    _dmsDB.DmsFilesSteps.Add(fileStep);
                    await _dmsDB.Instance.SaveChangesAsync();
                }
                // One file step per entered template step carries its follow-ups.
                enteredSteps.Add(stepByUser.Values.First());

                // Approvals exist only for folders with a unit. Each assigned user gets one with
                // no decision, expiring 15 days after entry: entering at now gives now plus 15
                // days.
                if (fileFolder.UnitId != null)
                {
                    // System and Initiator steps, and the manual, signature, approve, view and
                    // external signing types below, are fully rejectable. Every other type is not.
                    var isFullyRejectable = step.StepType switch
                    {
                        StepTypeStatus.System or StepTypeStatus.Initiator => true,
                        _ => false
                    };

                    if (step.StepType is StepTypeStatus.ManualDecision
                        or StepTypeStatus.ManualDialog
                        or StepTypeStatus.ManualCheckbox
                        or StepTypeStatus.ManualDate
                        or StepTypeStatus.Signature
                        or "Approve without modify"
                        or "Approve with inputs"
                        or "View"
                        or LandeLor.Services.WorkFlowService.ExternalSigningType)
                        isFullyRejectable = true;

                    foreach (var sgUser in assignedUsers.Distinct())
                    {
                        _dmsDB.DmsFileApprovals.Add(new DmsFileApproval
                        {
                            FileFolderId = newFileFolderId,
                            UserId = sgUser,
                            FileStepId = stepByUser[sgUser].Id,
                            ExpirationDate = now.AddDays(15),
                            IsFullyRejectable = isFullyRejectable,
                            Decision = null
                        });
                    }

                    await _dmsDB.Instance.SaveChangesAsync();
                }
            }

            // For a folder without a unit, the loop writes the current initiator task from each of
            // the child folder's steps in turn, so the last step listed wins. The folder is then
            // saved and notified without approval data.
            if (fileFolder.UnitId == null)
            {
                foreach (var newFileFolderStep in newFileFolder.DmsFilesSteps)
                {
                    fileFolder.CurrentInitiatorTask = newFileFolderStep.FlowTamplateStep.AddNewFileLabelButtonName;
                    fileFolder.CurrentInitiatorTaskType = newFileFolderStep.FlowTamplateStep.StepType;
                    fileFolder.CurrentInitiatorTaskAssignedTaskAt = now;
                }

                await FileUpload.SaveFileFolder(_dmsDB, fileFolder);
                await SendNotifications(fileFolder, actionUserId, false, comments)
                    .ConfigureAwait(false);
            }
            else
            {
                // For folders with a unit, every group the tracked folder exposes is checked. A
                // group with any Rejected approval on its steps is skipped entirely.
                foreach (var group in fileFolder.StepGroups)
                {
                    var groupSteps = group.DmsFilesSteps;
                    var groupReject = await _dmsDB.DmsFileApprovals
                        .Where(a => a.FileFolderId == fileFolder.Id && groupSteps.Select(fs => fs.Id).Contains(a.FileStepId!.Value))
                        .AnyAsync(a => a.Decision == "Rejected");

                    if (groupReject)
                        continue;

                    foreach (var positiveApproverId in groupSteps.Select(fs => fs.UserId).Distinct().Where(x => x.HasValue))
                    {
                        // The user Id is appended to a pipe-separated string unless the string
                        // already lists it. A null value plus user 5 gives "|5", and then user
                        // 8 gives "|5|8".
                        fileFolder.CurrentPelvavioTeSystemUserAdmins = positiveApproverId.HasValue
                            ? fileFolder.CurrentPelvavioTeSystemUserAdmins?.Split('|').Contains(positiveApproverId.Value.ToString()) == true
                                ? fileFolder.CurrentPelvavioTeSystemUserAdmins
                                : $"{fileFolder.CurrentPelvavioTeSystemUserAdmins}|{positiveApproverId.Value}"
                            : fileFolder.CurrentPelvavioTeSystemUserAdmins;
                    }

                    // A group made only of external signing steps is registered per step through
                    // CreateUniqueFileStepAsUser and then handled by ExecuteStatusUpdateAsync
                    // instead of a notification.
                    var allExternalSigning = groupSteps.All(fs => fs.FlowTamplateStep?.StepType == LandeLor.Services.WorkFlowService.ExternalSigningType);

                    // The current-task fields are overwritten per step, so the folder ends up
                    // showing the group's last step.
                    foreach (var fileStep in groupSteps)
                    {
                        fileFolder.CurrentInitiatorTask = fileStep.FlowTamplateStep?.AddNewFileLabelButtonName;
                        fileFolder.CurrentInitiatorTaskType = fileStep.FlowTamplateStep?.StepType;
                        fileFolder.CurrentInitiatorTaskAssignedTaskAt = now;
                        if (allExternalSigning)
                            await CreateUniqueFileStepAsUser(fileStep, fileFolder.UnitId);
                    }

                    await FileUpload.SaveFileFolder(_dmsDB, fileFolder);

                    if (allExternalSigning)
                    {
                        await ExecuteStatusUpdateAsync(fileFolder, group, groupSteps[0].FlowTamplateStep);
                    }
                    else
                    {
                        // Any other group triggers a notification with its first step's template.
                        // The true flag marks the folder-with-unit case, as against the false used
                        // above for folders without one.
                        await SendNotifications(fileFolder, actionUserId, true, comments, groupSteps[0].FlowTamplateStep)
                            .ConfigureAwait(false);
                    }
                }
            }

            // The entered steps' on-enter mail, tasks and triggers, as EnterNextStepsAsync runs them.
            await RunOnEnterFollowUpsAsync(enteredSteps, actionUserId);
        }

        /// <summary>
        /// Finds or creates the hidden initiator-fix template step of a flow template. It has no
        /// FlowTamplateId, and its SystemForTemplateId points to the template. The name depends on
        /// restart, so a restart correction and a normal fix are two distinct rows. When several
        /// match, the newest Id is used. A new row is saved at once so that its Id can be returned.
        /// </summary>
        private async Task<int> EnsureInitiatorFixTemplateStepAsync(int flowTemplateId, bool restart = false)
        {
            var existing = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == null && s.SystemForTemplateId == flowTemplateId
                    && s.StepType == InitiatorFixStepType && s.Name == (restart ? RestartCorrectionStepName : InitiatorFixStepName))
                .OrderByDescending(s => s.Id)
                .FirstOrDefaultAsync();

            if (existing != null) return existing.Id;

            var step = new DmsFlowTamplateStep
            {
                FlowTamplateId = null,
                SystemForTemplateId = flowTemplateId,
                Name = restart ? RestartCorrectionStepName : InitiatorFixStepName,
                StepType = InitiatorFixStepType,
                OrderIndex = 0,
                PersonId = null,
                Tags = null,
                AdvancePolicy = "ANY",
                ReturnPolicy = "ANY",
                WasPersonManuallySelected = false,
                IsParallel = false
            };
            _dmsDB.DmsFlowTamplateSteps.Add(step);
            await _dmsDB.Instance.SaveChangesAsync();
            return step.Id;
        }

        /// <summary>
        /// Opens a correction step for the initiator in the given folder. It creates an in-progress
        /// group on the fix template step, with the initiator as its only assignee, and a file step
        /// with no user, so the step is held through the group. The group is saved first for its
        /// Id. The initiator is then notified with the file name and the reason.
        /// </summary>
        private async Task CreateInitiatorFixStepInstanceAsync(int fileFolderId, int flowTemplateId, int initiatorUserId, string reason, bool restart = false)
        {
            var now = OraRomaniei();

            var initiatorFixTemplateStepId = await EnsureInitiatorFixTemplateStepAsync(flowTemplateId, restart);

            var group = new DmsStepGroup
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = initiatorFixTemplateStepId,
                EntryDate = now,
                Status = "In Progress"
            };

            _dmsDB.DmsStepGroups.Add(group);
            await _dmsDB.Instance.SaveChangesAsync();

            _dmsDB.DmsStepGroupAssignees.Add(new DmsStepGroupAssignee
            {
                StepGroupId = group.Id,
                UserId = initiatorUserId,
                CreatedAt = now
            });

            _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = initiatorFixTemplateStepId,
                StepGroupId = group.Id,
                UserId = null,
                EntryDate = now,
                Status = "In Progress",
                Comments = reason
            });

            await _dmsDB.Instance.SaveChangesAsync();

            var (_, fileName) = await GetUnitAndNameForFolderAsync(fileFolderId);
            await NotifyAsync(initiatorUserId, fileFolderId, "Document returnat la inițiator",
                $"Documentul '{fileName}' a fost returnat pentru corecții. Motiv: {reason}");
        }

        /// <summary>
        /// Same find-or-create as for a flow template, but with SystemForTemplateId null as well.
        /// One fix template step per name is therefore shared by every manual flow.
        /// </summary>
        private async Task<int> EnsureInitiatorFixStepForManualAsync(bool restart = false)
        {
            var existing = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == null && s.SystemForTemplateId == null
                    && s.StepType == InitiatorFixStepType && s.Name == (restart ? RestartCorrectionStepName : InitiatorFixStepName))
                .OrderByDescending(s => s.Id)
                .FirstOrDefaultAsync();

            if (existing != null) return existing.Id;

            var step = new DmsFlowTamplateStep
            {
                FlowTamplateId = null,
                SystemForTemplateId = null,
                Name = restart ? RestartCorrectionStepName : InitiatorFixStepName,
                StepType = InitiatorFixStepType,
                OrderIndex = 0,
                PersonId = null,
                DepartmentId = null,
                Tags = null,
                AdvancePolicy = "ANY",
                ReturnPolicy = "ANY",
                WasPersonManuallySelected = false,
                IsParallel = false
            };
            _dmsDB.DmsFlowTamplateSteps.Add(step);
            await _dmsDB.Instance.SaveChangesAsync();
            return step.Id;
        }

        /// <summary>
        /// Opens an initiator correction for a manual item identified by manualKey. The call does
        /// nothing when an in-progress fix step with the same key already exists in the folder, so
        /// repeating it does not stack corrections. Otherwise it creates a group, an assignee and a
        /// key-tagged file step, then notifies the initiator.
        /// </summary>
        private async Task CreateInitiatorFixStepInstanceForManualAsync(int fileFolderId, Guid manualKey, int initiatorUserId, string reason, bool restart = false)
        {
            var now = OraRomaniei();

            var initiatorFixTemplateStepId = await EnsureInitiatorFixStepForManualAsync(restart);

            var alreadyOpen = await _dmsDB.DmsFilesSteps
                .AnyAsync(fs => fs.FileFolderId == fileFolderId
                    && fs.ManualStepKey == manualKey
                    && fs.Status == "In Progress"
                    && fs.FlowTamplateStep!.StepType == InitiatorFixStepType);
            if (alreadyOpen) return;

            var group = new DmsStepGroup
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = initiatorFixTemplateStepId,
                EntryDate = now,
                Status = "In Progress"
            };

            _dmsDB.DmsStepGroups.Add(group);
            await _dmsDB.Instance.SaveChangesAsync();

            _dmsDB.DmsStepGroupAssignees.Add(new DmsStepGroupAssignee
            {
                StepGroupId = group.Id,
                UserId = initiatorUserId,
                CreatedAt = now
            });

            _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = initiatorFixTemplateStepId,
                StepGroupId = group.Id,
                UserId = null,
                EntryDate = now,
                Status = "In Progress",
                Comments = reason,
                ManualStepKey = manualKey
            });

            await _dmsDB.Instance.SaveChangesAsync();

            var (_, fileName) = await GetUnitAndNameForFolderAsync(fileFolderId);
            await NotifyAsync(initiatorUserId, fileFolderId, "Document returnat la inițiator",
                $"Documentul '{fileName}' a fost returnat pentru corecții. Motiv: {reason}");
        }

        /// <summary>
        /// Returns the Ids of all folders that share the given folder's HeadFileFolderId. When the
        /// folder has no head, or does not exist, the list holds only the given Id.
        /// </summary>
        private async Task<List<int>> GetChainFolderIdsAsync(int fileFolderId)
        {
            var headId = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == fileFolderId)
                .Select(f => (int?)f.HeadFileFolderId)
                .FirstOrDefaultAsync();
            if (headId is null)
                return new List<int> { fileFolderId };

            return await _dmsDB.DmsFilesFolders
                .Where(f => f.HeadFileFolderId == headId)
                .Select(f => f.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Runs the return inside a transaction of its own only when none is open. A false result
        /// rolls back the steps already cancelled. Under a caller's transaction, commit or rollback
        /// is left to the caller.
        /// </summary>
        public async Task<bool> ReturnToPreviousStep(int fileFolderId, int userId, string reason, int? targetFlowTemplateStepId = null)
        {
            // A return that is refused part way (no step to go back to, a signing error) leaves the
            // flow as it was: the cancelled current steps are rolled back.
            await using var transaction = _dmsDB.Instance.Database.CurrentTransaction == null ? await _dmsDB.Instance.Database.BeginTransactionAsync() : null;
            var result = await ReturnToPreviousStepCore(fileFolderId, userId, reason, targetFlowTemplateStepId);
            if (transaction != null)
            {
                if (result) await transaction.CommitAsync();
                else await transaction.RollbackAsync();
            }

            // External signing steps that are in progress after the return are queued for signing
            // only now, after the commit, so nothing is queued for a return that was rolled back.
            if (result)
            {
                var externalSteps = await _dmsDB.DmsFilesSteps
                    .Where(s => s.FileFolderId == fileFolderId
                             && s.Status == "In Progress"
                             && s.FlowTamplateStep!.StepType == ExternalSigningType)
                    .ToListAsync();
                foreach (var entered in externalSteps)
                    await QueueExternalSigningAsync(entered);
            }

            return result;
        }

        /// <summary>
        /// Picks the folder to return in, cancels its in-progress steps and finds the completed
        /// steps that led into them, through routes or through ResolveNextCompletionStepsAsync.
        /// Those predecessors are reopened with correction histories, and access rights may run a
        /// status change. A final sweep then auto-completes reopened steps that lead nowhere. Any
        /// of the guards returning false leaves the rest undone.
        /// </summary>
        private async Task<bool> ReturnToPreviousStepCore(int fileFolderId, int userId, string reason, int? targetFlowTemplateStepId)
        {
            var now = OraRomaniei();
            var chainIds = await GetChainFolderIdsAsync(fileFolderId);

            // Only chain folders with a unit take part in the return. A chain without any such
            // folder cannot be returned.
            var workingChain = await _dmsDB.DmsFilesFolders
                .Where(f => chainIds.Contains(f.Id) && f.UnitId != null)
                .ToListAsync();
            if (workingChain.Count == 0)
                return false;

            // ── Explicit target: the folder flow we came from ─────────────────
            DmsFilesFolder? currentFolder;
            if (targetFlowTemplateStepId.HasValue)
            {
                // Among the working folders, the own file is the one whose FlowTemplateId equals
                // the fileFolderId argument.
                var ownFile = workingChain.FirstOrDefault(f => f.FlowTemplateId == fileFolderId
                    && f.UnitId != null
                    && chainIds.Contains(f.Id));
                // The target step must be in progress at the given template step, inside the
                // chain, and in a folder without a unit. The newest entry is taken.
                var targetFileStep = await _dmsDB.DmsFilesSteps
                    .Include(s => s.FlowTamplateStep)
                    .Include(s => s.FileFolder)
                    .Where(s => s.FlowTamplateStepId == targetFlowTemplateStepId.Value
                             && s.Status == StepStatusType.InProgress
                             && chainIds.Contains(s.FileFolderId)
                             && s.FileFolder.UnitId == null)
                    .OrderByDescending(s => s.EntryDate)
                    .FirstOrDefaultAsync();

                // A target found outside the own file narrows the whole return to the target's
                // folder: the working chain and the chain Ids shrink to that one folder.
                if (targetFileStep != null && (ownFile == null || targetFileStep.FileFolderId != ownFile.Id))
                {
                    currentFolder = targetFileStep.FileFolder;
                    workingChain = new List<DmsFilesFolder> { currentFolder };
                    chainIds = new List<int> { currentFolder.Id };
                }
                else
                {
                    // Otherwise the folder whose FlowTemplateId equals fileFolderId comes first,
                    // then the highest Id. With folders 40 and 41 and no match, 41 is used.
                    currentFolder = workingChain
                        .OrderByDescending(f => f.FlowTemplateId == fileFolderId)
                        .ThenByDescending(f => f.Id)
                        .First();
                }
            }
            else
            {
                currentFolder = workingChain
                    .OrderByDescending(f => f.FlowTemplateId == fileFolderId)
                    .ThenByDescending(f => f.Id)
                    .First();
            }

            // A folder without a flow template has no template steps to go back along.
            if (currentFolder?.FlowTemplateId == null)
                return false;

            // ── Deactivate current steps (check for signing errors first) ──────
            var currentFileSteps = await _dmsDB.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                .Where(s => s.FileFolderId == currentFolder.Id && s.Status == StepStatusType.InProgress)
                .ToListAsync();

            // Each in-progress step is cancelled. A Signature step whose comment starts with
            // SIGNING_ERROR| stops the return with false, and the steps cancelled before it are
            // undone by the rollback in ReturnToPreviousStep.
            foreach (var step in currentFileSteps)
            {
                if (step.FlowTamplateStep?.StepType == StepTypeStatus.Signature
                    && step.Comments?.StartsWith("SIGNING_ERROR|") == true)
                    return false;
                step.Status = StepStatusType.Cancelled;
                step.CompletionDate = now;
                await FileUpload.SaveFileStep(_dmsDB, step);
            }

            // ── Find steps that led to current ─────────────────────────────────
            var currentTemplateStepIds = currentFileSteps
                .Where(s => s.FlowTamplateStepId != null)
                .Select(s => s.FlowTamplateStepId!.Value)
                .ToList();

            // Without template steps on the cancelled steps there is no predecessor to look for.
            if (currentTemplateStepIds.Count == 0)
                return false;

            // Routes that enter the current template steps give their FromStepId as the
            // predecessors to reopen. Without routes (a template saved through the editor), the
            // predecessors are the completed steps whose next steps along the template's branches
            // and main path (ResolveNextCompletionStepsAsync) hold a current step.
            var incomingRoutes = await _dmsDB.DmsFlowStepRoutes
                .Where(r => currentTemplateStepIds.Contains(r.FlowTemplateStepId))
                .ToListAsync();

            // Every FromStepId of a route entering a current step is a predecessor. The fallback
            // below adds to this list only when no such route exists.
            var fromStepIds = incomingRoutes.Select(r => r.FromStepId).Distinct().ToList();
            if (incomingRoutes.Count == 0)
            {
                // The distinct template steps of the folder's completed steps. A template step
                // becomes a predecessor when one of its next steps is among the current ones.
                var completedTemplateSteps = await _dmsDB.DmsFilesSteps
                    .Where(s => s.FileFolderId == currentFolder.Id && s.Status == StepStatusType.Completed && s.FlowTamplateStep != null)
                    .Select(s => s.FlowTamplateStep!)
                    .Distinct()
                    .ToListAsync();

                foreach (var done in completedTemplateSteps)
                {
                    var nextSteps = await ResolveNextCompletionStepsAsync(done, currentFolder.Id, currentFolder.Id);
                    if (nextSteps.Any(n => currentTemplateStepIds.Contains(n.Id)))
                        fromStepIds.Add(done.Id);
                }
            }

            if (fromStepIds.Count == 0)
                return false;

            // The completed file steps of the predecessors, with group assignees, sorted newest
            // entry first so that later choices take the latest entry.
            var fromFilesSteps = await _dmsDB.DmsFilesSteps
                .Where(s => s.FileFolderId == currentFolder.Id
                         && s.FlowTamplateStepId != null
                         && fromStepIds.Contains(s.FlowTamplateStepId.Value)
                         && s.Status == StepStatusType.Completed)
                .Include(s => s.FlowTamplateStep)
                .Include(s => s.StepGroup)
                    .ThenInclude(g => g.Assignees)
                .ToListAsync();

            fromFilesSteps = fromFilesSteps
                .OrderByDescending(s => s.EntryDate ?? DateTime.MinValue)
                .ToList();

            if (fromFilesSteps.Count == 0)
                return false;

            // ── Groupwise return: if the step entered into us was a merge sibling, return all siblings ──
            if (currentFolder.StepGroupId.HasValue)
            {
                // The group branch runs only when some group route targets the folder's step
                // group.
                var targetStepGroup = await _dmsDB.DmsGroupStepRoutes
                    .AnyAsync(r => r.TargetStepGroupId == currentFolder.StepGroupId.Value);

                if (targetStepGroup)
                {
                    bool allGroupMembersCompleted = true;
                    // The user's steps in that group are all closed as Completed with the return
                    // comment. The first and the rest get the same treatment.
                    var targetGroupMembers = await _dmsDB.DmsFilesSteps
                        .Include(s => s.StepGroup!)
                            .ThenInclude(g => g.Assignees)
                        .Where(s => s.FileFolderId == currentFolder.Id
                                 && s.StepGroupId == currentFolder.StepGroupId
                                 && (s.UserId == userId || s.StepGroup!.Assignees.Any(a => a.UserId == userId)))
                        .ToListAsync();

                    var fsInGroup = targetGroupMembers.FirstOrDefault();
                    if (fsInGroup != null)
                    {
                        fsInGroup.Status = StepStatusType.Completed;
                        fsInGroup.CompletionDate = now;
                        fsInGroup.Comments = $"Retur -> Fix: {reason}";
                        await FileUpload.SaveFileStep(_dmsDB, fsInGroup);
                    }

                    foreach (var member in targetGroupMembers.Skip(1))
                    {
                        member.Status = StepStatusType.Completed;
                        member.CompletionDate = now;
                        member.Comments = $"Retur -> Fix: {reason}";
                        await FileUpload.SaveFileStep(_dmsDB, member);
                    }

                    // The newest history of the folder is reset: forwarding cleared, user 0 and no
                    // entry date.
                    var history = currentFolder.PELVAVIOTeSystemHistories.MaxBy(x => x.EntryDate);
                    if (history != null)
                    {
                        history.IsForwarded = false;
                        history.ForwardedFromUserId = null;
                        history.ForwardedReceiverUserId = null;
                        history.UserId = 0;
                        history.EntryDate = null;
                        await FileUpload.SaveHistory(_dmsDB, history);
                    }

                    targetFlowTemplateStepId = targetStepGroup ? _dmsDB.DmsGroupStepRoutes.FirstOrDefault(r => r.TargetStepGroupId == currentFolder.StepGroupId)?.FromStepId : null;
                }
            }

            // ── Guard: SIGNING_ERROR on re-entry ──────────────────────────────
            // When the user was prompted to retry signing (SIGNING_ERROR) but did not,
            // a spurious second history was created by the no-route auto-advance.
            // Detect that phantom history and complete it silently so it is never shown.
            var signingErrors = fromFilesSteps
                .Where(s => s.Comments?.StartsWith("SIGNING_ERROR|") == true)
                .OrderByDescending(s => s.CompletionDate ?? s.EntryDate ?? DateTime.MinValue)
                .ToList();

            DmsPELVAVIOTeSystemHistory? hiddenHistory = null;
            DmsFilesStep? latestNonError = null;
            if (signingErrors.Count > 0)
            {
                // The newest predecessor without a signing error is found, and its newest history
                // is marked Completed. That history's Position is then reused for every correction
                // history added below.
                latestNonError = fromFilesSteps
                    .Where(s => !(s.Comments?.StartsWith("SIGNING_ERROR|") ?? false))
                    .OrderByDescending(s => s.CompletionDate ?? s.EntryDate ?? DateTime.MinValue)
                    .FirstOrDefault();

                hiddenHistory = currentFolder.PELVAVIOTeSystemHistories
                    .Where(h => h.FileStepId == latestNonError?.Id)
                    .OrderByDescending(h => h.EntryDate ?? DateTime.MinValue)
                    .FirstOrDefault();

                if (hiddenHistory != null)
                {
                    hiddenHistory.Decision = StepStatusType.Completed;
                    await FileUpload.SaveHistory(_dmsDB, hiddenHistory);
                }
            }

            // ── Deactivate ────────────────────────────────────────────────────
            var workingChainIds = workingChain.Select(f => f.Id).ToList();
            // A second pass cancels whatever in-progress steps of the folder the query now
            // returns.
            var allFolderSteps = await _dmsDB.DmsFilesSteps
                .Where(s => s.FileFolderId == currentFolder.Id && s.Status == StepStatusType.InProgress)
                .ToListAsync();
            foreach (var step in allFolderSteps)
            {
                step.Status = StepStatusType.Cancelled;
                step.CompletionDate = now;
                await FileUpload.SaveFileStep(_dmsDB, step);
            }

            // Histories of the working chain that have no entry date are stamped with the
            // returning user and now, and lose their forward receiver. They are saved with the
            // other changes further down.
            var historyToUpdate = await _dmsDB.DmsPelvavioTeSystemHistories
                .Where(h => workingChainIds.Contains(h.FileFolderId) && h.EntryDate == null)
                .ToListAsync();
            foreach (var h in historyToUpdate)
            {
                h.UserId = userId;
                h.EntryDate = now;
                h.ForwardedReceiverUserId = null;
            }

            // ── Batch-load and index config ─────────────────────────────────
            var fromTemplateStepIds = fromFilesSteps
                .Where(s => s.FlowTamplateStepId != null)
                .Select(s => s.FlowTamplateStepId!.Value)
                .ToList();

            // Access rights of all predecessor template steps are read in one query and indexed by
            // template step, so the loop below does not query per step.
            var accessRights = fromTemplateStepIds.Count > 0
                ? await _dmsDB.DmsStepAccessRights
                    .Where(r => fromTemplateStepIds.Contains(r.FlowTemplateStepId))
                    .ToListAsync()
                : new List<DmsStepAccessRight>();

            var accessRightsByStepId = accessRights
                .GroupBy(r => r.FlowTemplateStepId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var occIdsBulk = fromTemplateStepIds.Count > 0
                ? await _dmsDB.DmsOccasionalApproversByStep
                    .Where(o => fromTemplateStepIds.Contains(o.FlowTemplateStepId)
                             && (o.IsActive == null || o.IsActive == true)
                             && o.OccasionalApproverId != null)
                    .Select(o => o.OccasionalApproverId!.Value)
                    .ToListAsync()
                : new List<int>();

            var occasionalByUser = occIdsBulk.Count > 0
                ? await _dmsDB.DmsOccasionalApprovers
                    .Where(o => occIdsBulk.Contains(o.Id) && o.IsActive == true)
                    .ToDictionaryAsync(o => o.UserId ?? 0)
                : new Dictionary<int, DmsOccasionalApprover>();

            // ── Create history + FilesStep for each from-step ───────────────
            // A template step is reopened once, from its newest entry (newest first above), with
            // that entry's group: its other member rows and earlier entries add nothing.
            foreach (var fsFromStep in fromFilesSteps.DistinctBy(s => s.FlowTamplateStepId))
            {
                var fromTempStep = fsFromStep.FlowTamplateStep;
                // Initiator-fix steps are never reopened by a return.
                if (fromTempStep == null || fromTempStep.StepType == InitiatorFixStepType)
                    continue;

                // An ungrouped predecessor is reopened as one in-progress step for the same user,
                // at the template step's order, with the return comment.
                if (fsFromStep.StepGroupId == null)
                {
                    _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                    {
                        Name = fromTempStep.Name,
                        Status = StepStatusType.InProgress,
                        EntryDate = now,
                        CompletionDate = null,
                        CanFileBeDeleted = true,
                        FileFolderId = currentFolder.Id,
                        UserId = fsFromStep.UserId,
                        FlowTamplateStepId = fromTempStep.Id,
                        OrderInFlow = fromTempStep.OrderIndex,
                        Comments = $"Retur -> Fix: {reason}",
                        Tags = null,
                    });
                }
                else
                {
                    // A grouped predecessor gets a fresh group. For each original assignee, a
                    // retour record and a new group assignee are added. The record carries the
                    // ReturnForwardedUserId of the newest earlier retour for the same folder
                    // argument and template step.
                    var origGroup = fsFromStep.StepGroup;
                    var newGroup = new DmsStepGroup { FileFolderId = currentFolder.Id, FlowTamplateStepId = fromTempStep.Id, Name = fromTempStep.Name, EntryDate = now, Status = "In Progress" };

                    _dmsDB.DmsStepGroups.Add(newGroup);
                    await _dmsDB.Instance.SaveChangesAsync();

                    foreach (var assignee in origGroup.Assignees)
                    {
                        _dmsDB.DmsGroupStepRetours.Add(new DmsGroupStepRetour
                        {
                            FileFolderId = fileFolderId,
                            FlowTemplateStepId = fromTempStep.Id,
                            ReturnForwardedUserId = _dmsDB.DmsGroupStepRetours.Where(x => x.FileFolderId == fileFolderId
                                    && x.FlowTemplateStepId == fromTempStep.Id)
                                .OrderByDescending(x => x.EntryDate).FirstOrDefault()?.ReturnForwardedUserId,
                            ReturnForwardedUserComments = $"Retur -> Fix: {reason}",
                            FileStepId = fsFromStep.Id,
                            UserId = assignee.UserId,
                            EntryDate = null
                        });

                        _dmsDB.DmsStepGroupAssignees.Add(new DmsStepGroupAssignee
                        {
                            StepGroupId = newGroup.Id,
                            UserId = assignee.UserId,
                            CreatedAt = now,
                        });
                    }

                    await _dmsDB.Instance.SaveChangesAsync();

                    // The reopened grouped step is held by the first original assignee. A group
                    // with no assignees gets no file step.
                    if (origGroup.Assignees.Count > 0)
                    {
                        _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                        {
                            Name = fromTempStep.Name,
                            Status = StepStatusType.InProgress,
                            EntryDate = now,
                            CompletionDate = null,
                            CanFileBeDeleted = true,
                            FileFolderId = currentFolder.Id,
                            UserId = origGroup.Assignees.First().UserId,
                            FlowTamplateStepId = fromTempStep.Id,
                            StepGroupId = newGroup.Id,
                            OrderInFlow = fromTempStep.OrderIndex,
                            Comments = $"Retur -> Fix: {reason}",
                            Tags = null,
                        });
                    }
                }

                await _dmsDB.Instance.SaveChangesAsync();

                // ── ExecuteStatus for correction step ──────────────────────
                var fromStepAccessRights = accessRightsByStepId.GetValueOrDefault(fromTempStep.Id, new List<DmsStepAccessRight>());
                // The step's own status runs only with a filing option, a positive StatusId, and
                // either no access rights at all or an ExecuteStatus right. A step whose only
                // right is View runs nothing.
                var executeStatusRight = fromStepAccessRights.FirstOrDefault(r => r.Rights == "ExecuteStatus");
                bool hasFilingOption = fromTempStep.HasFilingOption == true;
                int? correctionStatusId = hasFilingOption && fsFromStep.FlowTamplateStepId.HasValue
                    ? await _dmsDB.DmsFlowTamplateSteps
                        .Where(s => s.Id == fsFromStep.FlowTamplateStepId.Value)
                        .Select(s => s.StatusId)
                        .FirstOrDefaultAsync()
                    : null;
                bool shouldExecuteStatus = hasFilingOption
                    && correctionStatusId.HasValue
                    && correctionStatusId.Value > 0
                    && (fromStepAccessRights.Count == 0 || executeStatusRight != null);
                if (shouldExecuteStatus)
                {
                    // The year row for the current year supplies the Id passed to the procedure.
                    // Without such a row the Id is 0.
                    int yearId = await _dmsDB.DmsYears
                        .Where(y => y.Year == now.Year)
                        .Select(y => y.Id)
                        .FirstOrDefaultAsync();
                    await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync(
                        $@"EXEC [dbo].[DmsSp_ExecuteStatusAutomatic] {currentFolder.Id}, {yearId}, {correctionStatusId.Value}, {userId}, null, {now}");
                }
            }

            // New steps and histories are numbered after the highest existing positions. Step
            // positions 3, 5 and null give 6. History positions 2 and 4 give 5.
            uint pos = 1;
            var historyPos = 1;

            var existingPositionsHistory = await _dmsDB.DmsPelvavioTeSystemHistories
                .Where(f => f.FileFolderId == currentFolder.Id)
                .Select(s => s.Position)
                .ToListAsync();

            if (existingPositionsHistory.Count != 0)
                historyPos = (int)(existingPositionsHistory.Max() + 1);

            var existingPositions = await _dmsDB.DmsFilesSteps
                .Where(f => f.FileFolderId == currentFolder.Id)
                .Select(s => s.Position)
                .ToListAsync();

            if (existingPositions.Count != 0)
                pos = (uint)((existingPositions.Max() ?? 0) + 1);

            // Unlike the reopening loop, this one walks every predecessor row, so two rows of the
            // same template step give two histories.
            foreach (var fromStep in fromFilesSteps)
            {
                if (fromStep.FlowTamplateStep?.StepType == InitiatorFixStepType)
                    continue;

                uint histPos = (uint)historyPos++;
                // Position rule: reuse the hidden history's position when there is one. With
                // signing errors and no hidden history, step back from pos by the number of
                // non-fix predecessors. Otherwise use pos plus 1. With pos 6 and no errors, the
                // history gets 7, then pos becomes 7 and the next history gets 8.
                _dmsDB.DmsPelvavioTeSystemHistories.Add(new DmsPELVAVIOTeSystemHistory
                {
                    Position = hiddenHistory != null ? hiddenHistory.Position : (signingErrors.Count > 0 ? (pos - (uint)fromFilesSteps.Count(s => s.FlowTamplateStep?.StepType != InitiatorFixStepType)) : pos+1),
                    FileFolderId = currentFolder.Id,
                    FileStepId = fromStep.Id,
                    UserId = 0,
                    EntryDate = null,
                    CompletionDate = null,
                    Event = ActionType.Correction,
                    Decision = StepStatusType.InProgress,
                    Comments = $"Retur -> Fix: {reason}",
                    AttentionDetails = null,
                    IsForwarded = null,
                    ForwardedReceiverUserId = null,
                    ForwardedFromUserId = null,
                    VersionId = currentFolder.FileVersionId,
                });

                // The manual keys come from the cancelled current steps at the predecessor's
                // template step, excluding fix steps. One distinct value, null included, per key.
                var itemKeys = currentFileSteps
                    .Where(x => x.FlowTamplateStepId == fromStep.FlowTamplateStepId
                             && x.FlowTamplateStep?.StepType != InitiatorFixStepType)
                    .Select(x => x.ManualStepKey)
                    .Distinct()
                    .ToList();

                // A manual return applies only to an ungrouped predecessor whose reopened template
                // step carried manual keys. Each key gets its own history and its own in-progress
                // step, on top of the history added just above. Two keys give three histories and
                // two steps. The continue skips the external signer reset below.
                var isManualReturn = fromStep.StepGroupId == null && itemKeys.Any();

                if (isManualReturn)
                {
                    // Each key adds its own history and its own in-progress step tagged with the
                    // key. Both pos and historyPos move on by one per key.
                    foreach (var key in itemKeys)
                    {
                        var keyHistPos = (uint)historyPos;
                        _dmsDB.DmsPelvavioTeSystemHistories.Add(new DmsPELVAVIOTeSystemHistory
                        {
                            Position = hiddenHistory != null ? hiddenHistory.Position : (signingErrors.Count > 0 ? (pos - (uint)fromFilesSteps.Count(s => s.FlowTamplateStep?.StepType != InitiatorFixStepType)) : pos+1),
                            FileFolderId = currentFolder.Id,
                            FileStepId = fromStep.Id,
                            UserId = 0,
                            EntryDate = null,
                            CompletionDate = null,
                            Event = ActionType.Correction,
                            Decision = StepStatusType.InProgress,
                            Comments = $"Retur -> Fix: {reason}",
                            AttentionDetails = null,
                            IsForwarded = null,
                            ForwardedReceiverUserId = null,
                            ForwardedFromUserId = null,
                            VersionId = currentFolder.FileVersionId,
                        });

                        _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                        {
                            Name = fromStep.FlowTamplateStep!.Name,
                            Status = StepStatusType.InProgress,
                            EntryDate = now,
                            CompletionDate = null,
                            CanFileBeDeleted = true,
                            FileFolderId = currentFolder.Id,
                            UserId = fromStep.UserId,
                            FlowTamplateStepId = fromStep.FlowTamplateStep.Id,
                            OrderInFlow = fromStep.FlowTamplateStep.OrderIndex,
                            Comments = $"Retur -> Fix: {reason}",
                            Tags = null,
                            ManualStepKey = key
                        });
                        pos = (uint)(pos + 1);
                        historyPos = (int)keyHistPos + 1;
                    }
                    continue;
                }

                // For an external signing predecessor, the signer record gets a new token and
                // expiry, EmailSent status and cleared signing data. An existing access code is
                // kept. Without a record for this file version there is nothing to refresh: the
                // reopened step is queued for signing once the return is saved.
                if (fromStep.FlowTamplateStep!.StepType == ExternalSigningType && fromStep.UserId != null)
                {
                    // The signer record is matched on folder, template step and the folder's
                    // current file version.
                    var pending = await _dmsDB.DmsExternalSigningUsers
                        .FirstOrDefaultAsync(p => p.FileFolderId == currentFolder.Id
                                           && p.FlowTemplateStepId == fromStep.FlowTamplateStep.Id
                                           && p.FileVersionId == currentFolder.FileVersionId);
                    if (pending == null) { pos = (uint)(pos + 1); continue; }
                    // A new token, and an expiry from GetDefaultExpirationDate with 0, replace the
                    // old ones, so a link sent before the return no longer matches.
                    var token = GenerateSecureToken();
                    var expirationDate = GetDefaultExpirationDate(0);

                    var externalulUser = await _dmsDB.DmsExternalSigningListUsers.FirstOrDefaultAsync(x => x.Id == pending.ExternalSigningUserId);

                    pending.Token = token;
                    // Name, email and phone are replaced only when the list user has a value; the signer
                    // Id stays the key of the list user.
                    pending.UserName = externalulUser?.Name != null ? externalulUser?.Name : pending.UserName;
                    pending.UserEmail = externalulUser?.Email != null ? externalulUser?.Email : pending.UserEmail;
                    pending.UserPhone = externalulUser?.Phone != null ? externalulUser?.Phone : pending.UserPhone;
                    pending.ExpirationDate = expirationDate;
                    pending.Status = StepStatusType.EmailSent;
                    pending.SignedFileVersionId = null;
                    pending.SignedAt = null;

                    if (pending.CloudSignAccessCode == null)
                        pending.CloudSignAccessCode = GenerateCloudSigningCode();

                    await FileUpload.SaveExternalSigningUser(_dmsDB, pending);

                    // The connection string decides the channel. When it contains "dmsclientdb",
                    // the signer goes through HandleExternalSigningRegistrationAsync. Otherwise
                    // the token is emailed for the current file version, or 0 when there is none.
                    if (_dmsDB.Instance.Database.GetConnectionString()?.Contains("dmsclientdb") == true)
                    {
                        await HandleExternalSigningRegistrationAsync(pending.Id);
                    }
                    else
                    {
                        await SendExternalUserTokenEmailAsync(pending.ExternalSigningUserId, currentFolder.FileVersionId ?? 0, token,
                            expirationDate, 0);
                    }
                }

                // The step itself was reopened above, with its group when it had one.
                pos = (uint)(pos + 1);
            }

            // One save stores the new histories, the reopened steps and the stamped histories
            // together.
            await _dmsDB.Instance.SaveChangesAsync();

            // ── Final sweep: auto-advance any step with no outgoing route and no next step ──
            // (covers Signature, Time Stamp, and any other step type that leads nowhere)
            const int maxAutoAdvanceIterations = 10;
            // At most ten passes. Each pass reloads the folder's in-progress non-fix steps and
            // stops early when nothing was completed. A step with a filing option ends its pass,
            // and the next pass starts from a fresh load.
            for (int iter = 0; iter < maxAutoAdvanceIterations; iter++)
            {
                var inProgressSteps = await _dmsDB.DmsFilesSteps
                    .Include(s => s.FlowTamplateStep)
                    .Where(s => s.FileFolderId == currentFolder.Id
                             && s.Status == StepStatusType.InProgress
                             && s.FlowTamplateStep!.StepType != InitiatorFixStepType)
                    .ToListAsync();

                bool advanced = false;
                foreach (var step in inProgressSteps)
                {
                    // ── Skip if user actioned the signing error (history already Completed) ──
                    if (step.FlowTamplateStep?.StepType == LandeLor.Services.WorkFlowService.ExternalSigningType)
                    {
                        // An external signing step is skipped when the newest history of the
                        // folder already has the decision Completed.
                        var historyAfter = currentFolder.PELVAVIOTeSystemHistories
                            .OrderByDescending(h => h.EntryDate ?? DateTime.MinValue)
                            .FirstOrDefault();
                        if (historyAfter?.Decision == StepStatusType.Completed)
                            continue;
                    }

                    // The outgoing routes of the step's template step. Any route at all keeps the
                    // step waiting for a user.
                    var advanceRoutes = await _dmsDB.DmsFlowStepRoutes
                        .Where(r => r.FromStepId == step.FlowTamplateStepId)
                        .ToListAsync();

                    // A step with any outgoing route, or without routes a next step along the
                    // template's branches and main path, waits for a user. Only steps leading
                    // nowhere are completed automatically.
                    if (advanceRoutes.Count > 0 || (step.FlowTamplateStep != null && (await ResolveNextCompletionStepsAsync(step.FlowTamplateStep, currentFolder.Id, currentFolder.Id)).Count > 0))
                        continue; // has outgoing routes or a next step — normal interactive flow, leave it

                    // No outgoing route and no next step — complete and auto-advance
                    step.Status = StepStatusType.Completed;
                    // A step leading nowhere is closed with the automatic reopen comment, and its
                    // open approvals get the decision Completed.
                    step.CompletionDate = now;
                    step.Comments = "Completat automat - redeschidere corecție";
                    await FileUpload.SaveFileStep(_dmsDB, step);

                    var pendingApprovals = await _dmsDB.DmsFileApprovals
                        .Where(a => a.FileStepId == step.Id && a.Decision == null)
                        .ToListAsync();
                    pendingApprovals.ForEach(a => a.Decision = StepStatusType.Completed);
                    await _dmsDB.Instance.SaveChangesAsync();

                    // ── Create FilesStep + history for the corrector ──
                    var signRespUserId = step.StepGroupId != null
                        ? await _dmsDB.DmsGroupStepRetours
                            .Where(r => r.FileFolderId == fileFolderId
                                     && r.FlowTemplateStepId == step.FlowTamplateStepId
                                     && r.FileStepId == step.Id)
                            .OrderByDescending(r => r.Id)
                            .Select(r => r.ReturnForwardedUserId)
                            .FirstOrDefaultAsync()
                        : null;
                    // Only grouped steps look up retour records, using the folder argument, the
                    // template step and this file step. The newest record's forwarded user and
                    // user are taken.
                    var returnUserId = step.StepGroupId != null
                        ? await _dmsDB.DmsGroupStepRetours
                            .Where(r => r.FileFolderId == fileFolderId
                                     && r.FlowTemplateStepId == step.FlowTamplateStepId
                                     && r.FileStepId == step.Id)
                            .OrderByDescending(r => r.Id)
                            .Select(r => r.UserId)
                            .FirstOrDefaultAsync()
                        : null;

                    // The corrector is the first non-null of four sources: the retour's forwarded
                    // user, the retour's user, the execute person of the template's access right,
                    // and the user of the newest other completed step at the same template.
                    // Forwarded user null and retour user 9 give 9.
                    var correctorUserId = signRespUserId 
                        ?? returnUserId
                        ?? (await _dmsDB.DmsStepAccessRights.Where(a => a.FlowTemplateStepId == step.FlowTamplateStepId).Select(a => a.ExecutePersonId).FirstOrDefaultAsync())
                        ?? (await _dmsDB.DmsFilesSteps
                        .Where(fs => fs.FileFolderId == currentFolder.Id
                                  && fs.FlowTamplateStepId == step.FlowTamplateStepId
                                  && fs.UserId != null
                                  && fs.Id != step.Id
                                  && fs.Status == StepStatusType.Completed)
                        .OrderByDescending(fs => fs.EntryDate ?? DateTime.MinValue)
                        .Select(fs => fs.UserId)
                        .FirstOrDefaultAsync());
                    if (correctorUserId != null)
                    {
                        // The new Busy history takes the Position of the folder's newest history
                        // by entry date. It is added only when such a history exists.
                        var histBehind = currentFolder.PELVAVIOTeSystemHistories
                            .OrderByDescending(h => h.EntryDate ?? DateTime.MinValue)
                            .FirstOrDefault();
                        if (histBehind != null)
                        {
                            uint histBehindPos = (uint)historyPos - 1;
                            var newHist = new DmsPELVAVIOTeSystemHistory
                            {
                                Position = histBehind.Position,
                                FileFolderId = currentFolder.Id,
                                FileStepId = null,
                                UserId = correctorUserId.Value,
                                EntryDate = null,
                                CompletionDate = null,
                                Event = "Busy",
                                Decision = (step.FlowTamplateStep?.StepType == InitiatorFixStepType)
                                    ? StepStatusType.Completed
                                    : StepStatusType.InProgress,
                                Comments = null,
                                AttentionDetails = null,
                                IsForwarded = null,
                                ForwardedReceiverUserId = null,
                                ForwardedFromUserId = null,
                                VersionId = currentFolder.FileVersionId,
                            };
                            _dmsDB.DmsPelvavioTeSystemHistories.Add(newHist);

                        }

                        // The corrector's new step copies the template step, order, comments and
                        // tags. A new in-progress step has the same template and routes, so a
                        // later pass checks it again by the same rule, within the ten-pass cap.
                        _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
                        {
                            Name = step.FlowTamplateStep?.Name,
                            Status = step.FlowTamplateStep?.StepType == InitiatorFixStepType ? StepStatusType.Completed : StepStatusType.InProgress,
                            EntryDate = now,
                            CompletionDate = step.FlowTamplateStep?.StepType == InitiatorFixStepType ? now : null,
                            CanFileBeDeleted = true,
                            FileFolderId = currentFolder.Id,
                            UserId = correctorUserId,
                            FlowTamplateStepId = step.FlowTamplateStepId,
                            OrderInFlow = step.OrderInFlow,
                            Comments = step.Comments,
                            Tags = step.Tags,
                        });
                        pos = (uint)(pos + 1);
                        historyPos++;
                        await _dmsDB.Instance.SaveChangesAsync();
                    }

                    // ── Execute status changes for the auto-advanced step ──────
                    var autoStepTemplateId = step.FlowTamplateStepId;
                    // The same filing-option and StatusId rule as for reopened steps, here without
                    // the access-right check.
                    bool hasFilingOption = step.FlowTamplateStep?.HasFilingOption == true;

                    // Step's own ExecuteStatus
                    var selfStatusId = autoStepTemplateId.HasValue
                        ? await _dmsDB.DmsFlowTamplateSteps
                            .Where(s => s.Id == autoStepTemplateId.Value)
                            .Select(s => s.StatusId)
                            .FirstOrDefaultAsync()
                        : null;

                    if (hasFilingOption && selfStatusId.HasValue && selfStatusId.Value > 0)
                    {
                        int yearId = await _dmsDB.DmsYears
                            .Where(y => y.Year == now.Year)
                            .Select(y => y.Id)
                            .FirstOrDefaultAsync();
                        await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync(
                            $@"EXEC [dbo].[DmsSp_ExecuteStatusAutomatic] {currentFolder.Id}, {yearId}, {selfStatusId.Value}, {userId}, null, {now}");
                    }

                    // One completed step is enough to run another pass.
                    advanced = true;

                    // After filing, subsequent steps are executed by the filing response
                    if (hasFilingOption)
                        break;
                }

                // A pass that completed nothing ends the sweep. The return counts as done even
                // when passes remain.
                if (!advanced)
                    break;
            }

            return true;
        }

        /// <summary>
        /// Lists every file step of the folder's chain by entry date. A step without a template
        /// step shows "-" as name and type.
        /// </summary>
        public async Task<List<FilesStepDTO>> GetFlowProgress(int fileFolderId)
        {
            var chainIds = await GetChainFolderIdsAsync(fileFolderId);

            var steps = await _dmsDB.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                .Where(s => chainIds.Contains(s.FileFolderId))
                .OrderBy(s => s.EntryDate)
                .ToListAsync();

            return steps.Select(s => new FilesStepDTO
            {
                StepName = s.FlowTamplateStep?.Name ?? "-",
                StepType = s.FlowTamplateStep?.StepType ?? "-",
                Status = s.Status,
                EntryDate = s.EntryDate,
                CompletionDate = s.CompletionDate,
                Comments = s.Comments,
                Tags = s.Tags
            }).ToList();
        }

        /// <summary>
        /// Lists the templates of a unit that are neither deleted nor archived and have a category.
        /// Category filtering matches the primary category or any entry of CategoryIds. The
        /// send-workflow targets start empty and unnamed, and the category names are filled in by
        /// PopulateTemplateCategoryNamesAsync.
        /// </summary>
        public async Task<IEnumerable<FlowTemplateDTO>> GetAllFlowTemplatesAsync(int unitId, int? categoryId = null)
        {
            var query = _dmsDB.DmsFlowTamplates
                .AsNoTracking()
                .Include(t => t.Category)
                .Include(t => t.DmsFlowTamplateSteps)
                .Where(t => t.IsDeleted != true
                    && !t.IsArchived
                    && t.Category != null
                    && t.Category.UnitId == unitId);

            if (categoryId.HasValue)
                query = query.Where(t => t.CategoryId == categoryId.Value || t.CategoryIds.Contains(categoryId.Value));

            var templates = await query
                .Select(t => new FlowTemplateDTO
                {
                    Id = t.Id,
                    Name = t.Name,
                    StepCount = t.DmsFlowTamplateSteps.Count,
                    CategoryId = t.CategoryId,
                    CategoryIds = t.CategoryIds.ToArray(),
                    CategoryName = t.Category != null ? t.Category.Name : null,
                    NextFlowTemplateId = t.NextFlowTemplateId,
                    SendWorkflowTargetType = t.SendWorkflowTargetType,
                    SendWorkflowTargetIds = new List<int>(),
                    SendWorkflowTargetName = null
                })
                .ToListAsync();

            await PopulateTemplateCategoryNamesAsync(templates);

            return templates;
        }

        /// <summary>
        /// The same template list for a paged grid. The total is counted after the filter and
        /// before paging. The sort field picks name, category name or step count, and anything
        /// else, blank included, sorts by Id. skip 20 with take 10 returns the third page of ten.
        /// </summary>
        public async Task<PELVAVIODataSource<FlowTemplateDTO>> GetFlowTemplatesDxAsync(int unitId, int skip, int take,
            string? filter = null, string sortField = "id", bool sortDesc = true)
        {
            var query = _dmsDB.DmsFlowTamplates
                .AsNoTracking()
                .Include(t => t.Category)
                .Include(t => t.DmsFlowTamplateSteps)
                .Where(t => t.IsDeleted != true
                    && !t.IsArchived
                    && t.Category != null
                    && t.Category.UnitId == unitId);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // ApplyFlowTemplateDxFilter runs only for a non-blank filter, so an empty filter
                // keeps the full unit list.
                query = ApplyFlowTemplateDxFilter(query, filter);
            }

            var totalCount = await query.CountAsync();

            query = (sortField ?? "").Trim() switch
            {
                "name" => sortDesc ? query.OrderByDescending(t => t.Name) : query.OrderBy(t => t.Name),
                "categoryName" => sortDesc ? query.OrderByDescending(t => t.Category.Name) : query.OrderBy(t => t.Category.Name),
                "stepCount" => sortDesc ? query.OrderByDescending(t => t.DmsFlowTamplateSteps.Count) : query.OrderBy(t => t.DmsFlowTamplateSteps.Count),
                _ => sortDesc ? query.OrderByDescending(t => t.Id) : query.OrderBy(t => t.Id),
            };

            var data = await query
                .Skip(skip)
                .Take(take)
                .Select(t => new FlowTemplateDTO
                {
                    Id = t.Id,
                    Name = t.Name,
                    StepCount = t.DmsFlowTamplateSteps.Count,
                    CategoryId = t.CategoryId,
                    CategoryIds = t.CategoryIds.ToArray(),
                    CategoryName = t.Category != null ? t.Category.Name : null,
                    NextFlowTemplateId = t.NextFlowTemplateId,
                    SendWorkflowTargetType = t.SendWorkflowTargetType,
                    SendWorkflowTargetIds = new List<int>(),
                    SendWorkflowTargetName = null
                })
                .ToListAsync();

            await PopulateTemplateCategoryNamesAsync(data);

            // Data holds the current page only, while TotalCount holds the filtered count over all
            // pages.
            return new PELVAVIODataSource<FlowTemplateDTO>
            {
                Data = data,
                TotalCount = totalCount,
            };
        }
    }
}
