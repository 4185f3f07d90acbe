/*
 * Implements the return-to-step workflow, step history and previews, file listing and soft
 * deletion inside workflow folders, ad-hoc individual steps, and workflow file mapping for
 * WorkFlowService. ValidateReturnTargetAsync and ReturnToSelectedPreviousStepAsync both rebuild
 * the active route with BuildActiveReturnRoute from rows ordered by entry date and id. Both then
 * keep only completed visits other than the current row. All methods share the _dmsDB context.
 * Most stage tracked changes and persist them with _dmsDB.Instance.SaveChangesAsync, but
 * AddIndividualStepAsync also runs ExecuteUpdateAsync statements that reach the database at once.
 * Timestamps mostly come from OraRomaniei, with a few in UTC.
 */
using LandeLor.Models.DocumentManageement;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOKronosys.Authenticator.Client;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq;
using System.Collections.Generic;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Rebuilds the path a file actually took through template steps, dropping branches
        /// abandoned by returns. Rows are replayed in entry order, and a "returned" row arms a cut.
        /// The next kept row then truncates the route before the last earlier entry of its own
        /// template step. Example: A completed, B completed, C returned, then B in progress. The
        /// route is [A, B] when C arms the cut; the new B finds index 1, the route becomes [A], and
        /// the new B is appended, giving [A, B].
        /// </summary>
        private static List<DmsFilesStep> BuildActiveReturnRoute(IEnumerable<DmsFilesStep> history)
        {
            // Holds at most one entry per run of the same template step; that entry is the newest
            // row of the run.
            var route = new List<DmsFilesStep>();
            // Set by a returned row and cleared by the next row that passes the filters, so one
            // return cuts the route once.
            bool pendingReturnSource = false;

            // Sorts again here, so the caller's order does not matter; rows with equal entry dates
            // fall back to id order.
            foreach (var row in history.OrderBy(step => step.EntryDate).ThenBy(step => step.Id))
            {
                // Status is compared trimmed and case-insensitively; a null status becomes empty
                // and is then dropped by the status check below.
                var status = (row.Status ?? string.Empty).Trim().ToLowerInvariant();
                if (status == "returned")
                {
                    // The returned row itself never enters the route.
                    pendingReturnSource = true;
                    continue;
                }
                // Started and canceled rows, and rows of the initiator step type, neither join the
                // route nor consume a pending cut. A row with no loaded template step has a null
                // type and is not dropped by this check.
                if (status is "started" or "canceled" ||
                    string.Equals(row.FlowTamplateStep?.StepType, InitiatorFixStepType, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only completed and in-progress rows reach the route; any other status, such as
                // declined, is skipped without consuming a pending cut.
                if (status is not ("completed" or "in progress"))
                    continue;

                if (pendingReturnSource)
                {
                    // Discard the abandoned lineage from the erroneous forward step onward.
                    var lastSameStep = route.FindLastIndex(step => step.FlowTamplateStepId == row.FlowTamplateStepId);
                    // If the reopened template step never appeared earlier, the whole route is
                    // discarded. Example: route [A, B, C] and the reopened row is for B, so the
                    // index is 1 and Take(1) leaves [A].
                    route = lastSameStep >= 0 ? route.Take(lastSameStep).ToList() : new List<DmsFilesStep>();
                    // Only the first kept row after a return performs a cut.
                    pendingReturnSource = false;
                }

                // Two consecutive rows of one template step count as one visit, and the later row
                // replaces the earlier. Rows with no template step id compare equal here as well.
                if (route.Count > 0 && route[^1].FlowTamplateStepId == row.FlowTamplateStepId)
                    route[^1] = row;
                else
                    route.Add(row);
            }

            // The result can be empty when every row was filtered out or a cut found no earlier
            // match.
            return route;
        }

        /// <summary>
        /// Marks the acting user's assignee row in the step's group as Returned, stamped with
        /// OraRomaniei time and with the reason as its comment. Nothing happens for a step without
        /// a group, or for a user who is not an assignee of it. SingleOrDefaultAsync throws if the
        /// same user appears twice in the group. Changes are only tracked; the caller's
        /// SaveChangesAsync persists them.
        /// </summary>
        private async Task RecordReturnDecisionAsync(DmsFilesStep step, int userId, string reason)
        {
            if (!step.StepGroupId.HasValue) return;
            var assignee = await _dmsDB.DmsStepGroupAssignees
                .SingleOrDefaultAsync(a => a.StepGroupId == step.StepGroupId.Value && a.UserId == userId);
            if (assignee == null) return;
            assignee.Decision = "Returned";
            assignee.DecisionDate = OraRomaniei();
            assignee.Comments = reason;
        }

        /// <summary>
        /// Sends the file back to an earlier completed template step. chainIds lists the
        /// file-folder ids whose step rows form one history, and every query here spans all of
        /// them. The method locates the target on the active route, closes every open row, records
        /// the decision, creates the returned assignment and tags, saves once, then notifies. It
        /// returns false, with nothing written, when the target is not a completed step on that
        /// route.
        /// </summary>
        private async Task<bool> ReturnToSelectedPreviousStepAsync(
            int fileFolderId,
            int userId,
            string reason,
            DmsFilesStep current,
            List<int> chainIds,
            int targetFlowTemplateStepId)
        {
            // The template step is included because BuildActiveReturnRoute reads its step type.
            var routeHistory = await _dmsDB.DmsFilesSteps
                .Include(step => step.FlowTamplateStep)
                .Where(step => chainIds.Contains(step.FileFolderId))
                .OrderBy(step => step.EntryDate).ThenBy(step => step.Id)
                .ToListAsync();
            // Takes the latest completed visit of the target template step, ignoring the current
            // row. The route builder matches status case-insensitively, but this filter needs
            // exactly "Completed" plus a completion date.
            var targetInstance = BuildActiveReturnRoute(routeHistory)
                .Where(step => step.Id != current.Id &&
                               step.FlowTamplateStepId == targetFlowTemplateStepId &&
                               step.CompletionDate.HasValue && step.Status == "Completed")
                .LastOrDefault();
            // A target whose template step did not load is treated as not found.
            if (targetInstance?.FlowTamplateStep == null) return false;

            // One timestamp closes the open rows and is passed to the new assignment;
            // RecordReturnDecisionAsync takes its own.
            var now = OraRomaniei();
            // All open rows across the chain are closed, not only the current one, so no parallel
            // step stays active after the return.
            var openSteps = await _dmsDB.DmsFilesSteps
                .Where(step => chainIds.Contains(step.FileFolderId) && step.Status == "In Progress")
                .ToListAsync();
            foreach (var openStep in openSteps)
            {
                // The current row becomes Returned, which is the marker BuildActiveReturnRoute
                // later uses to cut the route. Every other open row becomes Canceled, which the
                // route builder ignores.
                openStep.Status = openStep.Id == current.Id ? "Returned" : "Canceled";
                openStep.CompletionDate = now;
                // The reason is appended on its own line. Example: comments "Checked" and reason
                // "Page missing" give "Checked\nPage missing"; blank comments are replaced by the
                // reason.
                if (openStep.Id == current.Id)
                    openStep.Comments = string.IsNullOrWhiteSpace(openStep.Comments) ? reason : openStep.Comments + "\n" + reason;
            }
            await RecordReturnDecisionAsync(current, userId, reason);

            var targetStep = targetInstance.FlowTamplateStep;
            // Assignees are resolved in a fallback order: the target's group assignees, then
            // ResolveAssigneeUserIdsAsync, then the template person, the earlier instance's user,
            // and finally the acting user. At least one recipient therefore always remains.
            var assignees = targetInstance.StepGroupId.HasValue
                ? await _dmsDB.DmsStepGroupAssignees.Where(a => a.StepGroupId == targetInstance.StepGroupId)
                    .Select(a => a.UserId).Distinct().ToListAsync()
                : new List<int>();
            if (assignees.Count == 0)
                assignees = await ResolveAssigneeUserIdsAsync(targetStep, userId, fileFolderId);
            // Example: the earlier instance has no group and the resolver returns an empty list.
            // If the template step has no PersonId and the earlier instance belonged to user 42,
            // the list becomes [42].
            if (assignees == null || assignees.Count == 0)
                assignees = new List<int> { targetStep.PersonId ?? targetInstance.UserId ?? userId };
            // Receives the earlier instance's ManualStepKey together with the reason and the
            // shared timestamp.
            await CreateReturnedAssignmentAsync(fileFolderId, targetStep, assignees, reason, now, targetInstance.ManualStepKey);
            if (!string.IsNullOrWhiteSpace(targetStep.Tags))
                await AddTagsForStepAsync(fileFolderId, targetStep.Tags);

            // One save commits the closed rows and the assignee decision, together with anything
            // the helpers above staged. If it throws, no notification is sent.
            await _dmsDB.Instance.SaveChangesAsync();
            var (_, fileName) = await GetUnitAndNameForFolderAsync(fileFolderId);
            // Distinct ensures a user listed twice gets one notification.
            foreach (var assignee in assignees.Distinct())
            {
                await NotifyAsync(assignee, fileFolderId, "Un pas de flux s-a întors",
                    $"Documentul '{fileName}' s-a întors la pasul '{targetStep.Name}'.");
            }
            return true;
        }

        /// <summary>
        /// Checks whether a template step is a valid return target for the file's current open
        /// step, and lists every valid candidate. Candidates are steps of the same template that
        /// appear as completed visits, other than the current row, on the route built by
        /// BuildActiveReturnRoute. Unlike ReturnToSelectedPreviousStepAsync, only this file
        /// folder's rows are read, not a chain. The candidate list is returned on both success and
        /// failure.
        /// </summary>
        public async Task<ReturnStepValidationDTO> ValidateReturnTargetAsync(int fileFolderId, int targetFlowTemplateStepId)
        {
            // When several rows are in progress, the one with the highest id counts as current.
            var currentStep = await _dmsDB.DmsFilesSteps
                .Include(step => step.FlowTamplateStep)
                .Where(step => step.FileFolderId == fileFolderId && step.Status == "In Progress")
                .OrderByDescending(step => step.Id)
                .FirstOrDefaultAsync();
            // No open row, or an open row without a template step, fails with no candidates.
            if (currentStep?.FlowTamplateStep == null)
                return new ReturnStepValidationDTO { Success = false, Message = "Nu există pas activ pentru returnare." };

            var templateStep = currentStep.FlowTamplateStep;
            // The template id comes from the row, then from its template step, and only then from
            // the target itself. Example: a row with no template id whose template step belongs to
            // template 4 uses 4.
            var templateId = currentStep.FlowTamplateId ?? templateStep.FlowTamplateId
                ?? await _dmsDB.DmsFlowTamplateSteps.Where(step => step.Id == targetFlowTemplateStepId)
                    .Select(step => step.FlowTamplateId).FirstOrDefaultAsync();
            // A merged step whose branch source cannot be found is refused; the source does not
            // narrow the candidates below.
            var source = templateStep.MergeWithPreviousStepId.HasValue || templateStep.MergeWithNextStepId.HasValue
                ? await ResolveBranchSourceStepAsync(templateStep, templateId)
                : templateStep;
            if (source == null)
                return new ReturnStepValidationDTO { Success = false, Message = "Nu se poate determina sursa mergerii." };

            // Candidates are the template's steps (the merge source and its neighbours among them);
            // only those the file went through on its active route, the earlier steps, are offered.
            var branchSteps = await _dmsDB.DmsFlowTamplateSteps.Where(step => step.FlowTamplateId == templateId)
                .Select(step => new { step.Id, step.Name }).ToListAsync();
            // The open rows, the current one included, take part in the route as in the return
            // itself, so a returned row cuts the route at the reopened step; only completed
            // instances other than the current step are offered.
            var history = await _dmsDB.DmsFilesSteps
                .Include(step => step.FlowTamplateStep)
                .Where(step => step.FileFolderId == fileFolderId && step.FlowTamplateStepId.HasValue)
                .OrderBy(step => step.EntryDate).ThenBy(step => step.Id)
                .ToListAsync();
            var activeRoute = BuildActiveReturnRoute(history)
                .Where(step => step.Id != currentStep.Id && step.CompletionDate != null && step.Status == "Completed").ToList();
            // Maps each template step id to its first index on the route; TryAdd keeps the
            // earliest index when a step was visited twice without a return between the visits.
            // The ! holds because the history query keeps only rows with a template step id.
            var routePosition = new Dictionary<int, int>();
            for (var i = 0; i < activeRoute.Count; i++)
                routePosition.TryAdd(activeRoute[i].FlowTamplateStepId!.Value, i);
            // Candidates are listed with the most recent route position first, each with a 1-based
            // ExecutionOrder. Example: route positions A 0, B 1, C 2 give C (3), B (2), A (1). A
            // route step that belongs to another template is left out.
            var executedSteps = branchSteps
                .Where(step => routePosition.ContainsKey(step.Id))
                .OrderByDescending(step => routePosition[step.Id])
                .Select(step => new ReturnCandidateStepDTO
                {
                    TemplateStepId = step.Id,
                    StepName = step.Name ?? "Pas",
                    ExecutionOrder = routePosition[step.Id] + 1
                }).ToList();
            // The candidates are returned with the failure too, so the caller can still offer the
            // valid choices.
            if (!executedSteps.Any(step => step.TemplateStepId == targetFlowTemplateStepId))
                return new ReturnStepValidationDTO { Success = false, Message = "Destinația nu este un pas validat al fișierului curent.", ExecutedSteps = executedSteps };
            return new ReturnStepValidationDTO { Success = true, ExecutedSteps = executedSteps };
        }

        /// <summary>
        /// Finds the step that a merged template step branches from. Starting at the current step,
        /// it follows MergeWithPreviousStepId links, and the first node with a MergeWithNextStepId
        /// returns that next step, loaded in full. The result is null when a node has neither link
        /// or when a link leads back to a visited node. Example: step 9 links back to 7 and 7 links
        /// forward to 12, so the result is step 12. The dictionary indexer throws
        /// KeyNotFoundException if a link points outside the template.
        /// </summary>
        private async Task<DmsFlowTamplateStep?> ResolveBranchSourceStepAsync(DmsFlowTamplateStep currentStep, int? templateId)
        {
            // Only ids and merge links are loaded; the walk itself runs in memory.
            var steps = await _dmsDB.DmsFlowTamplateSteps.Where(step => step.FlowTamplateId == templateId)
                .Select(step => new { step.Id, step.MergeWithPreviousStepId, step.MergeWithNextStepId }).ToListAsync();
            
            var stepMap = steps.ToDictionary(step => step.Id);

            int currentNodeId = currentStep.Id;
            var visited = new HashSet<int>();

            // HashSet.Add returns false on a revisit, so a cycle of previous links ends the loop
            // and yields null.
            while (visited.Add(currentNodeId))
            {
                var node = stepMap[currentNodeId];

                // A next link wins over a previous link on the same node, the starting step
                // included.
                if (node.MergeWithNextStepId is int nextNodeId)
                    return await _dmsDB.DmsFlowTamplateSteps.FirstOrDefaultAsync(step => step.Id == nextNodeId);

                if (node.MergeWithPreviousStepId is int prevNodeId)
                {
                    currentNodeId = prevNodeId;
                    continue;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Builds a chronological history of every step row of one file, ordered by entry date then
        /// id. User names come from one directory call. Each row then gets its state label, the
        /// chosen next step names and its manual feedback entries. The next-step lookup, the
        /// feedback query and resolveStepState run their queries one row at a time.
        /// </summary>
        public async Task<List<WorkflowStepHistoryDTO>> GetWorkflowHistoryForFile(int fileFolderId)
        {
            var steps = await _dmsDB.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                    .ThenInclude(ts => ts.DepartmentLevel)
                .Include(s => s.FlowTamplateStep)
                    .ThenInclude(ts => ts.DmsDepartment)
                .Include(s => s.FlowTamplate)
                .Where(s => s.FileFolderId == fileFolderId)
                .OrderBy(s => s.EntryDate)
                .ThenBy(s => s.Id)
                .ToListAsync();

            // Ids are collected once so all names come from a single directory call.
            var userIds = steps
                .Where(s => s.UserId.HasValue)
                .Select(s => s.UserId!.Value)
                .Distinct()
                .ToList();

            // Null is passed instead of an empty list when no row has a user. ToDictionary throws
            // if the directory returns the same id twice.
            var users = (await _authDirectory.GetUsersAsync(new DirectoryQuery
                { IncludeInactive = true, Ids = userIds.Count > 0 ? userIds : null }))
                .ToDictionary(u => u.Id, u => u.UserName);

            // Derives a state label, checked in this order. A limited-time group whose due date
            // has passed (compared with DateTime.UtcNow) and whose status is completed, in any
            // case, gives "Auto-advanced". A completed row in a group gives the row user's
            // decision when it is NotResponded, ManagerBypassed or AbsenceAccepted. A returned row
            // gives "Manager bypassed" when that user's decision is ManagerBypassed. Anything else
            // gives null.
            static async Task<string?> resolveStepState(DmsFilesStep step, IApplicationDbContext db, Dictionary<int, string> u)
            {
                var group = step.StepGroupId.HasValue
                    ? await db.DmsStepGroups.FirstOrDefaultAsync(g => g.Id == step.StepGroupId.Value) : null;
                if (group?.LimitedTime == true && group.DueDate.HasValue
                    && group.DueDate.Value <= DateTime.UtcNow
                    && string.Equals(group.Status, "completed", StringComparison.OrdinalIgnoreCase)) return "Auto-advanced";
                if (step.Status == "Completed" && step.StepGroupId.HasValue)
                {
                    var state = await db.DmsStepGroupAssignees.AsNoTracking()
                        .Where(a => a.StepGroupId == step.StepGroupId.Value && a.UserId == step.UserId).Select(a => a.Decision).FirstOrDefaultAsync();
                    if (state is "NotResponded" or "ManagerBypassed" or "AbsenceAccepted") return state;
                }
                if (step.Status == "Returned" && step.StepGroupId.HasValue)
                {
                    var userId = step.UserId;
                    // A returned row without a user has no assignee row to read, so it gets no
                    // label.
                    if (!userId.HasValue)
                        return null;
                    var state = await db.DmsStepGroupAssignees.AsNoTracking().Where(a => a.StepGroupId == step.StepGroupId.Value && a.UserId == userId.Value)
                        .Select(a => a.Decision).FirstOrDefaultAsync();
                    if (state == "ManagerBypassed") return "Manager bypassed";
                }
                return null;
            }

            var result = new List<WorkflowStepHistoryDTO>();
            foreach (var s in steps)
            {
                // Stored names win when not blank. Otherwise, when the stored ids hold several
                // values separated by "|" and the row has a template, the names of that template's
                // steps with those ids are joined with ", " in id order. Example: ids "3|8" give
                // the names of steps 3 and 8. A single id without "|" is shown as the raw id text,
                // and blank but non-null names are returned as they are.
                var chosenName = !string.IsNullOrWhiteSpace(s.NextStepTemplateNames)
                    ? s.NextStepTemplateNames
                    : (s.NextStepTemplateIds != null && s.NextStepTemplateIds.Contains("|") && s.FlowTamplate != null
                        ? string.Join(", ", await _dmsDB.DmsFlowTamplateSteps
                            .Where(fs => fs.FlowTamplateId == s.FlowTamplate.Id && s.NextStepTemplateIds.Split('|', StringSplitOptions.RemoveEmptyEntries).Contains(fs.Id.ToString()))
                            .OrderBy(fs => fs.Id)
                            .Select(fs => fs.Name)
                            .ToListAsync())
                        : (s.NextStepTemplateNames ?? s.NextStepTemplateIds));
                // Rows without a manual step key get an empty list; missing names and feedback
                // texts get defaults.
                var manualRows = s.ManualStepKey == null ? [] :
                    await _dmsDB.DmsManualStepFeedbacks.AsNoTracking().Where(r => r.StepKey == s.ManualStepKey).OrderBy(r => r.UpdatedAt)
                    .Select(r => new WorkflowManualFeedbackDTO { Name = r.UserName ?? "Utilizator", Feedback = r.Feedback ?? "", UpdatedAt = r.UpdatedAt }).ToListAsync();
                // StepKey is "group:{group}:{user}" for grouped rows, for example "group:15:42",
                // and otherwise the manual key text. DeclinedStep rows are labelled "Bypassed"
                // without calling resolveStepState.
                result.Add(new WorkflowStepHistoryDTO
                {
                    Id = s.Id,
                    FileFolderId = s.FileFolderId,
                    FlowTemplateId = s.FlowTamplateId,
                    FlowTemplateStepId = s.FlowTamplateStepId,
                    StepName = s.FlowTamplateStep?.Name,
                    DepartmentId = s.FlowTamplateStep?.DmsDepartmentId,
                    DepartmentName = s.FlowTamplateStep?.DmsDepartment?.Name,
                    LevelId = s.FlowTamplateStep?.DepartmentLevelId,
                    LevelName = s.FlowTamplateStep?.DepartmentLevel?.Name,
                    UserId = s.UserId,
                    UserFullName = s.UserId.HasValue && users.TryGetValue(s.UserId.Value, out var userName) ? userName : null,
                    EntryDate = s.EntryDate,
                    CompletionDate = s.CompletionDate,
                    Comments = s.Comments,
                    Status = s.Status,
                    StepKey = s.StepGroupId.HasValue ? $"group:{s.StepGroupId}:{s.UserId}" : s.ManualStepKey?.ToString(),
                    StepState = s.Status == "DeclinedStep" ? "Bypassed" : await resolveStepState(s, _dmsDB, users),
                    ChosenNextStepTemplateName = chosenName,
                    ManualFeedbacks = manualRows
                });
            }
            return result;
        }

        // Servicii pentru editarea workflow-ului dintr-un document curent
        public async Task<List<WorkflowStepPreviewDTO>> GetWorkflowStepsPreview(int fileFolderId)
        {
            // Lists the file's rows that have no completion date, whatever their status, in id
            // order, with user names from one directory call. Unlike the history, it carries Tags
            // and no state label.
            var steps = await _dmsDB.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                    .ThenInclude(ts => ts.DepartmentLevel)
                .Include(s => s.FlowTamplateStep)
                    .ThenInclude(ts => ts.DmsDepartment)
                .Where(s => s.FileFolderId == fileFolderId && s.CompletionDate == null)
                .OrderBy(s => s.Id)
                .ToListAsync();

            var userIds = steps
                .Where(s => s.UserId.HasValue)
                .Select(s => s.UserId!.Value)
                .Distinct()
                .ToList();
            var users = (await _authDirectory.GetUsersAsync(new DirectoryQuery
                { IncludeInactive = true, Ids = userIds.Count > 0 ? userIds : null }))
                .ToDictionary(u => u.Id, u => u.UserName);

            var result = new List<WorkflowStepPreviewDTO>();
            foreach (var s in steps)
            {
                result.Add(new WorkflowStepPreviewDTO
                {
                    Id = s.Id,
                    FileFolderId = s.FileFolderId,
                    FlowTemplateId = s.FlowTamplateId,
                    FlowTemplateStepId = s.FlowTamplateStepId,
                    StepName = s.FlowTamplateStep?.Name,
                    DepartmentId = s.FlowTamplateStep?.DmsDepartmentId,
                    DepartmentName = s.FlowTamplateStep?.DmsDepartment?.Name,
                    LevelId = s.FlowTamplateStep?.DepartmentLevelId,
                    LevelName = s.FlowTamplateStep?.DepartmentLevel?.Name,
                    UserId = s.UserId,
                    UserFullName = s.UserId.HasValue && users.TryGetValue(s.UserId.Value, out var pendingUserName) ? pendingUserName : null,
                    EntryDate = s.EntryDate,
                    CompletionDate = s.CompletionDate,
                    Tags = s.Tags,
                    Comments = s.Comments,
                    Status = s.Status
                });
            }
            return result;
        }

        /// <summary>
        /// Lists the current, undeleted file entries directly under a folder. Deletion flags are
        /// computed only when workflowFolderId, userId and unitId are all given; otherwise the set
        /// is empty and no entry is marked deletable. The category comes from the file first and
        /// from the folder row second.
        /// </summary>
        public async Task<List<SimpleFileDTO>> GetCurrentFilesForFolder(
            int folderId, int? workflowFolderId = null, int? userId = null, int? unitId = null
        )
        {
            var deletableIds = workflowFolderId is int workflowFolderIdValue && userId is int userIdValue && unitId is int unitIdValue
                ? await WorkflowAddedFilePolicy.DeletableIdsAsync(
                    _dmsDB, folderId, workflowFolderIdValue, userIdValue, unitIdValue)
                : new HashSet<int>();
            // Rows without a FileId, such as subfolders or journal bulletins, are excluded, so
            // FileId.Value below has a value.
            var files = await _dmsDB.DmsFilesFolders
                .Include(f => f.File)
                .ThenInclude(file => file.Category)
                .Include(f => f.Category)
                .Where(f => f.ParentId == folderId && f.FileId != null
                            && f.IsCurrentVersion == true && f.DeletedDate == null)
                .ToListAsync();

            return files.Select(f => new SimpleFileDTO
            {
                FileId = f.FileId.Value,
                FileName = f.File.Name,
                FileFolderId = f.Id,
                CategoryId = f.File?.CategoryId ?? f.CategoryId,
                CategoryName = f.File?.Category?.Name ?? f.Category?.Name,
                ParentId = f.ParentId,
                CanDeleteFromWorkflow = deletableIds.Contains(f.Id)
            }).ToList();
        }

        /// <summary>
        /// Soft-deletes a file or journal bulletin entry added to a workflow folder.
        /// WorkflowAddedFilePolicy.CanDeleteAsync is asked first, and a refusal or a missing row
        /// returns false with nothing written. The row is only stamped with DeletedDate and the
        /// user, which is enough for GetCurrentFilesForFolder to stop listing it.
        /// </summary>
        public async Task<bool> DeleteAddedDocumentAsync(
            int workflowFolderId, int fileFolderId, int userId, int unitId
        )
        {
            var allowed = await WorkflowAddedFilePolicy.CanDeleteAsync(
                _dmsDB, workflowFolderId, fileFolderId, userId, unitId
            );
            if (!allowed) return false;

            var fileFolder = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(
                f => f.Id == fileFolderId && (f.FileId != null || f.JournalBulletinId != null)
            );
            if (fileFolder == null) return false;

            fileFolder.DeletedDate = OraRomaniei();
            fileFolder.DeletedByUserId = userId;
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Maps one file-folder row to a SimpleFileDTO, or returns null when the id is unknown.
        /// Folder rows have no FileId and come back with FileId 0, IsDirectory true and the row's
        /// own name. The category is the folder row's, not the file's, unlike in
        /// GetCurrentFilesForFolder.
        /// </summary>
        public async Task<SimpleFileDTO> GetFileInfoByFileFolderId(int fileFolderId)
        {
            var fileFolder = await _dmsDB.DmsFilesFolders
                .Include(ff => ff.File)
                .Include(ff => ff.Category)
                .FirstOrDefaultAsync(ff => ff.Id == fileFolderId);

            if (fileFolder == null)
                return null;

            return new SimpleFileDTO
            {
                FileId = fileFolder.FileId ?? 0,
                FileName = fileFolder.File?.Name ?? fileFolder.Name,
                FileFolderId = fileFolder.Id,
                ParentId = fileFolder.ParentId,
                IsDirectory = !fileFolder.FileId.HasValue,
                OwnerUserId = fileFolder.UserId,
                CategoryId = fileFolder.CategoryId,
                CategoryName = fileFolder.Category?.Name
            };
        }

        // Servicii pentru a verifica dacă un document curent este valid
        public async Task<bool> IsCurrentFileInCategoryAndUnitAsync(int fileId, int categoryId, int unitId)
        {
            // True when any current-version row of the file lies in the unit and either the file
            // or the folder row carries the category.
            return await _dmsDB.DmsFilesFolders
                .AnyAsync(ff => ff.FileId == fileId && ff.IsCurrentVersion == true &&
                                ff.UnitId == unitId && ((ff.File != null && ff.File.CategoryId == categoryId) || ff.CategoryId == categoryId));
        }

        // Adaugă un pas de flux individual (fără grup)
        public async Task<bool> AddIndividualStepAsync(int fileFolderId, int starterUserId, int? departmentId, int? personId, string tags, string comments, List<IndividualAssigneeDTO>? assignees = null, string advancePolicy = "any", bool publicManualResponse = false)
        {
            // Adds template-free manual steps to a file, one row per assignee; any advancePolicy
            // other than "all", null included, is stored as "any". The assignees are first merged
            // with the starter's managed leads and with earlier distributed contributions, then
            // deduplicated. Observed distributed groups need a branch choice in comments unless
            // they hold one user; otherwise false is returned before any write. Each assignee then
            // gets a new row, a declined row or a starter row. Assignments, decline passes and a
            // refresh of reset distributed decisions follow, and one SaveChanges ends the method.
            var normalizedPolicy = advancePolicy == "all" ? "all" : "any";
            // chainIds values are compared with user ids below. A starter id of 0 or less yields
            // none, which also skips the bulk closing.
            var chainIds = starterUserId > 0
                ? await WorkflowSubmissionLink.ManagedLeadsAsync(
                    _dmsDB, starterUserId, departmentId, publicManualResponse, personId)
                : [];
            // With a published handoff, assignees are taken cumulatively and the leads are ensured
            // among them; otherwise the leads are merged into the list. This flag also decides the
            // later branches: when published, no ordinary assignee row is created and nobody is
            // treated as superseded.
            var published = WorkflowSubmissionLink.HasPublishedHandoff(assignees);
            assignees = published
                ? WorkflowSubmissionLink.EnsureLinkedLeadAssignees(
                    WorkflowSubmissionLink.CumulativePublishedAssignees(assignees), chainIds)
                : WorkflowSubmissionLink.MergeLinkedLeadAssignees(chainIds, assignees);
            var handoffUserIds = published
                ? WorkflowSubmissionLink.HandoffUserIds(assignees, chainIds)
                : [];
            // Splits on commas, semicolons, tabs and line breaks, trims, and removes exact
            // duplicates, so entries differing only in case are both kept. Example: "a; b,a\n c"
            // gives a, b, c, later stored as "a, b, c".
            var tagList = (tags ?? "")
                .Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct()
                .ToList();
            var startedAt = OraRomaniei();

            // Earlier manual rows of the file count as contributions unless they were completed as
            // Canceled or DeclinedStep.
            var previousContributions = await _dmsDB.DmsFilesSteps
                .Where(s => s.FileFolderId == fileFolderId && s.ManualStepKey != null
                    && !(s.CompletionDate != null && (s.Status == "Canceled" || s.Status == "DeclinedStep")))
                .ToListAsync();
            var previousContributionsBeforeSubmission = previousContributions
                .Where(s => s.ManualStepKey != WorkflowSubmissionLink.HandoffKey(fileFolderId))
                .ToList();
            // The new rows keep the start time of an earlier contribution. That is the first
            // returned non-handoff row with an entry date, else the first non-handoff row, else
            // the first row, which can then only be a handoff row. If the chosen row has no entry
            // date, the current OraRomaniei time stays.
            var startedRecord = previousContributionsBeforeSubmission
                .FirstOrDefault(s => s.EntryDate.HasValue) ??
                previousContributionsBeforeSubmission.FirstOrDefault() ??
                previousContributions.FirstOrDefault();
            startedAt = startedRecord?.EntryDate ?? startedAt;
            var distributedContributions = previousContributions
                .Where(s => s.DistributedStepGroupId.HasValue).ToList();
            // Loads the assignee rows of the distributed workflows that earlier contributions
            // belong to.
            var distributedAssignees = await _dmsDB.DmsDistributedWorkflowAssignees
                .Where(a => distributedContributions.Select(c => c.DistributedStepGroupId!.Value)
                    .Contains(a.DistributedWorkflowId))
                .ToListAsync();
            var distributedRefreshUsers = new List<int>();
            foreach (var assignee in distributedAssignees)
            {
                // Each uninitialised row is initialised once here. A Returned decision found at
                // that moment is cleared, and the user is queued for the refresh pass near the
                // end.
                if (assignee.IsInitialized != true)
                {
                    assignee.IsInitialized = true;
                    if (assignee.Decision == "Returned")
                    {
                        assignee.Decision = null;
                        assignee.DecisionDate = null;
                        assignee.Comments = null;
                        distributedRefreshUsers.Add(assignee.UserId);
                    }
                }
            }
            // Each earlier distributed contribution re-enters as an assignee, with the options of
            // the first merged assignee of the same group. First throws if no assignee carries
            // that group, and the contribution must have a UserId.
            foreach (var contribution in distributedContributions)
            {
                var generalization = assignees!.First(a =>
                    a.DistributedStepGroupId == contribution.DistributedStepGroupId);
                var starter = new IndividualAssigneeDTO
                {
                    UserId = contribution.UserId!.Value,
                    BypassPermissionValidation = generalization.BypassPermissionValidation,
                    RequireComment = generalization.RequireComment,
                    NeedHelp = generalization.NeedHelp,
                    AllowOthersToAdd = generalization.AllowOthersToAdd,
                    OtherFeedback = generalization.OtherFeedback,
                    DistributedStepGroupId = contribution.DistributedStepGroupId,
                    Required = generalization.Required
                };
                assignees.Add(starter);
            }
            // Keeps one row per workflow and user; the refresh pass reads this list to find a
            // user's workflow.
            distributedAssignees = distributedAssignees
                .GroupBy(a => new { a.DistributedWorkflowId, a.UserId })
                .Select(g => g.First())
                .ToList();
            // Collapses duplicates per user, group and child name. The kept entry is the first one
            // without a group, or else the first required one, so a grouped set with no required
            // entry makes First throw. The three flags are OR-ed over the set. Example: user 5 in
            // group 3, listed once as required without NeedHelp and once as optional with
            // NeedHelp, keeps the required entry with NeedHelp true.
            assignees = assignees
                .GroupBy(a => new { a.UserId, GroupId = a.DistributedStepGroupId, Name = a.ChildDistributedStepName })
                .Select(g => g.First(a => a.DistributedStepGroupId == null || a.Required) with
                {
                    AllowOthersToAdd = g.Any(a => a.AllowOthersToAdd),
                    NeedHelp = g.Any(a => a.NeedHelp),
                    RequireComment = g.Any(a => a.RequireComment)
                })
                .ToList();
            // Schedule defaults come from the starter, the person and the distributed groups.
            // EndDate uses them only on distributed rows, while MaxNumberOfJobs and
            // IntervalValueHours go on every new row.
            var jobScheduleDefaults = await ResolveGeneratedJobScheduleDefaultsAsync(
                starterUserId, personId ?? 0,
                distributedContributions.Select(c => c.DistributedStepGroupId!.Value).ToList());

            var previousStepIds = previousContributions.Select(s => s.Id).ToList();
            // Step groups of the earlier contributions, which are closed in bulk below when a lead
            // chain exists.
            var previousGroups = await _dmsDB.DmsFilesSteps
                .Where(s => previousStepIds.Contains(s.Id))
                .Where(s => s.StepGroupId != null)
                .Select(s => s.StepGroupId!.Value)
                .Distinct()
                .ToListAsync();

            // An observed group (distributed entries that bypass the permission check) with several
            // users and no parsed choice naming it returns false here, before anything is written.
            if (assignees!
                .Where(a => a.DistributedStepGroupId != null && a.BypassPermissionValidation.GetValueOrDefault())
                .GroupBy(a => a.DistributedStepGroupId!.Value)
                .Any(g => g.Select(a => a.UserId).Distinct().Count() > 1
                          && !(TryParseBranchChoice(comments, out var choice) && choice.ParentGroupId == g.Key)))
                return false;

            // ExecuteUpdateAsync runs against the database at once and bypasses the change
            // tracker. These cancellations and group completions stay in effect even if the final
            // SaveChanges fails. The timestamp is UTC, unlike the OraRomaniei values used for other
            // timestamps in this method.
            if (chainIds.Count > 0)
            {
                var reset = DateTime.UtcNow;
                // Only open rows owned by a chain user are canceled; a row without a user matches
                // only if 0 is in chainIds.
                await _dmsDB.DmsFilesSteps
                    .Where(s => s.FileFolderId == fileFolderId && chainIds.Contains(s.UserId ?? 0) && s.Status == "In Progress")
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(f => f.Status, "Canceled")
                        .SetProperty(f => f.CompletionDate, reset));
                if (previousGroups.Count > 0)
                {
                    // The earlier groups are marked completed, with their due date set to the same
                    // UTC moment.
                    await _dmsDB.DmsStepGroups
                        .Where(g => previousGroups.Contains(g.Id))
                        .ExecuteUpdateAsync(g => g
                            .SetProperty(x => x.Status, "completed")
                            .SetProperty(x => x.DueDate, reset));
                }
            }

            // Without a published handoff, every user with an earlier contribution is superseded.
            // A plain assignee who contributed before therefore gets a Declined row instead of a
            // new assignment.
            var superseded = published
                ? new HashSet<int>()
                : [.. handoffUserIds
                    .Concat(previousContributions.Select(s => s.UserId)
                        .Where(userId => userId.HasValue).Select(userId => userId!.Value))
                    .Distinct()];
            // Submitted steps of the file are loaded only when rows may be superseded, for the
            // group cancellation below.
            var previousSubmissions = published
                ? []
                : await _dmsDB.DmsSubmittedSteps.Where(step => step.FileFolderId == fileFolderId).ToListAsync();
            // The scope is built from the final assignee list, with every date argument fixed at
            // 1800-01-01, the same value later given to non-distributed rows' EndDate.
            var identityScope = new IdentityBuilder(
                _dmsDB,
                IdentityBuilder.ResolveScopeFromRequest(
                    new FlowStep(),
                    assignees ?? [],
                    [],
                    new DateTime(1800, 1, 1),
                    new DateTime(1800, 1, 1),
                    new DateTime(1800, 1, 1),
                    new DateTime(1800, 1, 1)));
            // UsersLoaded is set before any DisambiguateAssignmentAsync call below.
            identityScope.UsersLoaded = true;

            // The same FlowStep instance goes to every CreateAssignmentTaskAndNotifyAsync call,
            // and its StepHistory is walked after the assignee loop.
            var steps = new FlowStep();

            // Ordinary assignees are the entries that do not bypass permission checks, the first
            // per user, group and child name. A published handoff creates none.
            var stepAssignees = published ? [] : assignees!
                .Where(a => !a.BypassPermissionValidation.GetValueOrDefault())
                .DistinctBy(a => new { a.UserId, GroupId = a.DistributedStepGroupId, Name = a.ChildDistributedStepName })
                .ToList();
            // Observed entries are merged per user and group, keeping the first required entry
            // with the flags OR-ed; a set with no required entry makes First throw.
            var observedDistributedByUserGroup = assignees!
                .Where(a => a.DistributedStepGroupId != null && a.BypassPermissionValidation.GetValueOrDefault())
                .GroupBy(a => new { a.UserId, a.DistributedStepGroupId })
                .Select(g => g.First(a => a.Required) with
                {
                    AllowOthersToAdd = g.Any(a => a.AllowOthersToAdd),
                    NeedHelp = g.Any(a => a.NeedHelp),
                    RequireComment = g.Any(a => a.RequireComment)
                }).ToList();
            var observedRequiredAssignees = new List<int>();
            var observedGroupIds = new List<int>();
            // Holds the user picked in the last observed group handled; the separate assignment
            // after the loop goes to that user.
            int? chosenChildGroupId = null;
            if (observedDistributedByUserGroup.Count > 0)
            {
                var observedGroups = observedDistributedByUserGroup
                    .GroupBy(a => a.DistributedStepGroupId!.Value);
                foreach (var group in observedGroups)
                {
                    // A parsed choice naming this group picks its user and clears comments; a
                    // group with a single user picks that user.
                    if (TryParseBranchChoice(comments, out var choice) && choice.ParentGroupId == group.Key)
                    {
                        chosenChildGroupId = choice.ChildGroupId;
                        comments = "";
                    }
                    else if (group.Count() > 1)
                    {
                        comments = $"{group.Key}:{string.Join(",", group.Select(a => a.UserId).Order())}";
                        // Such a group already returned false before the bulk updates above, so
                        // nothing is written. Example of the text built: group 12 with users 7 and
                        // 4 gives "12:4,7".
                        return false;
                    }
                    else chosenChildGroupId = group.First().UserId;
                    // ChildGroupId from a choice is matched as a user id, and First throws if no
                    // entry of the group has it.
                    var chosen = group.First(a => a.UserId == chosenChildGroupId);
                    // The chosen entry joins the ordinary assignees; required ones are remembered
                    // for the decline pass after the loop.
                    stepAssignees.Add(chosen);
                    observedGroupIds.Add(group.Key);
                    if (chosen.Required) observedRequiredAssignees.Add(chosen.UserId);
                }
                // Comments are cleared for all new rows once any observed group exists.
                comments = "";
            }
            foreach (var assignee in stepAssignees)
            {
                var assigneeUserId = assignee.UserId;
                // A replica is a required distributed entry. It joins its distributed step group
                // and keeps the call's person.
                var isDistributedReplica = !published && assignee.DistributedStepGroupId != null && assignee.Required;
                // A lead-chain step is a child-named entry for a chain user; like a replica, it is
                // never treated as superseded.
                var isLeadChainStep = !published && assignee.ChildDistributedStepName != null && chainIds.Contains(assigneeUserId);
                // Each request is a row without template or template step, starting In Progress at
                // startedAt. PersonId takes the call's personId for replicas and lead-chain steps,
                // otherwise the assignee's own, defaulting to 0. AllowOthersToAdd is false
                // whenever published. Otherwise it is true from the assignee flag, from a
                // distributed entry whose comments equal the fixed permission message (possible
                // only when no observed group cleared comments), or for one specific starter id.
                // Non-distributed rows get EndDate 1800-01-01.
                var request = new DmsFilesStep
                {
                    FlowTamplateStepId = null,
                    FileFolderId = fileFolderId,
                    FlowTamplateId = null,
                    UserId = assigneeUserId,
                    DmsDepartmentId = departmentId ?? assignee.DepartmentId,
                    DepartmentLevelId = personId ?? assignee.PersonId,
                    BypassPermissionValidation = assignee.BypassPermissionValidation.GetValueOrDefault(),
                    EntryDate = startedAt,
                    Status = "In Progress",
                    Tags = tagList.Count > 0 ? string.Join(", ", tagList) : null,
                    Comments = comments,
                    PersonId = (isDistributedReplica || isLeadChainStep) ? personId ?? assignee.PersonId : assignee.PersonId.GetValueOrDefault(),
                    AdvancePolicy = normalizedPolicy,
                    RequireComment = assignee.RequireComment || publicManualResponse,
                    AllowOthersToAdd = !published &&
                        (assignee.AllowOthersToAdd ||
                         (assignee.DistributedStepGroupId != null &&
                          string.Equals(comments, "You don't have permission to respond",
                              StringComparison.OrdinalIgnoreCase)) ||
                         starterUserId == 1097),
                    NeedHelp = assignee.NeedHelp,
                    ManualStepKey = WorkflowSubmissionLink.EffectiveManualStepKey(
                        published, previousContributions, assignee, fileFolderId, startedAt),
                    OtherFeedback = string.IsNullOrWhiteSpace(assignee.OtherFeedback) ? null : assignee.OtherFeedback.Trim(),
                    // A replica joins the step group of its distributed group.
                    StepGroupId = isDistributedReplica ? assignee.DistributedStepGroupId : null,
                    EndDate = assignee.DistributedStepGroupId == null
                        ? new DateTime(1800, 1, 1)
                        : jobScheduleDefaults.EndDate,
                    MaxNumberOfJobs = jobScheduleDefaults.MaxNumberOfJobs,
                    IntervalValueHours = jobScheduleDefaults.IntervalValueHours,
                };

                // With a published handoff, only entries chosen from observed groups reach this
                // point. The row is reassigned to the starter with the call's department and
                // person, then passed to DisambiguateAssignmentAsync.
                if (published)
                {
                    request.UserId = starterUserId;
                    request.DmsDepartmentId = departmentId;
                    request.DepartmentLevelId = personId;
                    request.PersonId = personId;
                    request.AllowOthersToAdd = true;
                    await identityScope.DisambiguateAssignmentAsync(request);
                }

                // A superseded user still gets a row, stored as Declined with a UTC completion
                // time, and gets no assignment task.
                if (!isDistributedReplica && !isLeadChainStep && superseded.Contains(assigneeUserId))
                {
                    request.Status = "Declined";
                    request.CompletionDate = DateTime.UtcNow;
                    _dmsDB.DmsFilesSteps.Add(request);
                    // The group is the request's own, else the first group among that user's
                    // earlier contributions. FirstOrDefault gives 0 when there is none, which
                    // skips the cancellation.
                    var superseededGroup = request.StepGroupId ?? previousContributions
                        .Where(s => s.UserId == assigneeUserId && s.StepGroupId != null)
                        .Select(s => s.StepGroupId!.Value).FirstOrDefault();
                    if (superseededGroup > 0)
                    {
                        CancelGroupForFilesAndSubmittedSteps(
                            superseededGroup, request, previousSubmissions,
                            completionDate: request.CompletionDate);
                        // This update runs at once, outside SaveChanges, and touches only the
                        // user's assignee rows in that group that have no decision yet.
                        await _dmsDB.DmsStepGroupAssignees
                            .Where(a => a.StepGroupId == superseededGroup &&
                                        a.UserId == request.UserId && a.Decision == null)
                            .ExecuteUpdateAsync(setters => setters
                                .SetProperty(a => a.Decision, "Returned")
                                .SetProperty(a => a.DecisionDate, request.CompletionDate));
                    }
                    continue;
                }

                _dmsDB.DmsFilesSteps.Add(request);
                // Assignment tasks are made only for rows that do not bypass permission checks and
                // have an empty Commentt3; UserId was set above, so Value is present.
                if (request.BypassPermissionValidation == false && string.IsNullOrEmpty(request.Commentt3))
                {
                    var stepGroupIds = request.StepGroupId != null ? new List<int> { request.StepGroupId.Value } : new List<int>();
                    await CreateAssignmentTaskAndNotifyAsync(steps, request, fileFolderId, request.UserId.Value, request.ManualStepKey, stepGroupIds);
                }
            }

            // The chosen user gets a separate manual-action assignment. A new key separates it
            // from keys built in other calls.
            if (chosenChildGroupId is int observedChildGroupId)
            {
                await CreateAssignmentTaskAndNotifyAsync(steps, new DmsFilesStep
                {
                    FileFolderId = fileFolderId,
                    UserId = chosenChildGroupId.Value,
                    DmsDepartmentId = departmentId,
                    DepartmentLevelId = personId,
                    PersonId = personId,
                    EntryDate = startedAt,
                    Status = "In Progress",
                    RequireComment = publicManualResponse,
                    ManualStepKey = Guid.NewGuid()
                }, fileFolderId, chosenChildGroupId.Value, null, observedGroupIds);
            }
            // Required observed users other than the chosen one are advanced with a decline
            // message. Example: required users 4 and 9 with 4 chosen advance only 9; with no
            // choice both advance, each passing its own id.
            var careless = chosenChildGroupId is int chosenId
                ? observedRequiredAssignees.Where(id => id != chosenId)
                : observedRequiredAssignees;
            foreach (var userId in careless.Distinct())
            {
                await AdvanceTypicalUserAssignmentsAsync(fileFolderId, chosenChildGroupId ?? userId, userId,
                    "Target completed; declined by the original decision.", includeCurrentFolder: true);
            }
            // Each request in StepHistory that does not bypass permission checks and has an empty
            // Commentt3 gets an assignment as well.
            foreach (var request in steps.StepHistory)
            {
                if (request.BypassPermissionValidation == false && string.IsNullOrEmpty(request.Commentt3))
                    await CreateAssignmentTaskAndNotifyAsync(steps, request, fileFolderId, request.UserId.Value, request.ManualStepKey);
            }
            // Runs only when some distributed decision was reset from Returned.
            if (distributedRefreshUsers.Count > 0)
            {
                // Staged rows and reset decisions are saved before the refresh helpers are called.
                await _dmsDB.Instance.SaveChangesAsync();
                var refreshGroups = distributedContributions.Select(c => c.DistributedStepGroupId!.Value).ToList();
                foreach (var refreshedUserId in distributedRefreshUsers.Distinct())
                {
                    // The user came from distributedAssignees, so First finds the user's workflow.
                    var distributedGroupId = distributedAssignees
                        .First(a => a.UserId == refreshedUserId).DistributedWorkflowId;
                    // Assignee rows are searched with the distributed workflow id as the step
                    // group id. The disable, decide and advance calls run only when a required row
                    // exists.
                    var obligatoryAssignee = await _dmsDB.DmsStepGroupAssignees
                        .FirstOrDefaultAsync(a => a.StepGroupId == distributedGroupId && a.Required);
                    if (obligatoryAssignee != null)
                    {
                        var (directoryId, documentName) = await GetUnitAndNameForFolderAsync(fileFolderId);
                        var attributions = await GetRequiredAttributionsAsync([distributedGroupId], refreshedUserId);
                        await DisableRequiredDistributedStepsAsync(refreshGroups);
                        await DecideMissedRequiredReplicasAsync(fileFolderId, documentName, directoryId);
                        // Attributions in other distributed groups are advanced with the decline
                        // message, using the start time as the completion date.
                        foreach (var attribution in attributions.Where(a => a.DistributedStepGroupId != distributedGroupId))
                        {
                            await AdvanceTypicalUserAssignmentsAsync(attribution.FileFolderId,
                                attribution.FileFolderId, attribution.UserId,
                                "Target completed; declined by the original decision.", includeCurrentFolder: true, completionDate: startedAt);
                        }
                    }
                    // A matching contribution exists because the assignee rows were loaded by
                    // these group ids.
                    var parentFileFolderId = distributedContributions
                        .First(c => c.DistributedStepGroupId == distributedGroupId).FileFolderId;
                    // The refreshed user gets a new manual-action assignment, with a fresh key, on
                    // the parent file folder.
                    await CreateAssignmentTaskAndNotifyAsync(steps, new DmsFilesStep
                    {
                        FileFolderId = parentFileFolderId,
                        UserId = refreshedUserId,
                        DepartmentLevelId = personId,
                        PersonId = personId,
                        EntryDate = startedAt,
                        Status = "In Progress",
                        RequireComment = publicManualResponse,
                        ManualStepKey = Guid.NewGuid()
                    }, parentFileFolderId, refreshedUserId, null, [distributedGroupId]);
                }
            }

            // The final save persists every staged row, including the initialisation flags set on
            // the distributed assignee rows.
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Maps a file-folder row to a WorkflowFileDTO, or returns null when the row is missing or
        /// has neither a file nor a journal bulletin. A journal bulletin row is returned as a PDF
        /// produced by JournalBulletinPdfConverter, with fixed category text. A file row needs
        /// userCanAccessFileAsync to allow the user, and null is returned otherwise.
        /// </summary>
        public async Task<WorkflowFileDTO> GetWorkflowFileByFolderIdAsync(int fileFolderId, int userId)
        {
            // Map from File type to WorkflowFile DTO type
            var fileFolder = await _dmsDB.DmsFilesFolders
                .Include(ff => ff.File)
                    .ThenInclude(f => f.Category)
                .Include(ff => ff.File)
                    .ThenInclude(f => f.FileExtensionNavigation)
                .Include(ff => ff.File)
                    .ThenInclude(f => f.TipAccesNavigation)
                .Include(ff => ff.File)
                    .ThenInclude(f => f.Supplier)
                .Include(ff => ff.Category)
                .Include(ff => ff.JournalBulletin)
                .FirstOrDefaultAsync(ff => ff.Id == fileFolderId && (ff.FileId != null || ff.JournalBulletinId != null));
            if (fileFolder == null)
                return null;

            if (fileFolder.JournalBulletinId != null)
            {
                var jb = fileFolder.JournalBulletin;
                var jbPath = "";
                if (jb != null)
                {
                    var jbConverter = new LandeLor.FileConverters.JournalBulletinPdfConverter();
                    // EnsureGenerated receives unit 0 when the row has no unit, and the path falls
                    // back to empty when no relative path is found.
                    var (fullPath, _) = jbConverter.EnsureGenerated(jb, fileFolder.UnitId ?? 0);
                    jbPath = jbConverter.RelativePathFrom(fullPath) ?? "";
                }

                return new WorkflowFileDTO
                {
                    FileId = 0,
                    FileName = jb?.Name ?? fileFolder.Name,
                    FilePath = jbPath!,
                    FileType = "pdf",
                    Size = fileFolder.File?.Size ?? 0,
                    CategoryId = null,
                    CategoryName = "Documente Oficiale",
                    IsCurrentVersion = fileFolder.IsCurrentVersion ?? false,
                    ParentId = fileFolder.ParentId,
                    AddDate = fileFolder.EntryDate ?? DateTime.Now,
                    UserId = fileFolder.UserId,
                    FromFileLocker = false,
                    OriginalFileName = jb?.Name ?? fileFolder.Name,
                    BlockDigitalSignature = null,
                    BlockActions = false,
                    DownloadedFile = false,
                    IsNotSearchable = fileFolder.File?.IsNotSearchable ?? false,
                    ImportantInformations = fileFolder.ImportantInformations,
                    ProtocolNumber = fileFolder.ProtocolNumber,
                    ProtocolDate = fileFolder.ProtocolDate,
                    AddByUserId = fileFolder.AddByUserId,
                    CategoryExtendedDocumentFormJson = null,
                    TargetUnitId = fileFolder.TargetUnitId,
                    TargetUnitName = null,
                    NeedOCR = false,
                    FilesFolderId = fileFolder.Id,
                    JournalBulletinId = fileFolder.JournalBulletinId,
                    UnitId = fileFolder.UnitId ?? 0
                };
            }

            if (fileFolder.FileId == null)
                return null;

            var allowed = await userCanAccessFileAsync(fileFolderId, userId);
            if (!allowed)
                return null;
            // The directory is asked for the calling user only, and that name is stored in
            // CreatedByUserName.
            var usersList = await _authDirectory.GetUsersAsync(new DirectoryQuery
                { IncludeInactive = true, Ids = [userId] });
            var username = usersList.FirstOrDefault()?.UserName;
            // File rows with extension value 1 whose PdfDownloadProcessing satisfies
            // PdfDownloadChainPolicy.HasProcessingForPublicView are served from the folder row's
            // FilePath instead of the file's own path.
            var willOpenCachedPdf = fileFolder.File?.FileExtension == 1
                && PdfDownloadChainPolicy.HasProcessingForPublicView(
                    fileFolder.File?.PdfDownloadProcessing);

            // ProtocolNumber gets the supplier abbreviation appended after a space when a supplier
            // exists; for example "120" and "ABC" give "120 ABC".
            var dto = new WorkflowFileDTO
            {
                FileId = fileFolder.FileId.Value,
                FileName = fileFolder.File.Name,
                FilePath = willOpenCachedPdf
                    ? fileFolder.FilePath!
                    : fileFolder.File.FilePath!,
                FileType = fileFolder.File.FileExtensionNavigation?.Name ?? "",
                Size = fileFolder.File.Size,
                CategoryId = fileFolder.File.CategoryId,
                CategoryName = fileFolder.File.Category?.Name ?? "",
                IsCurrentVersion = fileFolder.IsCurrentVersion ?? false,
                ParentId = fileFolder.ParentId,
                AddDate = fileFolder.EntryDate ?? DateTime.Now,
                UserId = fileFolder.UserId,
                FromFileLocker = false,
                OriginalFileName = fileFolder.File.Name,
                BlockDigitalSignature = null,
                BlockActions = false,
                DownloadedFile = false,
                IsNotSearchable = fileFolder.File.IsNotSearchable ?? false,
                ImportantInformations = fileFolder.ImportantInformations,
                ProtocolNumber = fileFolder.File?.Supplier != null ? $"{fileFolder.ProtocolNumber} {fileFolder.File.Supplier.Abbreviation}" : fileFolder.ProtocolNumber,
                ProtocolDate = fileFolder.ProtocolDate,
                AddByUserId = fileFolder.AddByUserId,
                CategoryExtendedDocumentFormJson = fileFolder.File.Category?.ExtendedDocumentFormJson,
                TargetUnitId = fileFolder.TargetUnitId,
                TargetUnitName = null,
                NeedOCR = fileFolder.NeedOCR,
                FilesFolderId = fileFolder.Id
            };
            dto.CreatedByUserName = username;
            dto.ConfidentialityLevel = fileFolder.File.TipAccesNavigation?.Name;
            dto.UnitId = fileFolder.UnitId ?? 0;
            return dto;
        }

        /// <summary>
        /// Moves one in-progress row of the old file folder to the new one and saves, returning
        /// false when none is open. Only that one row moves even when several are in progress, and
        /// the query sets no order to choose it.
        /// </summary>
        public async Task<bool> UpdateFileFolderIdInCurrentStep(int oldFileFolderId, int newFileFolderId)
        {
            var currentStep = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.FileFolderId == oldFileFolderId && fs.Status == "In Progress")
                .FirstOrDefaultAsync();

            if (currentStep == null)
                return false;

            currentStep.FileFolderId = newFileFolderId;
            await _dmsDB.Instance.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Gets the Leader of a specific Department.
        /// </summary>
        public async Task<DMSPersonDTO?> GetDepartmentLeader(int departmentId)
        {
            // The leader is the first user in the department's unit flagged IsLeader for this
            // department. An int FirstOrDefault gives 0 when none matches, which is read as no
            // leader. The name then comes from UsersViews, and the result is null if the user is
            // absent there.
            var unitId = await DirectoryUnitForDepartmentAsync(departmentId);
            var assignments = await _authDirectory.GetUserDepartmentsAsync(unitId);
            var leaderUserId = assignments
                .Where(ud => ud.DepartmentId == departmentId && (ud.IsLeader ?? false))
                .Select(ud => ud.UserId)
                .FirstOrDefault();
            if (leaderUserId == 0) return null;

            return await _dmsDB.UsersViews
                .Where(u => u.Id == leaderUserId)
                .Select(u => new DMSPersonDTO
                {
                    Id = (int)u.Id,
                    UserName = u.UserName
                })
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the current time converted from UTC to the Europe/Bucharest zone, daylight
        /// saving included. Most stamps in this service use it, while a few bulk updates in
        /// AddIndividualStepAsync and the history's due-date test use UTC.
        /// </summary>
        private DateTime OraRomaniei()
        {
            var timeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
        }

    }
}
