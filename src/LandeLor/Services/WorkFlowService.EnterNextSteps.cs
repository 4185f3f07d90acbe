// Services/WorkFlowService.cs
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Enters the next workflow steps of a file folder and then runs their on-enter follow-ups.
        /// For each template step it gets the assignee ids and creates a file step. A parallel
        /// step, or one with several distinct assignees, becomes a step group with one assignee row
        /// per user and a file step tied to the group. Otherwise it becomes a file step for a
        /// single user. Tags from all steps are merged and added once, and everything is saved
        /// before the on-enter e-mail, tasks and API triggers run. Finally every distinct assignee
        /// gets one notification.
        /// </summary>
        public async Task EnterNextStepsAsync(
            int newFileFolderId,
            int previousFileFolderId,
            int actionUserId,
            List<DmsFlowTamplateStep> stepsToEnter,
            string comments)
        {
            var autoAssignedAll = new List<int>();
            var tagsToAdd = new List<string>();
            var createdSteps = new List<DmsFilesStep>();

            foreach (var s in stepsToEnter)
            {
                var ids = await ResolveAssigneeUserIdsAsync(s, actionUserId, previousFileFolderId);
                // With no resolved ids, the step falls back to its own PersonId and then to the
                // acting user. For example, PersonId null and actionUserId 7 gives [7].
                if (ids == null || ids.Count == 0)
                    ids = new List<int> { s.PersonId ?? actionUserId };

                var distinctIds = ids.Distinct().ToList();
                // Duplicates are removed before the check, so a non-parallel step resolving to [3,
                // 3] yields one plain step for user 3.
                var isGroupStep = s.IsParallel || distinctIds.Count > 1;

                if (isGroupStep)
                {
                    var group = new DmsStepGroup
                    {
                        FileFolderId = newFileFolderId,
                        FlowTamplateStepId = s.Id,
                        EntryDate = OraRomaniei(),
                        Status = "In Progress",
                    };
                    _dmsDB.DmsStepGroups.Add(group);
                    // The group is saved at once so its row exists before the assignee rows and
                    // the group file step below use group.Id.
                    await _dmsDB.Instance.SaveChangesAsync();

                    var assignees = distinctIds.Select(pid => new DmsStepGroupAssignee
                    {
                        StepGroupId = group.Id,
                        UserId = pid,
                        EntryDate = OraRomaniei(),
                    }).ToList();
                    _dmsDB.DmsStepGroupAssignees.AddRange(assignees);

                    // UserId stays null because assignment for a group step lives in the group's
                    // assignee rows.
                    var groupFileStep = new DmsFilesStep
                    {
                        FileFolderId = newFileFolderId,
                        FlowTamplateStepId = s.Id,
                        StepGroupId = group.Id,
                        UserId = null,
                        EntryDate = OraRomaniei(),
                        Status = "In Progress",
                        Comments = comments,
                        Tags = s.Tags,
                    };
                    _dmsDB.DmsFilesSteps.Add(groupFileStep);
                    createdSteps.Add(groupFileStep);
                    autoAssignedAll.AddRange(distinctIds);
                }
                else
                {
                    var assigneeId = distinctIds[0];
                    var fileStep = new DmsFilesStep
                    {
                        FileFolderId = newFileFolderId,
                        FlowTamplateStepId = s.Id,
                        UserId = assigneeId,
                        EntryDate = OraRomaniei(),
                        Status = "In Progress",
                        Comments = comments,
                        Tags = s.Tags,
                    };
                    _dmsDB.DmsFilesSteps.Add(fileStep);
                    createdSteps.Add(fileStep);
                    autoAssignedAll.Add(assigneeId);
                }

                // Raw tag strings are collected here and split and merged after the loop.
                if (!string.IsNullOrWhiteSpace(s.Tags))
                    tagsToAdd.Add(s.Tags);
            }

            // Splits on commas, trims, and drops case-insensitive duplicates while keeping the
            // first spelling. For example, "a, b" and "B,c" give "a,b,c".
            var mergedTags = string.Join(",", tagsToAdd
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .SelectMany(t => t.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
                .Distinct(StringComparer.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(mergedTags))
                await AddTagsForStepAsync(newFileFolderId, mergedTags);

            // This single save persists the file steps and group assignees added in the loop. It
            // runs before the follow-ups, which receive these step entities.
            await _dmsDB.Instance.SaveChangesAsync();

            await RunOnEnterFollowUpsAsync(createdSteps, actionUserId);

            // Notify assigned users
            var (unitIdNext, fileNameNext) = await GetUnitAndNameForFolderAsync(newFileFolderId);
            // A user assigned on several steps is notified only once.
            var toNotifyNext = autoAssignedAll.Distinct();
            foreach (var pid in toNotifyNext)
            {
                await NotifyAsync(pid, newFileFolderId,
                    "Ai primit un pas de flux", $"Ți-a fost asignat documentul '{fileNameNext}'.");
            }
        }

        /// <summary>
        /// The follow-ups of entered steps: the on-enter e-mail of steps flagged SendEmailOnEnter,
        /// the "on_enter" step tasks and the "on_enter" API triggers. Completion
        /// (CreateNextStepsInstancesAsync) runs them too.
        /// </summary>
        private async Task RunOnEnterFollowUpsAsync(List<DmsFilesStep> createdSteps, int actionUserId)
        {
            // Each template step is looked up once, even when several created steps share it.
            var stepIdsToCheck = createdSteps.Select(x => x.FlowTamplateStepId).Distinct().ToList();

            // Email alerts
            var emailOnEnterStepIds = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => stepIdsToCheck.Contains(s.Id))
                .Select(s => new { s.Id, SendEmailOnEnter = s.SendEmailOnEnter })
                .ToDictionaryAsync(x => x.Id, x => x.SendEmailOnEnter == true);

            // A null SendEmailOnEnter counts as false in the dictionary above.
            foreach (var newStep in createdSteps)
            {
                // A step with no template id is looked up as 0. A step with a missing entry or a
                // false flag gets no e-mail.
                if (emailOnEnterStepIds.TryGetValue(newStep.FlowTamplateStepId ?? 0, out var on) && on)
                {
                    // A failed e-mail is only logged, so the remaining steps and the later passes
                    // still run.
                    try
                    {
                        await _workflowEmailAlertService.SendEmailOnStepEnteredAsync(newStep, actionUserId, null);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WF_EMAIL_ENTER_NEXT] stepId={newStep.FlowTamplateStepId} folderId={newStep.FileFolderId} {ex.ToString()}");
                    }
                }
            }

            // StepTask "on_enter"
            foreach (var newStep in createdSteps)
            {
                // Task creation failures are logged per step and do not stop other steps or the
                // trigger pass.
                try
                {
                    await _workflowStepTaskService.CreateTasksForStepAsync(newStep, actionUserId, "on_enter", null, null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_STEP_TASK_ENTER] {ex.ToString()}");
                }
            }

            // API TRIGGERS on_enter
            foreach (var newStep in createdSteps)
            {
                // Triggers run in a third pass, only after e-mails and tasks have been handled for
                // every created step.
                await TryRunApiTriggerAsync(newStep, "on_enter", actionUserId, null);
            }
        }
    }
}
