/*
 * Validates and normalizes template-editor requests, maps client step keys to saved step ids, and
 * builds and checks branch conditions. It also adds and removes step permissions and action types,
 * and walks templates linked through next-template references. CreateFlowTemplateAsync saves an
 * empty template to obtain its id, then hands the request to the shared update path, inside the
 * transaction BeginTemplateVersionTransactionAsync returns when it returns one. The graph, steps
 * and templates dictionaries are instance state shared by FillTemplateGraphAsync,
 * DescribeGraphEntry and MapOptionalTemplateReference. ConditionMatches evaluates one stored
 * branch condition against a document's metadata values, using the same operator normalization as
 * the editor.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using IxroNex.Models.Plugin;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    // Helpers of the template editor that the pieces call and none of them writes.
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Serializes the ids as a JSON array, so 3 and 5 become [3,5]; FromJsonIds reads that form
        /// back.
        /// </summary>
        internal static string ToJsonIds(IEnumerable<int> ids) => JsonSerializer.Serialize(ids);

        /// <summary>
        /// Null, empty or whitespace text and a JSON null all give an empty list; text that is not
        /// a JSON array of integers makes the deserializer throw.
        /// </summary>
        internal static List<int> FromJsonIds(string? json) =>
            string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<List<int>>(json) ?? new();

        private Task NormalizeTemplateCategoriesAsync(CreateFlowTemplateRequest request)
        {
            request.CategoryIds = WorkflowTemplateCategoryPolicy.Normalize(request.CategoryIds, request.CategoryId);
            // After normalization the primary CategoryId must be one of CategoryIds: it is kept
            // when listed, otherwise replaced by the first entry, so CategoryIds [4, 7] with
            // CategoryId 9 gives 4; an empty list makes the index throw.
            if (request.CategoryId == null || !request.CategoryIds.Contains(request.CategoryId.Value)) request.CategoryId = request.CategoryIds[0];
            return Task.CompletedTask;
        }

        private async Task ValidateNextFlowTargetsAsync(int templateId, CreateFlowTemplateRequest request)
        {
            // Collects every next-template id named by a step or by the template itself, without
            // nulls or repeats: steps naming 5, 5 and none, plus a template naming 8, give [5, 8].
            var ids = (request.Steps ?? new()).Select(s => s.NextFlowTemplateId).Append(request.NextFlowTemplateId)
                .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
            // A template that continues with itself is refused before any query runs.
            if (ids.Contains(templateId)) throw new ArgumentException("Un șablon nu se poate continua cu el însuși.");
            // Every id must be an existing template that is neither deleted nor archived; if only
            // 5 of [5, 8] qualifies, the count is 1, not 2, and the request fails.
            var found = await _dmsDB.DmsFlowTamplates.CountAsync(t => ids.Contains(t.Id) && t.IsDeleted != true && !t.IsArchived);
            if (found != ids.Count) throw new ArgumentException("Șablonul următor nu există.");
        }

        private async Task ValidateSendWorkflowTargetAsync(CreateFlowTemplateRequest request)
        {
            // Without a target type nothing is sent and nothing else is checked.
            if (request.SendWorkflowTargetType == null) return;
            var ids = request.SendWorkflowTargetIds ?? new();
            if (ids.Count == 0) throw new ArgumentException("Selectează cel puțin un destinatar pentru trimiterea fluxului.");
            // Counts matching rows in the department or group view; any other type throws before
            // counting, and the count must equal the number of ids given.
            var found = request.SendWorkflowTargetType switch
            {
                "department" => await _dmsDB.DepartmentsViews.CountAsync(d => ids.Contains(d.Id!.Value)),
                "group" => await _dmsDB.GroupsViews.CountAsync(g => ids.Contains(g.Id!.Value)),
                _ => throw new ArgumentException("Tipul destinatarului trebuie să fie departament sau grup.")
            };
            if (found != ids.Count) throw new ArgumentException("Destinatarul selectat nu există.");
        }

        private string? GetSendTargetDisplayName(string? targetType, List<int> ids)
        {
            // No ids gives null rather than an empty string.
            if (ids.Count == 0) return null;
            // Any type other than "group", null included, is looked up among departments; the
            // names are joined with commas in the order the query returns them.
            var names = targetType == "group"
                ? _dmsDB.GroupsViews.Where(g => ids.Contains(g.Id!.Value)).Select(g => g.Name).ToList()
                : _dmsDB.DepartmentsViews.Where(d => ids.Contains(d.Id!.Value)).Select(d => d.Name).ToList();
            return string.Join(", ", names);
        }

        // The main steps in order, each followed by its branch steps; a main step's branches
        // resume at the next main step.
        private static List<FlowTemplateStepRequest> FlattenFlowStepRequests(List<FlowTemplateStepRequest> steps)
        {
            // Keys must exist first because each main step is expanded with the next main step's
            // ClientKey.
            EnsureClientKeys(steps);
            var ordered = steps.OrderBy(s => s.OrderIndex).ToList();
            var result = new List<FlowTemplateStepRequest>();
            for (var i = 0; i < ordered.Count; i++)
                FlattenBranchSteps(ordered[i], isMainPath: true, i + 1 < ordered.Count ? ordered[i + 1].ClientKey : null, result);
            return result;
        }

        private static void RegisterResolvedStepId(Dictionary<string, int> resolved, FlowTemplateStepRequest step, int stepId)
        {
            // Maps the trimmed client key, or "id:" plus the step id when there is no key, to the
            // saved id; a step keyed " a1 " with Id 12 registers both "a1" and "id:12".
            resolved[!string.IsNullOrWhiteSpace(step.ClientKey) ? step.ClientKey.Trim() : $"id:{step.Id}"] = stepId;
            if (step.Id > 0) resolved[$"id:{step.Id}"] = stepId;
        }

        internal static int ResolveRequestedStepId(int id, string? clientKey, IReadOnlyDictionary<string, int> resolved, IEnumerable<int> templateStepIds, string label)
        {
            // Looks up in order the trimmed client key, then the "id:" alias, then the raw id if
            // it already belongs to the template; when none matches, the label says in the
            // exception what could not be identified.
            if (!string.IsNullOrWhiteSpace(clientKey) && resolved.TryGetValue(clientKey.Trim(), out var byKey)) return byKey;
            if (resolved.TryGetValue($"id:{id}", out var byId)) return byId;
            if (id > 0 && templateStepIds.Contains(id)) return id;
            throw new InvalidOperationException($"Nu a putut fi identificat {label}.");
        }

        /// <summary>
        /// Blank gives null; otherwise the value is trimmed and lower-cased, so " Any " becomes
        /// "any".
        /// </summary>
        private static string? NormalizeStepAssigneeApprovalType(FlowTemplateAssigneeRequest assignee) =>
            string.IsNullOrWhiteSpace(assignee.ApprovalType) ? null : assignee.ApprovalType.Trim().ToLowerInvariant();

        // Branch steps continue at the step their ResumeStepClientKey names; main-path steps have none.
        private void ApplyResumeTargets(List<FlowTemplateStepRequest> steps, Dictionary<string, int> resolved, int templateId)
        {
            foreach (var step in steps)
            {
                // Each step's client key must already be in resolved, or the indexer throws
                // KeyNotFoundException; only entities of this template already in the context's
                // Local view change, and the method leaves saving to its caller.
                var entity = _dmsDB.DmsFlowTamplateSteps.Local.FirstOrDefault(s => s.Id == resolved[step.ClientKey!.Trim()] && s.FlowTamplateId == templateId);
                if (entity == null) continue;
                // Main-path steps, and branch steps whose resume key is not resolved, get null; a
                // branch whose key resolves gets that step id.
                entity.ResumeFlowTemplateStepId = !step.IsMainPath && step.ResumeStepClientKey != null && resolved.TryGetValue(step.ResumeStepClientKey, out var resumeId) ? resumeId : null;
            }
        }

        /// <summary>
        /// Two conditions share a signature when they differ only in operator case, surrounding
        /// spaces or the case of string values; null parts join as empty text, and an unsupported
        /// operator throws here too.
        /// </summary>
        internal static string BuildConditionSignature(FlowStepTransitionConditionDTO c) =>
            string.Join("|", c.ExtraFieldId, NormalizeConditionOperator(c.Operator), c.StringValue?.Trim().ToLowerInvariant(), c.NumberValue, c.BooleanValue, c.DateTimeValue, c.IntValue,
                c.StringValueTo?.Trim().ToLowerInvariant(), c.NumberValueTo, c.DateTimeValueTo, c.IntValueTo);

        /// <summary>
        /// The only operators accepted, both when a condition is built in the editor and when a
        /// stored condition is evaluated.
        /// </summary>
        private static readonly string[] ConditionOperators = { "eq", "neq", "gt", "gte", "lt", "lte", "between", "contains", "empty", "notempty" };

        internal static string NormalizeConditionOperator(string? op)
        {
            // A null operator becomes empty text and is refused like any unknown one; " EQ "
            // passes as "eq".
            var normalized = (op ?? "").Trim().ToLowerInvariant();
            if (!ConditionOperators.Contains(normalized)) throw new InvalidOperationException($"Operatorul „{op}” nu este suportat.");
            return normalized;
        }

        // Without a default branch only a yes/no field whose branches test both values covers
        // every document.
        internal static bool TransitionsCoverAllValues(List<FlowStepTransitionRequest> branches)
        {
            // Only branches with exactly one condition count, and among them only "eq" tests of a
            // yes/no value; a single condition with an unknown operator throws while filtering.
            var single = branches.Select(b => b.Conditions ?? new()).Where(c => c.Count == 1).Select(c => c[0])
                .Where(c => NormalizeConditionOperator(c.Operator) == "eq" && c.BooleanValue.HasValue).ToList();
            // True when some field is tested for both true and false: field 3 = true with field 3
            // = false covers all, while field 3 = true with field 4 = false does not.
            return single.GroupBy(c => c.ExtraFieldId).Any(g => g.Any(c => c.BooleanValue == true) && g.Any(c => c.BooleanValue == false));
        }

        public Task<WorkflowTemplateWithStepsDTO> GetFlowTemplateByIdAsync(int tamplateId) => GetWorkflowTemplateWithStepsAsync(tamplateId);

        // A new template starts as version 1 and gets its steps, branches and deliverables through
        // the same save as an edit.
        public async Task<int> CreateFlowTemplateAsync(CreateFlowTemplateRequest request)
        {
            var tx = await BeginTemplateVersionTransactionAsync();
            try
            {
                await NormalizeTemplateCategoriesAsync(request);
                // The primary category, settled above, must belong to the request's unit;
                // otherwise nothing is created.
                if (!await _dmsDB.DmsCategories.AnyAsync(c => c.Id == request.CategoryId && c.UnitId == request.UnitId))
                    throw new ArgumentException("Categoria nu aparține unității curente.");
                // The row starts at version 0 with no steps; an actor id of zero or less is stored
                // as null.
                var template = new DmsFlowTamplate { Name = request.Name, CategoryId = request.CategoryId, CategoryIds = request.CategoryIds.ToList(), VersionNumber = 0, VersionCreatedAt = OraRomaniei(), VersionCreatedByUserId = request.ActorUserId > 0 ? request.ActorUserId : null };
                _dmsDB.DmsFlowTamplates.Add(template);
                // This save assigns template.Id, which the shared update path needs.
                await _dmsDB.Instance.SaveChangesAsync();
                await UpdateFlowTemplateCoreAsync(template.Id, request);
                // The empty version 0 that the save archived is no version of the template.
                await _dmsDB.DmsFlowTamplates.Where(t => t.VersionRootId == template.Id && t.IsArchived && t.VersionNumber == 0).ExecuteDeleteAsync();
                // Commits only when a transaction was begun; reaching this line means every step
                // above succeeded.
                if (tx != null) await tx.CommitAsync();
                return template.Id;
            }
            finally
            {
                // When an exception escapes, the transaction is disposed without having been
                // committed.
                if (tx != null) await tx.DisposeAsync();
            }
        }

        /// <summary>
        /// A template counts as in use when any file step names it directly or through one of its
        /// template steps.
        /// </summary>
        public Task<bool> IsFlowTemplateInUseAsync(int templateId) =>
            _dmsDB.DmsFilesSteps.AnyAsync(s => s.FlowTamplateId == templateId || s.FlowTamplateStep.FlowTamplateId == templateId);

        public async Task<DmsDocumentsPermissionsOnFlowStep> AddFilePermissionAsync(DocumentPermissionsDTO dto, int unitId)
        {
            // The unit comes from the caller, not from the DTO; the DTO's CanAdd and IsRequired
            // are stored as CanAddEdit and IsAddMandatory.
            var row = new DmsDocumentsPermissionsOnFlowStep { FlowTemplateStepId = dto.FlowTemplateStepId, UnitId = unitId, CategoryId = dto.CategoryId, CanView = dto.CanView, CanAddEdit = dto.CanAdd, CanSign = dto.CanSign, IsAddMandatory = dto.IsRequired };
            _dmsDB.DmsDocumentsPermissionsOnFlowSteps.Add(row);
            await _dmsDB.Instance.SaveChangesAsync();
            return row;
        }

        /// <summary>
        /// Deletes in the database without loading the row; an id belonging to another unit deletes
        /// nothing and gives false.
        /// </summary>
        public async Task<bool> DeleteFilePermissionAsync(int id, int unitId) =>
            await _dmsDB.DmsDocumentsPermissionsOnFlowSteps.Where(p => p.Id == id && p.UnitId == unitId).ExecuteDeleteAsync() > 0;

        public async Task<bool> AddMetadataPermissionAsync(MetadataPermissionDTO dto, int unitId)
        {
            _dmsDB.DmsMetadataPermissionsOnFlowSteps.Add(new DmsMetadataPermissionsOnFlowStep { FlowTemplateStepId = dto.FlowTemplateStepId, UnitId = unitId, ExtraFieldId = dto.ExtraFieldId, CanView = dto.CanView, CanAdd = dto.CanAdd });
            // True when the save wrote at least one row.
            return await _dmsDB.Instance.SaveChangesAsync() > 0;
        }

        public async Task<bool> DeleteMetadataPermissionAsync(int id, int unitId) =>
            await _dmsDB.DmsMetadataPermissionsOnFlowSteps.Where(p => p.Id == id && p.UnitId == unitId).ExecuteDeleteAsync() > 0;

        // The metadata fields of the template's categories; with a step, only those the step may see.
        public async Task<List<ExtraFieldDTO>> GetExtraFieldsByFlowTemplateIdAsync(int templateId, int? stepId)
        {
            // A missing template gives an empty list rather than an error.
            var template = await _dmsDB.DmsFlowTamplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == templateId);
            if (template == null) return new();
            // The primary CategoryId is added to CategoryIds, so fields of the primary category
            // are included even when it is not listed.
            var categoryIds = template.CategoryIds.Append(template.CategoryId ?? 0).ToList();
            var fields = _dmsDB.DmsExtraFields.Where(f => f.CategoryId != null && categoryIds.Contains(f.CategoryId.Value));
            if (stepId.HasValue)
                fields = fields.Where(f => _dmsDB.DmsMetadataPermissionsOnFlowSteps.Any(p => p.FlowTemplateStepId == stepId.Value && p.ExtraFieldId == f.Id && p.CanView));
            // Ordered by DisplayOrder; Id and ExtraFieldId both carry the field id, and Label
            // repeats Name.
            return await fields.OrderBy(f => f.DisplayOrder).Select(f => new ExtraFieldDTO { Id = f.Id, ExtraFieldId = f.Id, UnitId = f.UnitId, CategoryId = f.CategoryId ?? 0, Name = f.Name, Label = f.Name, TypeCode = f.TypeCode, UiTypeCode = f.UiTypeCode, Required = f.Required, FileFolderTab = f.FileFolderTab, DisplayOrder = f.DisplayOrder }).ToListAsync();
        }

        /// <summary>
        /// Lists only the unit's action types that are not marked deleted, ordered by name, with
        /// ActionId exposed as Id.
        /// </summary>
        public Task<List<WorkflowActionTypeDTO>> GetActionTypesAsync(int unitId) =>
            _dmsDB.DmsWorkflowActionTypes.Where(a => a.UnitId == unitId && a.IsDeleted != true).OrderBy(a => a.ActionName)
                .Select(a => new WorkflowActionTypeDTO { Id = a.ActionId, Name = a.ActionName }).ToListAsync();

        public async Task<WorkflowActionTypeDTO> SaveActionTypeAsync(int unitId, int? id, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Numele acțiunii este obligatoriu.");
            // With an id, the row must be an undeleted action of this unit, else
            // KeyNotFoundException; without one, a new row is added, and the trimmed name is set
            // before the single save.
            var row = id.HasValue
                ? await _dmsDB.DmsWorkflowActionTypes.FirstOrDefaultAsync(a => a.ActionId == id.Value && a.UnitId == unitId && a.IsDeleted != true) ?? throw new KeyNotFoundException("Acțiunea nu a fost găsită.")
                : _dmsDB.DmsWorkflowActionTypes.Add(new DmsWorkflowActionType { UnitId = unitId, IsDeleted = false }).Entity;
            row.ActionName = name.Trim();
            await _dmsDB.Instance.SaveChangesAsync();
            return new WorkflowActionTypeDTO { Id = row.ActionId, Name = row.ActionName };
        }

        public async Task<bool> DeleteActionTypeAsync(int unitId, int id)
        {
            var row = await _dmsDB.DmsWorkflowActionTypes.FirstOrDefaultAsync(a => a.ActionId == id && a.UnitId == unitId && a.IsDeleted != true);
            if (row == null) return false;
            // Soft delete: the row stays with IsDeleted set, so listing and later saves skip it,
            // and a second call returns false.
            row.IsDeleted = true;
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }

        public async Task<WorkflowContextMenuApiModel> GetItemDetailsForActions(int itemId, int unitId)
        {
            // The item must belong to the unit before its tooltip details are built.
            if (!await _dmsDB.DmsFilesFolders.AnyAsync(f => f.Id == itemId && f.UnitId == unitId)) throw new KeyNotFoundException("Documentul nu a fost găsit.");
            return await WorkFlowToolTipAsync(itemId);
        }

        // The graph DuplicateFlowTemplateAsync copies: templates by source id, their steps, and
        // the copies made of them.
        private Dictionary<int, DmsFlowTamplate> graph = new();
        /// <summary>
        /// Keyed by the same source template ids as graph; DescribeGraphEntry reads it by key and
        /// throws if FillTemplateGraphAsync has not filled that entry first.
        /// </summary>
        private Dictionary<int, List<DmsFlowTamplateStep>> steps = new();
        /// <summary>
        /// Maps a source template id to its copy; MapOptionalTemplateReference reads it.
        /// </summary>
        private Dictionary<int, DmsFlowTamplate> templates = new();
        private Dictionary<int, int> stepMap = new();

        // The template, its steps, and every template that it or its steps continue with.
        private async Task FillTemplateGraphAsync(int templateId)
        {
            // This check ends recursion on cycles: if template 10 continues with 11 and 11 with
            // 10, the second visit to 10 returns at once.
            if (graph.ContainsKey(templateId)) return;
            // SingleAsync throws when a referenced template id does not exist.
            var template = await _dmsDB.DmsFlowTamplates.AsNoTracking().SingleAsync(t => t.Id == templateId);
            graph[templateId] = template;
            steps[templateId] = await _dmsDB.DmsFlowTamplateSteps.AsNoTracking().Where(s => s.FlowTamplateId == templateId).OrderBy(s => s.Id).ToListAsync();
            // Follows each distinct next-template id of the steps and of the template itself,
            // depth first.
            foreach (var next in steps[templateId].Select(s => s.NextFlowTemplateId).Append(template.NextFlowTemplateId).Where(id => id.HasValue).Distinct())
                await FillTemplateGraphAsync(next!.Value);
        }

        /// <summary>
        /// Builds a text fingerprint of one entry: the template's id, name, version and next
        /// template, then each step's id, name, order, type, next template and resume step, in step
        /// id order.
        /// </summary>
        private string DescribeGraphEntry(KeyValuePair<int, DmsFlowTamplate> entry) =>
            $"{entry.Key}:{entry.Value.Name}:{entry.Value.VersionNumber}:{entry.Value.NextFlowTemplateId}:" +
            string.Join(",", steps[entry.Key].Select(s => $"{s.Id}/{s.Name}/{s.OrderIndex}/{s.StepType}/{s.NextFlowTemplateId}/{s.ResumeFlowTemplateStepId}"));

        /// <summary>
        /// An id that has a copy maps to the copy's id, while an id without one, and null, come
        /// back unchanged: with 11 copied as 42, 11 gives 42 and 15 gives 15.
        /// </summary>
        private int? MapOptionalTemplateReference(int? templateId) =>
            templateId.HasValue && templates.TryGetValue(templateId.Value, out var copy) ? copy.Id : templateId;
    }
}

namespace LandeLor.Services
{
    // One branch condition against the document's metadata: the primary folder's newest value of
    // the field, else the other folder's. A field outside the document's categories never matches.
    internal static class ConditionMatches
    {
        internal static bool IsMatch(DmsFlowStepTransitionCondition cond, List<DmsExtraFieldValue> values, HashSet<int> applicableFieldIds, int primaryFileFolderId)
        {
            // Checked before the value is read, so even empty and notempty fail for a field
            // outside the document's categories.
            if (!applicableFieldIds.Contains(cond.ExtraFieldId)) return false;
            // Sorting descending on the bool puts the primary folder's values first; values of the
            // same folder keep the list's order.
            var value = values.Where(v => v.ExtraFieldId == cond.ExtraFieldId).OrderByDescending(v => v.FileFolderId == primaryFileFolderId).FirstOrDefault();
            var op = WorkFlowService.NormalizeConditionOperator(cond.Operator);
            var text = value?.StringValue;
            // A value is empty when it is missing, or when its text is blank and every typed part
            // is null.
            var empty = value == null || (string.IsNullOrWhiteSpace(text) && value.IntValue == null && value.NumberValue == null && value.DateTimeValue == null && value.BooleanValue == null);
            if (op == "empty") return empty;
            if (op == "notempty") return !empty;
            // Every other operator needs a value, so an empty value fails them all, neq included.
            if (empty) return false;
            if (cond.BooleanValue.HasValue)
            {
                // The stored bool wins; otherwise the text is parsed as true or false, and any
                // other text counts as true only when it is "1".
                var b = value.BooleanValue ?? (bool.TryParse(text, out var pb) ? pb : text == "1");
                return op == "neq" ? b != cond.BooleanValue : b == cond.BooleanValue;
            }
            int? Compare<T>(T? actual, T? expected) where T : struct, IComparable<T> => actual.HasValue && expected.HasValue ? actual.Value.CompareTo(expected.Value) : null;
            // The number comes from NumberValue, then IntValue, then the text parsed with the
            // invariant culture; the date comes from DateTimeValue or from the text parsed with
            // the current culture.
            decimal? number = value.NumberValue ?? value.IntValue ?? (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : (decimal?)null);
            DateTime? date = value.DateTimeValue ?? (DateTime.TryParse(text, out var d) ? d : (DateTime?)null);
            int? from, to = null;
            // The lower bound is NumberValue or IntValue, and the upper bound is chosen the same
            // way; to stays null without an upper bound. Value 50 against between 10 and 100 gives
            // from 1 and to -1, which matches.
            if (cond.NumberValue.HasValue || cond.IntValue.HasValue) { from = Compare(number, cond.NumberValue ?? cond.IntValue); to = Compare(number, cond.NumberValueTo ?? cond.IntValueTo); }
            else if (cond.DateTimeValue.HasValue) { from = Compare(date, cond.DateTimeValue); to = Compare(date, cond.DateTimeValueTo); }
            else
            {
                // A case-insensitive substring test; an empty or null condition string matches any
                // non-null text.
                if (op == "contains") return text?.Contains(cond.StringValue ?? "", StringComparison.OrdinalIgnoreCase) == true;
                // Strings are compared trimmed and ignoring case, so for gt and lt the ordinal
                // order of the characters decides.
                from = string.Compare(text?.Trim(), cond.StringValue?.Trim(), StringComparison.OrdinalIgnoreCase);
                if (cond.StringValueTo != null) to = string.Compare(text?.Trim(), cond.StringValueTo.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            // A null from means the value could not be read as the condition's type, so no
            // operator matches.
            if (from == null) return false;
            // Without an upper bound, to is null and between never matches.
            return op switch
            {
                "eq" => from == 0,
                "neq" => from != 0,
                "gt" => from > 0,
                "gte" => from >= 0,
                "lt" => from < 0,
                "lte" => from <= 0,
                "between" => from >= 0 && to <= 0,
                _ => false
            };
        }
    }
}
