/*
 * Builds the dashboard step history for a file or folder by first gathering every file-folder id
 * that shares its history, then loading their workflow steps in entry-date order. Template-step
 * assignees, group assignees (all, still pending, decided), user names and tag colors are each
 * fetched in one batched query and keyed by id or name. These lookups are handed to
 * StepHistoryBuilder, which turns each ordered step into a WorkflowStepHistoryDTO. A missing item,
 * a file without a version row, or no steps at all each return an empty list instead of null.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<List<WorkflowStepHistoryDTO>> GetFlowStepsHistory(int fileFolderId)
        {
            // An unknown id ends the method here, before any other query runs.
            var item = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(ff => ff.Id == fileFolderId);
			if (item == null)
				return new List<WorkflowStepHistoryDTO>();


			var fileFolderIds = new List<int>();

			if (item.FileId != null)
			{
				// Only the first version row for this file-folder is read; its VersionId then
				// selects every file-folder in the same version group, so the history of all
				// versions is merged.
				var version = await _dmsDB.DmsFileVersions.FirstOrDefaultAsync(v => v.FileFolderId == fileFolderId);
				if (version == null)
					return new List<WorkflowStepHistoryDTO>();

				// A null VersionId becomes 0, so the next query then matches rows whose VersionId
				// is 0.
				int versionId = version.VersionId.GetValueOrDefault();

				fileFolderIds = await _dmsDB.DmsFileVersions
					.Where(v => v.VersionId == versionId && v.FileFolderId != null)
					.Select(v => v.FileFolderId.Value)
					.ToListAsync();
			}
			else
			{
				// Rows without a FileId use only their own id.
				fileFolderIds.Add(fileFolderId);
			}

			// 1) الخطوات + قالب الخطوة
			var steps = await _dmsDB.DmsFilesSteps
				.Include(fs => fs.FlowTamplateStep)
				.Where(fs => fileFolderIds.Contains(fs.FileFolderId))
				.OrderBy(fs => fs.EntryDate)
				.ToListAsync();

			// Returning here skips all later lookups when the item has no steps.
			if (steps.Count == 0) return new List<WorkflowStepHistoryDTO>();

			// Initiator = عنده Started و CompletionDate != null
			var initStep = steps.FirstOrDefault(s => s.Status == "Started" && s.CompletionDate != null);

			// ترتيب العرض: Initiator أولاً ثم الباقي كما هو (Sequential/Parallel الخ)
			var orderedSteps = new List<DmsFilesStep>();
			// Only the first Started step that has a CompletionDate is shown, and it is placed
			// first.
			if (initStep != null) orderedSteps.Add(initStep);

			// Every Started step is filtered out here, so Started steps without a CompletionDate,
			// and any second completed one, do not appear at all.
			var rest = steps.Where(s => s.Status != "Started").ToList();
			orderedSteps.AddRange(rest);

			// 2) Initiator userId
			var initiatorId = await GetInitiatorUserIdAsync(fileFolderId);

			// 3) مجموعات التفويضات لكل flowTamplateStepId (من الخطوات الحالية)
			var stepIds = orderedSteps.Select(s => s.FlowTamplateStepId).Distinct().ToList();

			// Assignees with a null PersonId are dropped; template steps with no remaining
			// assignee get no key in planByStep.
			var planRaw = await _dmsDB.DmsFlowTamplateStepAssignees
				.Where(a => stepIds.Contains(a.FlowTamplateStepId) && a.PersonId != null)
				.Select(a => new
				{
					a.FlowTamplateStepId,
					PersonId = a.PersonId.Value
				})
				.ToListAsync();

			var planByStep = planRaw
				.GroupBy(a => a.FlowTamplateStepId)
				.ToDictionary(g => g.Key, g => g.Select(x => x.PersonId).Distinct().ToList());

			// ✅ 4) مجموعات Group steps (فقط للي عليها DmsFilesStep.StepGroupId)
			var groupIds = orderedSteps
				.Where(s => s.StepGroupId != null)
				.Select(s => s.StepGroupId!.Value)
				.Distinct()
				.ToList();

			Dictionary<int, List<int>> allByGroup;
			// With no group ids the query is skipped and the builder receives an empty dictionary.
			if (groupIds.Count == 0)
			{
				allByGroup = new Dictionary<int, List<int>>();
			}
			else
			{
				// Holds every assignee of each group whatever its Decision; the pending query
				// below keeps only those with a null Decision.
				var groupAssigneesRaw = await _dmsDB.DmsStepGroupAssignees
					.Where(a => groupIds.Contains(a.StepGroupId))
					.Select(a => new
					{
						a.StepGroupId,
						a.UserId
					})
					.ToListAsync();

				allByGroup = groupAssigneesRaw
					.GroupBy(x => x.StepGroupId)
					.ToDictionary(g => g.Key, g => g.Select(x => x.UserId).Distinct().ToList());
			}


			// CURRENT (Pending)

			Dictionary<int, List<int>> pendingByGroup;
			// Same short-cut as the all-assignees lookup when no step has a group.
			if (groupIds.Count == 0)
			{
				pendingByGroup = new Dictionary<int, List<int>>();
			}
			else
			{
				// A user with several rows in one group is listed once because of the Distinct per
				// group.
				var pendingRaw = await _dmsDB.DmsStepGroupAssignees
					.Where(a => groupIds.Contains(a.StepGroupId) && a.Decision == null)
					.Select(a => new
					{
						a.StepGroupId,
						a.UserId
					})
					.ToListAsync();

				pendingByGroup = pendingRaw
					.GroupBy(x => x.StepGroupId)
					.ToDictionary(g => g.Key, g => g.Select(x => x.UserId).Distinct().ToList());
			}

			// ✅ NEW: DECISION DETAILS (Approved/Rejected + comments)
			var decisions = await _dmsDB.DmsStepGroupAssignees
				.Where(a => groupIds.Contains(a.StepGroupId) && a.Decision != null)
				.OrderBy(a => a.DecisionDate)
				.ThenBy(a => a.Id)
				.Select(a => new StepGroupDecisionRow(a.Id, a.StepGroupId, a.UserId, a.DecisionDate, a.Decision, a.Comments))
				.ToListAsync();
			// decisionsByGroup => dict[groupId] = list of userIds (معتمدين/مرفوضين)
			var completedByGroup = decisions
				.GroupBy(a => a.StepGroupId)
				.ToDictionary(
					g => g.Key,
					g => g.Select(a => a.UserId).Distinct().ToList()
				);

			// commentsByGroup => dict[groupId] = List<(UserId, Decision, Comments, Date)>
			var commentsByGroup = decisions
				.Where(a => !string.IsNullOrWhiteSpace(a.Comments))
				.GroupBy(a => a.StepGroupId)
				.ToDictionary(
					g => g.Key,
					g => g.ToList()
				);

			// -------------------------
			// ✅ NEW: USERS FOR NAMES DICTIONARY
			// -------------------------
			var userIdsForNames = new HashSet<int>();

			// Initiator
			if (initiatorId != null)
				userIdsForNames.Add(initiatorId.Value);

			// users from step UserId
			foreach (var s in orderedSteps)
				if (s.UserId.HasValue)
					userIdsForNames.Add(s.UserId.Value);

			// users from step tamplate PersonId (Field القديم)
			foreach (var s in orderedSteps)
				if (s.FlowTamplateStep != null && s.FlowTamplateStep.PersonId.HasValue)
					userIdsForNames.Add(s.FlowTamplateStep.PersonId.Value);

			// users from assigned to person
			foreach (var kv in planByStep.Values)
				foreach (var uid in kv)
					userIdsForNames.Add(uid);

			// “users for decisions” (للـ approvals aggregated per group)
			foreach (var kv in allByGroup.Values)
				foreach (var uid in kv)
					userIdsForNames.Add(uid);

			// ✅ Load UsersView names in ONE query
            var users = await _dmsDB.UsersViews
				.Where(u => u.Id != null && userIdsForNames.Contains(u.Id.Value))
				.ToDictionaryAsync(u => u.Id!.Value, u => u.UserName ?? "-");
            // -------------------------
            // ✅ NEW: initiatorName fallback if assigned user is null
            // -------------------------
            var initiatorName = "-";
            // If the initiator is unknown or has no UsersView row, the displayed name stays "-".
            if (initiatorId != null && users.TryGetValue(initiatorId.Value, out var initName))
                initiatorName = initName;

            // -------------------------
            // ✅ NEW: COLORS (Tags)
            //   - بناخذ أسماء التاقات المستخدمة في الخطوات الظاهرة
            //   - نجيب لونها من DmsFileTag
            // -------------------------
            var allTagNames = orderedSteps
				.SelectMany(s => SplitTags(s.Tags))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Case-insensitive, so a step tagged "urgent" finds the color stored for "Urgent".
			var effectiveTagColorByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			// No tag names means no query, and every tag lookup in the builder misses.
			if (allTagNames.Count > 0)
			{
				var tagRows = await _dmsDB.DmsFileTags
					.Where(t => allTagNames.Contains(t.Name))
					.Select(t => new { t.Name, t.Color })
					.ToListAsync();

				// When several tag rows share a name apart from case, the first row returned
				// supplies the color.
				effectiveTagColorByName = tagRows
					.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
					.ToDictionary(g => g.Key,
								  g => g.First().Color,
								  StringComparer.OrdinalIgnoreCase);
			}

            var tagColorByName = effectiveTagColorByName;

            // 5) بناء النتيجة بصيغة الداشبورد
            var builder = new StepHistoryBuilder { initStep = initStep, initiatorId = initiatorId, initiatorName = initiatorName, users = users, planByStep = planByStep, allByGroup = allByGroup, pendingByGroup = pendingByGroup, completedByGroup = completedByGroup, commentsByGroup = commentsByGroup, decisions = decisions, tagColorByName = tagColorByName };
            // One builder instance serves every step; the output keeps the orderedSteps order, so
            // the initiator step comes first when present.
            List<WorkflowStepHistoryDTO> result = orderedSteps.Select(s => builder.BuildStepHistory(s)).ToList();

            return result;
        }
    }
}
