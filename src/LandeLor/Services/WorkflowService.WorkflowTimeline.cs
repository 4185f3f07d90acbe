/*
 * Builds a display timeline for one file or folder entry by laying recorded workflow history over
 * the ordered steps of a workflow template. It loads the entry, widens a file entry to every entry
 * that shares its version id, and reads their step history. The template comes from the earliest
 * history row, and the newest open row marks the current position. Template assignees, step-group
 * members and user names are then loaded in bulk, and each template step becomes one DTO.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService: IWorkFlowService
    {
        public async Task<List<WorkflowStepPreviewDTO>> GetWorkflowTimelineAsync(int fileFolderId)
        {
            // A missing entry yields an empty list rather than an exception.
            var fileFolder = await _dmsDB.DmsFilesFolders
                .FirstOrDefaultAsync(ff => ff.Id == fileFolderId);

            if (fileFolder == null)
                return new List<WorkflowStepPreviewDTO>();

            // Collect all FileFolderIds so we only see steps for the current folder's version chain
            var fileFolderIds = new List<int>();
            // A non-null FileId sends the lookup through the version table, so history recorded on
            // other entries of the same version is included.
            if (fileFolder.FileId != null)
            {
                var fileHead = await _dmsDB.DmsFileVersions
                    .FirstOrDefaultAsync(v => v.FileFolderId == fileFolderId);
                if (fileHead == null)
                    return new List<WorkflowStepPreviewDTO>();

                // A null VersionId becomes 0, so the query then matches only rows whose VersionId
                // equals 0.
                var versionId = fileHead.VersionId.GetValueOrDefault();
                fileFolderIds = await _dmsDB.DmsFileVersions
                    .Where(v => v.VersionId == versionId && v.FileFolderId.HasValue)
                    .Select(v => v.FileFolderId!.Value)
                    .ToListAsync();
            }
            else
            {
                // A folder, or any entry without FileId, contributes only its own id.
                fileFolderIds.Add(fileFolderId);
            }

            var steps = await _dmsDB.DmsFilesSteps
                .Include(fs => fs.FlowTamplateStep)
                .Where(fs => fileFolderIds.Contains(fs.FileFolderId) && fs.Status != "Started")
                .OrderBy(fs => fs.EntryDate)
                .ToListAsync();

            // Only the earliest row's template is used. History for steps of any other template
            // never matches a template step below, and an empty history returns an empty list.
            var templateId = steps.FirstOrDefault()?.FlowTamplateStep?.FlowTamplateId;
            if (templateId == null)
                return new List<WorkflowStepPreviewDTO>();

            // Sorting by Id after OrderIndex keeps steps with equal OrderIndex in a stable order.
            var templateSteps = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == templateId.Value)
                .OrderBy(s => s.OrderIndex)
                .ThenBy(s => s.Id)
                .ToListAsync();

            // Latest history entry per template step
            var historyByStep = steps
                .GroupBy(h => h.FlowTamplateStepId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.EntryDate).First());

            // Current step determination
            var currentOpenStep = steps.Where(h => h.CompletionDate == null).OrderByDescending(h => h.EntryDate).FirstOrDefault();
            int? currentOrderIndex = null;
            if (currentOpenStep != null)
            {
                var currentTemplateStep = templateSteps.FirstOrDefault(s => s.Id == currentOpenStep.FlowTamplateStepId);
                if (currentTemplateStep != null)
                    currentOrderIndex = currentTemplateStep.OrderIndex;
            }

            var stepIds = templateSteps.Select(s => s.Id).ToList();

            // Fetch assignees for these template steps
            var assigneesRaw = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => stepIds.Contains(a.FlowTamplateStepId) && a.PersonId != null)
                .Select(a => new { a.FlowTamplateStepId, PersonId = a.PersonId!.Value })
                .ToListAsync();

            // Distinct removes repeated person ids for a step, so a name is not listed twice.
            var assigneesByStep = assigneesRaw
                .GroupBy(a => a.FlowTamplateStepId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.PersonId).Distinct().ToList());

            // Group ids come only from each step's latest history row, so groups from earlier
            // passes are not loaded.
            var groupIds = historyByStep.Values
                .Where(h => h.StepGroupId.HasValue)
                .Select(h => h.StepGroupId!.Value)
                .Distinct()
                .ToList();

            // The dictionary stays empty when there are no groups, which skips the query.
            Dictionary<int, List<int>> groupUsersByGroupId = new();
            if (groupIds.Count > 0)
            {
                var groupUsersRaw = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => groupIds.Contains(a.StepGroupId))
                    .Select(a => new { a.StepGroupId, a.UserId })
                    .ToListAsync();

                groupUsersByGroupId = groupUsersRaw
                    .GroupBy(x => x.StepGroupId)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.UserId).Distinct().ToList());
            }

            var approvedAssignees = await _dmsDB.DmsStepGroupAssignees
                .Where(a => groupIds.Contains(a.StepGroupId) && a.Decision == "Approved")
                .Select(a => new { a.StepGroupId, a.UserId })
                .ToListAsync();

            // Group members without a decision yet, by StepGroupId
            var groupApprovalByGroupId = new Dictionary<int, List<int>>();
            if (groupIds.Count > 0)
            {
                // These are group members whose Decision is still null.
                var groupApprovalRows = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => groupIds.Contains(a.StepGroupId) && a.Decision == null)
                    .Select(a => new { a.StepGroupId, a.UserId })
                    .ToListAsync();
                groupApprovalByGroupId = groupApprovalRows
                    .GroupBy(x => x.StepGroupId)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.UserId).Distinct().ToList());
            }

            // Every id that any branch below might display is gathered here, so all names resolve
            // in one query.
            var userIdsForNames = new HashSet<int>();
            foreach (var s in templateSteps)
                if (s.PersonId.HasValue) userIdsForNames.Add(s.PersonId.Value);
            foreach (var list in assigneesByStep.Values)
                foreach (var id in list) userIdsForNames.Add(id);
            foreach (var list in groupUsersByGroupId.Values)
                foreach (var id in list) userIdsForNames.Add(id);
            foreach (var id in historyByStep.Values.Where(h => h.UserId != null).Select(h => h.UserId!.Value))
                userIdsForNames.Add(id);
            // A null UserName is stored as "-".
            var users = await _dmsDB.UsersViews
                .Where(u => u.Id != null && userIdsForNames.Contains(u.Id.Value))
                .ToDictionaryAsync(u => u.Id!.Value, u => u.UserName ?? "-");

          
            var timeline = new List<WorkflowStepPreviewDTO>();

            foreach (var step in templateSteps)
            {
                // h stays null for template steps that have no recorded history.
                historyByStep.TryGetValue(step.Id, out var h);

                // Only steps ordered strictly before the current one count as executed. With
                // current index 3, steps 1 and 2 are executed, while 3 and 4 are not.
                bool isExecutedStep = currentOrderIndex == null || step.OrderIndex < currentOrderIndex.Value;

                List<int> personIds = new();
                // A step handled by a group shows undecided members while it is "In Progress", and
                // otherwise all members. If neither list exists, it shows nobody and does not fall
                // back to template assignees.
                if (h?.StepGroupId != null)
                {
                    // In progress: group members without a decision, otherwise all group members
                    if (h.Status == "In Progress" && groupApprovalByGroupId.TryGetValue(h.StepGroupId.Value, out var approvedInGroup) && approvedInGroup.Count > 0)
                        personIds = approvedInGroup;
                    else if (groupUsersByGroupId.TryGetValue(h.StepGroupId.Value, out var usersInGroup) && usersInGroup.Count > 0)
                        personIds = usersInGroup;
                }
                else if (h != null && h.Status == "In Progress" && h.UserId.HasValue)
                {
                    // A single-user step in progress shows the user who holds it.
                    personIds = new List<int> { h.UserId.Value };
                }
                else
                {
                    // Steps without history, or not in progress, fall back to template assignees,
                    // then to the template's own PersonId.
                    if (assigneesByStep.TryGetValue(step.Id, out var fromAssignees) && fromAssignees.Count > 0)
                        personIds = fromAssignees;
                    else if (step.PersonId != null)
                        personIds = new List<int> { step.PersonId.Value };
                }

                // An unknown id prints as its number, so ids 7 and 9 with only 7 named "x" give
                // "x, 9".
                string personName = personIds.Count > 0
                    ? string.Join(", ", personIds.Select(id => users.TryGetValue(id, out var n) ? n : id.ToString()))
                    : "-";

                // A completion date is shown only for executed steps, so the current and later
                // steps show none even when an older history row has one.
                DateTime? completion = isExecutedStep ? h?.CompletionDate : null;

                DateTime? entryDate = h?.EntryDate;

                // External signing steps get a fixed label as the name, but AssignedPersons still
                // lists the resolved ids.
                timeline.Add(new WorkflowStepPreviewDTO
                {
                    StepId = step.Id,
                    StepName = step.Name ?? "-",
                    StepType = step.StepType ?? "-",
                    AssignedPersonName = step.StepType == ExternalSigningType? "Utilizator extern" : personName,
                    AssignedPersons = personIds.Select(id => new WorkflowAssignedPersonDTO
                    {
                        PersonId = id,
                        PersonName = users.TryGetValue(id, out var n) ? n : id.ToString()
                    }).ToList(),
                    IsExecuted = isExecutedStep,
                    EntryDate = entryDate,
                    CompletionDate = completion,
                    Operations = step.Observations ?? "-"
                });
            }

            // The list follows template order, one entry per template step, whether or not that
            // step has history.
            return timeline;
        }
    }
}
