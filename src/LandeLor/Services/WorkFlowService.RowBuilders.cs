/*
 * Private helpers for the workflow service: they fingerprint tracked rows so templates can be
 * compared, resolve send-workflow targets into user ids, map templates to DTOs, build step rows
 * from DTOs or loose JSON, and refuse a send-back from a first step. Step rows are built detached;
 * ReplaceRowsAsync removes the old rows and queues the new ones, but nothing here saves the
 * context, so every change is persisted only when the caller saves it. Each JSON builder fills in
 * defaults for missing properties, so partial payloads still give complete rows.
 */
using System.Text.Json;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using LandeLor.Authenticator;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        #region Backup
        // Serializes the current values of a tracked row, with properties ordered by name.
        private string SerializeRow(object row) => JsonSerializer.Serialize(
            _dmsDB.Instance.Entry(row).CurrentValues.Properties
                .OrderBy(p => p.Name)
                .ToDictionary(p => p.Name, p => _dmsDB.Instance.Entry(row).Property(p.Name).CurrentValue));

        // A template together with its steps (ordered by Id), as one comparable string.
        private string TemplateSignature(KeyValuePair<int, DmsFlowTamplate> entry, Dictionary<int, List<DmsFlowTamplateStep>> steps)
            => SerializeRow(entry.Value) + string.Join("|", steps[entry.Key].OrderBy(s => s.Id).Select(s => SerializeRow(s)));
        #endregion

        #region RestoreTemplateAsync
        /// <summary>
        /// Looks the id up among the dictionary keys and returns that template's current Id, so a
        /// key 7 whose template now has Id 42 gives 42. An id with no entry, or null, comes back
        /// unchanged.
        /// </summary>
        private static int? RemapTemplateId(int? id, Dictionary<int, DmsFlowTamplate> templates)
            => id.HasValue && templates.TryGetValue(id.Value, out var template) ? template.Id : id;
        #endregion

        #region GetSendWorkflowTargetUserIdsAsync
        /// <summary>
        /// Rows with no user are rejected here, so callers may read UserId.Value on every row that
        /// passes.
        /// </summary>
        private static bool IsDepartmentMember(DirectoryUserDepartment x, List<int> deptIds)
            => x.DepartmentId.HasValue && x.UserId.HasValue && deptIds.Contains(x.DepartmentId.Value);

        /// <summary>
        /// Same rule as the department check: both ids must be set and the group must be in the
        /// list.
        /// </summary>
        private static bool IsGroupMember(DirectoryUserGroup x, List<int> groupIds)
            => x.GroupId.HasValue && x.UserId.HasValue && groupIds.Contains(x.GroupId.Value);

        /// <summary>
        /// Turns a template's stored target ids into user ids according to its target type. For
        /// type "department" with ids [1,2], where 1 maps to users [5,6] and 2 to [6], Distinct
        /// gives [5,6].
        /// </summary>
        private static List<int> ResolveTargetUserIds(DmsFlowTamplate t, Dictionary<int, List<int>> deptToUsers, Dictionary<int, List<int>> groupToUsers)
        {
            List<int> ids = ParseIdList(t.SendWorkflowTargeIds);
            // An empty id list gives an empty result whatever the target type.
            if (ids.Count == 0) return new List<int>();

            // The string match is exact and case-sensitive, so any other type value, including
            // null, yields no users. For "user" the parsed ids are returned as they are, with no
            // de-duplication or lookup.
            return t.SendWorkflowTargetType switch
            {
                "user" => ids,
                "department" => ids
                    .SelectMany(deptId => deptToUsers.TryGetValue(deptId, out var users) ? users : Enumerable.Empty<int>())
                    .Distinct()
                    .ToList(),
                "group" => ids
                    .SelectMany(groupId => groupToUsers.TryGetValue(groupId, out var users) ? users : Enumerable.Empty<int>())
                    .Distinct()
                    .ToList(),
                _ => new List<int>(),
            };
        }
        #endregion

        #region ToTemplateDTO
        private static FlowTemplateDTO MapTemplateDTO(DmsFlowTamplate t, Dictionary<int, List<int>> deptToUsers, Dictionary<int, List<int>> groupToUsers, Dictionary<int, string> users)
        {
            // SendWorkflowTargetIds in the DTO therefore holds resolved user ids, not the
            // department or group ids the template stores.
            List<int> targetIds = ResolveTargetUserIds(t, deptToUsers, groupToUsers);
            return new FlowTemplateDTO
            {
                Id = t.Id,
                Name = t.Name,
                StepCount = t.DmsFlowTamplateSteps.Count,
                CategoryId = t.CategoryId,
                CategoryIds = t.CategoryIds.ToArray(),
                CategoryName = t.Category?.Name,
                NextFlowTemplateId = t.NextFlowTemplateId,
                SendWorkflowTargetType = t.SendWorkflowTargetType,
                SendWorkflowTargetIds = targetIds,
                SendWorkflowTargetName = JoinNames(targetIds, users),
            };
        }
        #endregion

        #region Zone 5 - Update A Template

        #region ApplyStepPermissionsAsync
        // Removes the rows the query returns and queues the new ones in their place.
        private async Task ReplaceRowsAsync<T>(IQueryable<T> query, IEnumerable<T> rows) where T : class
        {
            // The query is materialized first so RemoveRange receives tracked entities; the
            // removals and the additions both wait for the caller's save.
            var db = _dmsDB.Instance;
            var existing = await query.ToListAsync();
            db.RemoveRange(existing);
            _dmsDB.Instance.AddRange(rows);
        }

        /// <summary>
        /// Creates a detached permission row for one extra field on a step and unit, copying the
        /// view and add flags.
        /// </summary>
        private DmsMetadataPermissionsOnFlowStep BuildMetadataPermission(int stepId, int unitId, MetadataPermissionDTO p) => new()
        {
            FlowTemplateStepId = stepId,
            UnitId = unitId,
            ExtraFieldId = p.ExtraFieldId,
            CanView = p.CanView,
            CanAdd = p.CanAdd,
        };

        /// <summary>
        /// The DTO's CanAdd feeds CanAddEdit and IsRequired feeds IsAddMandatory, so a rename on
        /// either side must keep this mapping.
        /// </summary>
        private DmsDocumentsPermissionsOnFlowStep BuildDocumentPermission(int stepId, int unitId, DocumentPermissionsDTO p) => new()
        {
            FlowTemplateStepId = stepId,
            UnitId = unitId,
            CategoryId = p.CategoryId,
            CanView = p.CanView,
            CanAddEdit = p.CanAdd,
            CanSign = p.CanSign,
            IsAddMandatory = p.IsRequired,
        };
        #endregion

        #region Parse helpers
        /// <summary>
        /// Missing JSON properties fall back to recipient "initiator" and empty subject and body,
        /// so an alert row never carries null templates.
        /// </summary>
        private DmsFlowStepEmailAlert BuildAlert(int stepId, int unitId, JsonElement p) => new()
        {
            FlowTemplateStepId = stepId,
            UnitId = unitId,
            CreatedAt = OraRomaniei(),
            RecipientType = JsonSelect(p, "recipientType") ?? "initiator",
            SubjectTemplate = JsonSelect(p, "subjectTemplate") ?? "",
            BodyTemplate = JsonSelect(p, "bodyTemplate") ?? "",
            AttachCategoryIdsJson = JsonArrayJson(p, "attachCategoryIds"),
        };

        /// <summary>
        /// Each name checks "name" first, then "nameTemplate", then the empty string. Description
        /// and solution hint have no final fallback and may stay null, and trigger defaults to
        /// "on_enter".
        /// </summary>
        private DmsFlowStepTask BuildTask(int stepId, int unitId, JsonElement p) => new()
        {
            FlowTemplateStepId = stepId,
            UnitId = unitId,
            CreatedAt = OraRomaniei(),
            Trigger = JsonSelect(p, "trigger") ?? "on_enter",
            NameTemplate = JsonSelect(p, "name") ?? JsonSelect(p, "nameTemplate") ?? "",
            DescriptionTemplate = JsonSelect(p, "description") ?? JsonSelect(p, "descriptionTemplate"),
            AssigneeIdsJson = JsonArrayJson(p, "assigneeIds"),
            PriorityId = JsonInt(p, "priorityId"),
            ProgressId = JsonInt(p, "progressId"),
            TaskSolutionTypeId = JsonInt(p, "taskSolutionTypeId"),
            SolutionHintTemplate = JsonSelect(p, "solutionHint") ?? JsonSelect(p, "solutionHintTemplate"),
            DueInHours = JsonInt(p, "dueInHours"),
        };

        /// <summary>
        /// IsApiDriven is true when the property is missing or is JSON true; false, a string
        /// "true", or any other kind gives false. The remaining API fields stay null when absent.
        /// </summary>
        private DmsFlowStepApiTrigger BuildApiTrigger(int stepId, int unitId, JsonElement p) => new()
        {
            FlowTemplateStepId = stepId,
            UnitId = unitId,
            CreatedAt = OraRomaniei(),
            Trigger = JsonSelect(p, "trigger") ?? "on_enter",
            IsApiDriven = !p.TryGetProperty("isApiDriven", out var ad) || ad.ValueKind == JsonValueKind.True,
            ApiMethod = JsonSelect(p, "apiMethod"),
            ApiKey = JsonSelect(p, "apiKey"),
            ApiUrl = JsonSelect(p, "apiUrl"),
            ApiBodyTemplate = JsonSelect(p, "apiBodyTemplate"),
            ApiHeadersJson = JsonSelect(p, "apiHeadersJson"),
            ApiResponsePath = JsonSelect(p, "apiResponsePath"),
        };
        #endregion
        #endregion

        #region Step groups
        /// <summary>
        /// The timestamp is passed in so that all assignees created together can share one value.
        /// </summary>
        private static DmsStepGroupAssignee BuildGroupAssignee(DmsStepGroup group, int userId, DateTime createdAt) => new()
        {
            StepGroupId = group.Id,
            UserId = userId,
            CreatedAt = createdAt,
        };
        #endregion

        #region Send back
        // The document is at the first step: public actors get an error, others a notification.
        private async Task<bool> RejectSendBackFromFirstStepAsync(int userId, int fileFolderId, bool isPublicActor)
        {
            // Public actors get a coded exception, FIRST_STEP, which the caller can catch instead
            // of a notification.
            if (isPublicActor)
                throw new WorkflowPublicActionException("FIRST_STEP", "Nu poți trimite înapoi: documentul este la primul pas din flux.");

            // Only the file name is used; the unit is discarded.
            var (_, fileName) = await GetUnitAndNameAsync(fileFolderId);
            await NotifyAsync(userId, fileFolderId, "Nu poți întoarce pasul", $"Documentul '{fileName}' se află la primul pas din flux. Nu există un pas anterior.");
            // False tells the caller that no send-back took place after the user was notified.
            return false;
        }
        #endregion
    }
}
