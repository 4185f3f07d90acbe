/*
 * Builds a read model of one workflow template, with its steps, outgoing transitions, per-step
 * document and metadata permissions, assignees with resolved department and user names, and
 * deliverable categories. Batch queries load everything for the template first, and the local
 * BuildStepDto maps each step onto a DTO from dictionaries keyed by step id.
 * PopulateStepFeatureDraftsAsync then runs over all step DTOs. After that, a recursive walk from
 * the main-path steps reloads transitions, permissions and assignees step by step and overwrites
 * the batch values on the same DTO instances. Only main-path steps, ordered by OrderIndex, are
 * returned.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Diagrams;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using DocumentFormat.OpenXml.Packaging;
using NumberingInstance = DocumentFormat.OpenXml.Wordprocessing.NumberingInstance;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DevExtreme.AspNet.Data;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns null when the template id is unknown. Otherwise it returns the template fields
        /// plus its main-path step DTOs, so steps only reachable off the main path are loaded and
        /// populated but left out of Steps.
        /// </summary>
        public async Task<WorkflowTemplateWithStepsDTO?> GetWorkflowTemplateWithStepsAsync(int templateId)
        {
            // 1) Load template + current assignment state
            var template = await _dmsDB.DmsFlowTamplates
                .FirstOrDefaultAsync(t => t.Id == templateId);

            // No step, permission or lookup query runs for a missing template; the caller gets
            // null rather than an empty DTO.
            if (template == null)
                return null;

            // The parsed ids are kept in one variable because they feed both SendWorkflowTargetIds
            // and GetSendTargetDisplayName in the result.
            var targetIds = FromJsonIds(template.SendWorkflowTargeIds);

            // 2) Load steps
            var steps = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == templateId
                            && (s.ApprovalType != "leader" || (s.PersonId == null && s.DepartmentId == null)))
                .OrderBy(s => s.OrderIndex)
                .ThenBy(s => s.Id)
                .ToListAsync();

            // Only the ids of the filtered steps go here. Leader steps that carry a PersonId or
            // DepartmentId therefore get no permissions or assignees loaded, while every other
            // step does. For example, a "leader" step with PersonId 5 is excluded. The list is
            // used in Contains, which EF turns into an IN filter.
            var stepIds = steps.Select(s => s.Id).ToList();

            // 3) Load transitions
            var rawTransitions = await _dmsDB.DmsFlowStepTransitions
                .Where(t => t.FlowTemplateId == templateId)
                .Include(t => t.TargetFlowTemplateStep)
                .Include(t => t.DmsFlowStepTransitionConditions)
                    .ThenInclude(c => c.ExtraField)
                .OrderBy(t => t.Priority)
                .ToListAsync();

            // Grouping by source step keeps the Priority order inside each group, because GroupBy
            // preserves the order of the already sorted list. Transitions whose source is an
            // excluded step are grouped too, but BuildStepDto never looks them up.
            var transitionsGrouped = rawTransitions
                .GroupBy(t => t.SourceFlowTemplateStepId)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList()
                );

            // 4) Load document permissions, grouped by step (join with category)
            var documentPermissionsRaw = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                .Join(
                    _dmsDB.DmsCategories,
                    p => p.CategoryId,
                    c => c.Id,
                    (p, c) => new { p, c }
                )
                .Where(x => stepIds.Contains(x.p.FlowTemplateStepId))
                .Select(x => new DocumentPermissionsDTO
                {
                    Id = x.p.Id,
                    FlowTemplateStepId = x.p.FlowTemplateStepId,
                    CategoryId = x.p.CategoryId,
                    CategoryName = x.c.Name,
                    CanView = x.p.CanView,
                    CanAdd = x.p.CanAddEdit,
                    CanSign = x.p.CanSign,
                    IsRequired = x.p.IsAddMandatory
                })
                .ToListAsync();

            // Steps with no document permission rows have no key here. BuildStepDto falls back to
            // a new empty list for them, so DocumentPermissions is never null.
            var filePermissionsGrouped = documentPermissionsRaw
                .GroupBy(p => p.FlowTemplateStepId)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList()
                );

            // 5) Load metadata permissions, grouped by step (join with extra field)
            var metadataPermissionsRaw = await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                .Join(
                    _dmsDB.DmsExtraFields,
                    p => p.ExtraFieldId,
                    ef => ef.Id,
                    (p, ef) => new { p, ef }
                )
                .Where(x => stepIds.Contains(x.p.FlowTemplateStepId))
                .Select(x => new MetadataPermissionDTO
                {
                    Id = x.p.Id,
                    FlowTemplateStepId = x.p.FlowTemplateStepId,
                    ExtraFieldId = x.p.ExtraFieldId,
                    ExtraFieldName = x.ef.Name,
                    CanView = x.p.CanView,
                    CanAdd = x.p.CanAdd
                })
                .ToListAsync();

            // Same shape as the document permissions: keyed by FlowTemplateStepId, with a missing
            // key meaning an empty list in BuildStepDto.
            var permissionsGrouped = metadataPermissionsRaw
                .GroupBy(p => p.FlowTemplateStepId)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList()
                );
            
            // Assignees are fetched for all kept steps in one query and resolved to names below
            // before being grouped by step.
            var assigneesRaw = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => stepIds.Contains(a.FlowTamplateStepId))
                .ToListAsync();

            // Resolve assignee names — collect IDs grouped by type
            var assigneeDeptIds = assigneesRaw
                .Where(a => a.DepartmentId.HasValue)
                .Select(a => a.DepartmentId!.Value)
                .Distinct()
                .ToList();

            // Distinct keeps the IN list short when the same person is assigned to several steps.
            var assigneePersonIds = assigneesRaw
                .Where(a => a.PersonId.HasValue)
                .Select(a => a.PersonId!.Value)
                .Distinct()
                .ToList();

            // Single query per lookup type — never loop
            var departmentsLookup = assigneeDeptIds.Count == 0
                ? new Dictionary<int, string>()
                : await _dmsDB.DepartmentsViews
                    .Where(d => assigneeDeptIds.Contains(d.Id.Value))
                    .ToDictionaryAsync(d => d.Id.Value, d => d.Name);

            // Each lookup skips its query when there are no ids and substitutes an empty
            // dictionary. An assignee whose id has no matching view row then simply gets a null
            // name.
            var usersLookup = assigneePersonIds.Count == 0
                ? new Dictionary<int, string>()
                : await _dmsDB.UsersViews
                    .Where(u => assigneePersonIds.Contains(u.Id.Value))
                    .ToDictionaryAsync(u => u.Id.Value, u => u.UserName);

            // Group by step and attach resolved names
            var assigneesGrouped = assigneesRaw
                .GroupBy(a => a.FlowTamplateStepId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(a => new StepAssigneeDTO
                    {
                        Id = a.Id,
                        FlowTamplateStepId = a.FlowTamplateStepId,
                        DepartmentId = a.DepartmentId,
                        PersonId = a.PersonId,
                        CanEdit = a.CanEdit,
                        DepartmentName = a.DepartmentId.HasValue && departmentsLookup.TryGetValue(a.DepartmentId.Value, out var dn) ? dn : null,
                        UserName = a.PersonId.HasValue && usersLookup.TryGetValue(a.PersonId.Value, out var un) ? un : null
                    }).ToList()
                );

            // 7) Collect department IDs referenced in steps (dedup)
            var stepDepartmentIds = steps
                .Where(s => s.DepartmentId.HasValue)
                .Select(s => s.DepartmentId!.Value)
                .Distinct()
                .ToList();

            // 2) Person IDs referenced in steps
            var stepPersonIds = steps
                .Where(s => s.PersonId.HasValue)
                .Select(s => s.PersonId!.Value)
                .Distinct()
                .ToList();

            // These lookups serve the step's own DepartmentId and PersonId, kept apart from the
            // assignee lookups. The same department or user can therefore be queried twice when it
            // appears in both places.
            var departmentsLookup2 = stepDepartmentIds.Count == 0
                ? new Dictionary<int, string>()
                : await _dmsDB.DepartmentsViews
                    .Where(d => stepDepartmentIds.Contains(d.Id.Value))
                    .ToDictionaryAsync(d => d.Id.Value, d => d.Name);

            // 3) One query: Users IDs -> Name
            var usersLookup2 = stepPersonIds.Count == 0
                ? new Dictionary<int, string>()
                : await _dmsDB.UsersViews
                    .Where(u => stepPersonIds.Contains(u.Id.Value))
                    .ToDictionaryAsync(u => u.Id.Value, u => u.UserName);

            // Load deliverables with their category names in one joined query
            var deliverableCategoriesRaw = await _dmsDB.DmsFlowTemplateDeliverables
                .Join(
                    _dmsDB.DmsCategories,
                    d => d.CategoryId,
                    c => c.Id,
                    (d, c) => new { d, c }
                )
                .Where(x => x.d.FlowTemplateId == templateId)
                .Select(x => new SimpleCategoryDTO
                {
                    Id = x.c.Id,
                    Name = x.c.Name
                })
                .ToListAsync();

            // Build the basic step DTOs (no drafts yet)
            var stepDtos = steps.Select(BuildStepDto).ToList();

            // Lookup maps for quick access
            var dtoById = stepDtos.ToDictionary(s => s.Id);
            var dbStepById = steps.ToDictionary(s => s.Id);

            // Track which steps we've already populated with drafts (avoid double work)
            var populated = new HashSet<int>();

            // Runs over every step DTO, including those off the main path, before the recursive
            // walk below, and it is awaited so the walk starts only once it has finished.
            await PopulateStepFeatureDraftsAsync(stepDtos);

            // Each main-path step is a starting point. The shared populated set makes sure a step
            // reachable from several starting points, or from a cycle, is processed only once.
            foreach (var s in stepDtos.Where(x => x.IsMainPath))
                await PopulateStepAndDownstreamAsync(s);

            // The filter runs after population. Non-main-path steps reached through transitions
            // were still refreshed, but they are dropped here; the remaining steps are sorted by
            // OrderIndex alone.
            stepDtos = stepDtos
                .Where(s => s.IsMainPath)
                .OrderBy(s => s.OrderIndex)
                .ToList();

            // 10) Build final result
            return new WorkflowTemplateWithStepsDTO
            {
                Id = template.Id,
                VersionNumber = template.VersionNumber,
                VersionRootId = template.VersionRootId ?? template.Id,
                IsArchived = template.IsArchived,
                Name = template.Name,
                DeadlineHours = template.DeadlineHours,
                AiDossierCheckPrompt = template.AiDossierCheckPrompt,
                CategoryId = template.CategoryId,
                CategoryIds = template.CategoryIds.ToArray(),
                Steps = stepDtos,
                Deliverables = deliverableCategoriesRaw,
                DeliverableCategoryIds = deliverableCategoriesRaw.Select(x => x.Id).ToArray(),
                NextFlowTemplateId = template.NextFlowTemplateId,
                SendWorkflowTargetType = template.SendWorkflowTargetType,
                SendWorkflowTargetIds = targetIds,
                SendWorkflowTargetName = GetSendTargetDisplayName(template.SendWorkflowTargetType, targetIds),
            };

            // The local function closes over the transition, permission, assignee and name
            // dictionaries. It only gives correct results when called after all of them are built,
            // which the steps.Select above guarantees by its position.
            WorkflowTemplateStepDTO BuildStepDto(SyviTecDB.Models.ContextGeneral.DmsFlowTamplateStep s)
            {
                // TryGetValue leaves txList null for a step with no outgoing transitions; the
                // Transitions initializer below replaces that with an empty list.
                transitionsGrouped.TryGetValue(s.Id, out var txList);
                // List-valued properties always receive a list. Name fields are null when the id
                // is absent or unresolved, for example DepartmentId 7 with no row 7 in
                // DepartmentsViews.
                return new WorkflowTemplateStepDTO
                {
                    Id = s.Id,
                    FlowTamplateId = s.FlowTamplateId,
                    Name = s.Name,
                    StepType = s.StepType,
                    Tags = s.Tags,
                    OrderIndex = s.OrderIndex,
                    SignatureTypeId = s.SignatureTypeId,
                    SignatureCoordinates = s.SignatureCoordinates,
                    StampCoordinates = s.StampCoordinates,
                    InstructionText = s.InstructionText,
                    InstructionDetailsText = s.InstructionDetailsText,
                    ApprovalType = s.ApprovalType,
                    CanRequestRevision = s.CanRequestRevision,
                    RevisionTargetTemplateStepId = s.RevisionTargetTemplateStepId,
                    OrderIndexBeforeRevision = s.OrderIndexBeforeRevision,
                    DepartmentId = s.DepartmentId,
                    PersonId = s.PersonId,
                    IsMainPath = s.IsMainPath,
                    LeaderMode = s.LeaderMode,
                    Deadline = s.Deadline,
                    ReadinessCriteria = s.ReadinessCriteria,
                DocumentPermissions = filePermissionsGrouped.TryGetValue(s.Id, out var docPerms) ? docPerms : new List<DocumentPermissionsDTO>(),
                MetadataPermissions = permissionsGrouped.TryGetValue(s.Id, out var metaPerms) ? metaPerms : new List<MetadataPermissionDTO>(),
                    AllowParallelSteps = s.AllowParallelSteps,
                    ParallelEndStepId = s.ParallelEndStepId,
                    TargetDepartmentsRule = s.TargetDepartmentsRule,
                    Assignees = assigneesGrouped.TryGetValue(s.Id, out var assignees) ? assignees : new(),
                    DepartmentName = s.DepartmentId.HasValue && departmentsLookup2.TryGetValue(s.DepartmentId.Value, out var deptName)
                                        ? deptName
                                        : null,
                    UserName = s.PersonId.HasValue && usersLookup2.TryGetValue(s.PersonId.Value, out var personName)
                                        ? personName
                                        : null,
                    Transitions = txList ?? new List<DmsFlowStepTransition>()
                };
            }

            // A depth-first walk: it refreshes the current step, then follows its transition
            // targets. Id 0 is skipped, and populated.Add returns false for a step already seen.
            // With A→B→A, for instance, A and B are each processed once and the second visit to A
            // returns at once.
            async Task PopulateStepAndDownstreamAsync(WorkflowTemplateStepDTO current)
            {
                if (current.Id == 0 || !populated.Add(current.Id))
                    return;

                // Populate current step's drafts
                await PopulateStepDraftsAsync(current);

                // Only main-path steps expand further. A non-main target gets its drafts refreshed
                // when reached but does not lead on to its own targets.
                if (current.IsMainPath)
                {
                    // Gather just the target-step IDs from this step’s transitions
                    var outgoingIds = current.Transitions
                        .Select(t => t.TargetFlowTemplateStepId)
                        .Distinct()
                        .ToList();

                    // The target ids come from current.Transitions, which PopulateStepDraftsAsync
                    // has just replaced. The walk therefore follows freshly loaded transitions;
                    // Distinct visits a target once even when several transitions lead to it.
                    foreach (var targetId in outgoingIds)
                    {
                        // Targets that are not in dtoById, such as excluded leader steps, are not
                        // followed.
                        if (dtoById.TryGetValue(targetId, out var nextDto))
                            await PopulateStepAndDownstreamAsync(nextDto);
                    }
                }
            }

            // Reloads one step's transitions, permissions and assignees straight from the database
            // and overwrites the values BuildStepDto took from the batch queries.
            async Task PopulateStepDraftsAsync(WorkflowTemplateStepDTO dto)
            {
                // The DTO is looked up again by id, so the changes land on the instance held in
                // dtoById and stepDtos. When dto comes from that same dictionary, this is the very
                // object the caller keeps using.
                if (!dtoById.TryGetValue(dto.Id, out var targetDto))
                    return;

                // Transitions — including Fields on conditions
                var rawTransitions = await _dmsDB.DmsFlowStepTransitions
                    .Where(t => t.FlowTemplateId == templateId)
                    .Include(t => t.TargetFlowTemplateStep)
                    .Include(t => t.DmsFlowStepTransitionConditions)
                        .ThenInclude(c => c.ExtraField)
                    .OrderBy(t => t.Priority)
                    .ToListAsync();
                // Every call queries all transitions of the template and keeps those whose source
                // is this step in memory. Priority order survives the Where, so transitions stay
                // in priority order.
                targetDto.Transitions = rawTransitions.Where(x => x.SourceFlowTemplateStepId == dto.Id).ToList();

                // Permissions (file + metadata)
                var docPerms = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                    .Join(_dmsDB.DmsCategories, p => p.CategoryId, c => c.Id, (p, c) => new { p, c })
                    .Where(x => x.p.FlowTemplateStepId == dto.Id)
                    .Select(x => new DocumentPermissionsDTO
                    {
                        Id = x.p.Id,
                        FlowTemplateStepId = x.p.FlowTemplateStepId,
                        CategoryId = x.p.CategoryId,
                        CategoryName = x.c.Name,
                        CanView = x.p.CanView,
                        CanAdd = x.p.CanAddEdit,
                        CanSign = x.p.CanSign,
                        IsRequired = x.p.IsAddMandatory
                    })
                    .ToListAsync();
                // Replaces the list outright; a step with no rows ends up with an empty list
                // rather than the earlier grouped one.
                targetDto.DocumentPermissions = docPerms;

                var metaPerms = await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                    .Join(_dmsDB.DmsExtraFields, p => p.ExtraFieldId, ef => ef.Id, (p, ef) => new { p, ef })
                    .Where(x => x.p.FlowTemplateStepId == dto.Id)
                    .Select(x => new MetadataPermissionDTO
                    {
                        Id = x.p.Id,
                        FlowTemplateStepId = x.p.FlowTemplateStepId,
                        ExtraFieldId = x.p.ExtraFieldId,
                        ExtraFieldName = x.ef.Name,
                        CanView = x.p.CanView,
                        CanAdd = x.p.CanAdd
                    })
                    .ToListAsync();
                // Same replacement for metadata permissions, scoped to this single step id.
                targetDto.MetadataPermissions = metaPerms;

                // assignees
                var raw = await _dmsDB.DmsFlowTamplateStepAssignees
                     .Where(a => a.FlowTamplateStepId == dto.Id)
                     .ToListAsync();

                // IDs referenced in assignees
                var deptIds = raw.Where(a => a.DepartmentId.HasValue).Select(a => a.DepartmentId!.Value).Distinct().ToList();
                // Ids are collected per step here, so each step issues its own department and user
                // name queries.
                var persIds = raw.Where(a => a.PersonId.HasValue).Select(a => a.PersonId!.Value).Distinct().ToList();

                // Lookups
                var departmentNames = deptIds.Count == 0
                    ? new Dictionary<int, string>()
                    : await _dmsDB.DepartmentsViews.Where(d => deptIds.Contains(d.Id.Value))
                                             .ToDictionaryAsync(d => d.Id.Value, d => d.Name);

                // An empty id list skips the query, leaving UserName null for each assignee
                // without a PersonId.
                var userNames = persIds.Count == 0
                    ? new Dictionary<int, string>()
                    : await _dmsDB.UsersViews.Where(u => persIds.Contains(u.Id.Value))
                                            .ToDictionaryAsync(u => u.Id.Value, u => u.UserName);

                // Attach resolved names straight into each assignee DTO
                targetDto.Assignees = raw.Select(a => new StepAssigneeDTO
                {
                    Id = a.Id,
                    FlowTamplateStepId = a.FlowTamplateStepId,
                    DepartmentId = a.DepartmentId,
                    PersonId = a.PersonId,
                    CanEdit = a.CanEdit,
                    DepartmentName = a.DepartmentId.HasValue && departmentNames.TryGetValue(a.DepartmentId.Value, out var d) ? d : null,
                    UserName = a.PersonId.HasValue && userNames.TryGetValue(a.PersonId.Value, out var u) ? u : null
                }).ToList();
            }
        }
    }
}
