/*
 * Provides the private helpers the workflow service uses to shape query results. Small row records
 * carry projected columns. A tree builder maps flow-template steps to DTOs and attaches each
 * transition's off-main-path branch steps. A file context turns file steps into grid rows, and a
 * visibility context answers which chains the current user sees. A navigation context checks step
 * moves along a chain. Every helper reads lookups that the caller must fill through its properties
 * before calling its methods; only ResolveSendWorkflowTargetNames queries the database itself,
 * through the owning service.
 */
using System.Text.Json;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Registration data for one file folder, stored in RegByFolder by FileFolderId; it
        /// supplies the petent lookup key, the outgoing number and the deadline values copied into
        /// RegistrationDTO.
        /// </summary>
        private sealed record PetentRegistrationRow(
            int FileFolderId,
            int? PetentId,
            string? PetentType,
            string? PetentOutgoingNumber,
            int? DeadlineDays,
            DateTime? DeadlineDate);

        /// <summary>
        /// RootId ties every version of a template together, so CurrentTemplateVersions is keyed by
        /// RootId while TemplateVersions is keyed by the template Id itself.
        /// </summary>
        private sealed record TemplateVersionRow(int Id, int VersionNumber, int RootId);

        /// <summary>
        /// One tag row per folder; ToWorkflowFile groups the rows by Name, so duplicate names
        /// collapse to one tag.
        /// </summary>
        private sealed record FileTagRow(int FileFolderId, string? Name, string? Color);

        /// <summary>
        /// Read by IsLeaderOrInLeaderlessDepartment; a null IsLeader counts as not a leader.
        /// </summary>
        private sealed record DepartmentLeaderRow(int DepartmentId, bool? IsLeader);

        /// <summary>
        /// The slice of a template step that the branch walk in LeadsToStep needs.
        /// </summary>
        private sealed record TemplateStepRow(int Id, bool IsMainPath, int? ResumeFlowTemplateStepId);

        /// <summary>Builds the step tree of a flow template: assignees, permissions, transitions and branch steps.</summary>
        private sealed class FlowTemplateStepTreeBuilder
        {
            /// <summary>
            /// Used only for its database context, when send-target names are resolved.
            /// </summary>
            public WorkFlowService Service { get; set; } = null!;
            public DmsFlowTamplate Template { get; set; } = null!;
            /// <summary>
            /// Ids whose meaning depends on Template.SendWorkflowTargetType: user, department or
            /// group ids.
            /// </summary>
            public List<int> TargetIds { get; set; } = new List<int>();
            /// <summary>
            /// Id-to-name maps read by MapAssignee; an id missing from its map yields a null name
            /// rather than an error.
            /// </summary>
            public Dictionary<int, string> DepartmentsLookup { get; set; } = new Dictionary<int, string>();
            public Dictionary<int, string> UsersLookup { get; set; } = new Dictionary<int, string>();
            /// <summary>
            /// Keyed by template step Id; MapStep reads it, and MapAssignees produces lists of this
            /// shape.
            /// </summary>
            public Dictionary<int, List<StepAssigneeDTO>> AssigneesGrouped { get; set; } = new Dictionary<int, List<StepAssigneeDTO>>();
            public Dictionary<int, List<DocumentPermissionsDTO>> FilePermissionsGrouped { get; set; } = new Dictionary<int, List<DocumentPermissionsDTO>>();
            public Dictionary<int, List<MetadataPermissionDTO>> PermissionsGrouped { get; set; } = new Dictionary<int, List<MetadataPermissionDTO>>();
            public Dictionary<int, List<DmsFlowStepTransition>> TransitionsGrouped { get; set; } = new Dictionary<int, List<DmsFlowStepTransition>>();
            /// <summary>
            /// Template step ids whose transitions already have branch steps; it stops
            /// PopulateBranchSteps from repeating work or recursing forever on cycles.
            /// </summary>
            public HashSet<int> Populated { get; set; } = new HashSet<int>();
            /// <summary>
            /// Must hold the mapped DTO of every step a branch can reach. Branch lists hold these
            /// same instances, so one step DTO can appear under several transitions.
            /// </summary>
            public Dictionary<int, WorkflowTemplateStepDTO> DtoById { get; set; } = new Dictionary<int, WorkflowTemplateStepDTO>();
            /// <summary>
            /// Source of each step's ResumeFlowTemplateStepId, which the branch walk follows to
            /// move from one branch step to the next.
            /// </summary>
            public Dictionary<int, DmsFlowTamplateStep> DbStepById { get; set; } = new Dictionary<int, DmsFlowTamplateStep>();

            /// <summary>
            /// Returns null when the target type is blank, there are no ids, or the type is
            /// unknown. A known type with no matching rows gives an empty string. For example, type
            /// "department" with ids [3, 7] gives the two department names joined by ", ", in the
            /// order the query returns them. Ids with no row are dropped.
            /// </summary>
            public string? ResolveSendWorkflowTargetNames()
            {
                if (string.IsNullOrWhiteSpace(Template.SendWorkflowTargetType) || TargetIds.Count == 0)
                    return null;

                switch (Template.SendWorkflowTargetType)
                {
                    case "user":
                        var userNames = Service._dmsDB.UsersViews
                            .Where(u => TargetIds.Contains((int)u.Id))
                            .Select(u => u.UserName)
                            .ToList();
                        return string.Join(", ", userNames);
                    case "department":
                        var departmentNames = Service._dmsDB.DepartmentsViews
                            .Where(d => TargetIds.Contains((int)d.Id))
                            .Select(d => d.Name)
                            .ToList();
                        return string.Join(", ", departmentNames);
                    case "group":
                        var groupNames = Service._dmsDB.GroupsViews
                            .Where(g => TargetIds.Contains((int)g.Id))
                            .Select(g => g.Name)
                            .ToList();
                        return string.Join(", ", groupNames);
                }

                return null;
            }

            /// <summary>
            /// The group key is ignored; each element is mapped on its own by MapAssignee.
            /// </summary>
            public List<StepAssigneeDTO> MapAssignees(IGrouping<int, DmsFlowTamplateStepAssignee> group)
                => group.Select(MapAssignee).ToList();

            /// <summary>
            /// A name is filled only when its id is set and present in the matching lookup;
            /// otherwise it is null.
            /// </summary>
            public StepAssigneeDTO MapAssignee(DmsFlowTamplateStepAssignee assignee)
            {
                return new StepAssigneeDTO
                {
                    DepartmentId = assignee.DepartmentId,
                    DepartmentName = assignee.DepartmentId.HasValue
                        && DepartmentsLookup.TryGetValue(assignee.DepartmentId.Value, out var departmentName)
                            ? departmentName
                            : null,
                    PersonId = assignee.PersonId,
                    PersonName = assignee.PersonId.HasValue
                        && UsersLookup.TryGetValue(assignee.PersonId.Value, out var personName)
                            ? personName
                            : null,
                    ApprovalType = assignee.ApprovalType
                };
            }

            /// <summary>
            /// Builds one step DTO from the grouped lookups. A step with no entry in a lookup gets
            /// an empty list, never null. ClientKey is "step-{Id}", the same format as each
            /// transition's TargetStepClientKey, so step 12 yields "step-12" on both sides and
            /// clients can link them. ExternalSigningJson is deserialized only when non-empty;
            /// malformed JSON makes JsonSerializer throw. Transition conditions are ordered by
            /// SortOrder.
            /// </summary>
            public WorkflowTemplateStepDTO MapStep(DmsFlowTamplateStep s)
            {
                AssigneesGrouped.TryGetValue(s.Id, out var stepAssignees);
                // An assignee counts as department leader when only a department is set.
                // DepartmentId 5 with no PersonId gives true; DepartmentId 5 with PersonId 8 gives
                // false.
                var assignees = (stepAssignees ?? new List<StepAssigneeDTO>())
                    .Select(a => new FlowTemplateAssigneeDTO
                    {
                        DepartmentId = a.DepartmentId,
                        DepartmentName = a.DepartmentName,
                        PersonId = a.PersonId,
                        PersonName = a.PersonName,
                        ApprovalType = a.ApprovalType,
                        IsDeptLeader = a.DepartmentId.HasValue && !a.PersonId.HasValue
                    })
                    .ToList();

                FilePermissionsGrouped.TryGetValue(s.Id, out var documentPermissions);
                PermissionsGrouped.TryGetValue(s.Id, out var modulePermissions);
                TransitionsGrouped.TryGetValue(s.Id, out var transitions);

                return new WorkflowTemplateStepDTO
                {
                    Id = s.Id,
                    ClientKey = $"step-{s.Id}",
                    Name = s.Name,
                    OrderIndex = s.OrderIndex,
                    StepType = s.StepType,
                    ExternalSigning = string.IsNullOrEmpty(s.ExternalSigningJson)
                        ? null
                        : JsonSerializer.Deserialize<ExternalSigningConfiguration>(s.ExternalSigningJson),
                    Tags = s.Tags,
                    Operations = s.Observations,
                    DeadlineHours = s.DeadlineHours,
                    NextFlowTemplateId = s.NextFlowTemplateId,
                    ApprovalType = s.ApprovalType,
                    WasPersonManuallySelected = s.WasPersonManuallySelected,
                    IsParallel = s.IsParallel,
                    AdvancePolicy = s.AdvancePolicy,
                    ReturnPolicy = s.ReturnPolicy,
                    SendEmailOnEnter = s.SendEmailOnEnter,
                    IsMainPath = s.IsMainPath,
                    ResumeFlowTemplateStepId = s.ResumeFlowTemplateStepId,
                    Assignees = assignees,
                    ModulePermissions = modulePermissions ?? new List<MetadataPermissionDTO>(),
                    DocumentPermissions = documentPermissions ?? new List<DocumentPermissionsDTO>(),
                    Transitions = (transitions ?? new List<DmsFlowStepTransition>())
                        .Select(t => new FlowStepTransitionDTO
                        {
                            Id = t.Id,
                            Name = t.Name,
                            Priority = t.Priority,
                            MatchMode = t.MatchMode,
                            IsDefault = t.IsDefault,
                            IsActive = t.IsActive,
                            TargetFlowTemplateStepId = t.TargetFlowTemplateStepId,
                            TargetStepClientKey = $"step-{t.TargetFlowTemplateStepId}",
                            TargetStepName = t.TargetFlowTemplateStep?.Name,
                            TargetStepOrderIndex = t.TargetFlowTemplateStep?.OrderIndex,
                            Conditions = t.DmsFlowStepTransitionConditions
                                .OrderBy(c => c.SortOrder)
                                .Select(c => new FlowStepTransitionConditionDTO
                                {
                                    Id = c.Id,
                                    ExtraFieldId = c.ExtraFieldId,
                                    ExtraFieldName = c.ExtraField?.Name,
                                    ExtraFieldTypeCode = c.ExtraField?.TypeCode,
                                    Operator = c.Operator,
                                    StringValue = c.StringValue,
                                    NumberValue = c.NumberValue,
                                    BooleanValue = c.BooleanValue,
                                    DateTimeValue = c.DateTimeValue,
                                    IntValue = c.IntValue,
                                    StringValueTo = c.StringValueTo,
                                    NumberValueTo = c.NumberValueTo,
                                    DateTimeValueTo = c.DateTimeValueTo,
                                    IntValueTo = c.IntValueTo,
                                    SortOrder = c.SortOrder
                                })
                                .ToList()
                        })
                        .ToList()
                };
            }

            /// <summary>Attaches to each transition the off-main-path steps reached until the branch resumes.</summary>
            public void PopulateBranchSteps(WorkflowTemplateStepDTO source)
            {
                // The id is marked before the transitions are walked, so a branch that loops back
                // to this step returns here at once.
                if (!Populated.Add(source.Id)) return;

                foreach (var transition in source.Transitions)
                {
                    // Each transition gets its own list, so a transition that leaves the main path
                    // at once ends with an empty list.
                    var branchSteps = new List<WorkflowTemplateStepDTO>();
                    var cursor = transition.TargetFlowTemplateStepId;
                    var seen = new HashSet<int>();

                    // The walk stops at a non-positive id, at the source's resume step (where the
                    // branch rejoins), at an id already seen, at an id with no DTO, or at a
                    // main-path step. Example: source resumes at 40 and the transition targets 21.
                    // Step 21 is off-path and resumes at 22; step 22 is off-path and resumes at
                    // 40. The branch is [21, 22].
                    while (cursor > 0
                        && cursor != source.ResumeFlowTemplateStepId
                        && seen.Add(cursor)
                        && DtoById.TryGetValue(cursor, out var step)
                        && !step.IsMainPath)
                    {
                        // Nested branches of this step are attached before it is added, so the
                        // result is filled depth-first.
                        PopulateBranchSteps(step);
                        branchSteps.Add(step);

                        // A branch step with no resume id is included but ends the branch.
                        if (!DbStepById.TryGetValue(cursor, out var dbStep) || !dbStep.ResumeFlowTemplateStepId.HasValue)
                            break;
                        cursor = dbStep.ResumeFlowTemplateStepId.Value;
                    }

                    // Replaces whatever BranchSteps the transition held before.
                    transition.BranchSteps = branchSteps;
                }
            }
        }

        /// <summary>Lookups used to turn workflow file steps into grid rows.</summary>
        private sealed class WorkflowFileContext
        {
            /// <summary>
            /// The user for whom the pending, read-only and assignment checks are computed.
            /// </summary>
            public int CurrentUserId { get; set; }
            public List<int> StepIdsAssignedToUser { get; set; } = new List<int>();
            /// <summary>
            /// Keyed by file step Id (fs.Id), unlike the template-step-keyed collections.
            /// </summary>
            public HashSet<int> AssignedByPlan { get; set; } = new HashSet<int>();
            /// <summary>
            /// Step group id to the user ids still pending in that group; AllByGroup holds every
            /// user of the group.
            /// </summary>
            public Dictionary<int, List<int>> PendingByGroup { get; set; } = new Dictionary<int, List<int>>();
            public List<int> AssignedToMeFolderIds { get; set; } = new List<int>();
            public List<int> VisibleFileFolderIds { get; set; } = new List<int>();
            /// <summary>
            /// Template step id to planned assignee user ids.
            /// </summary>
            public Dictionary<int, List<int>> AssigneesByStep { get; set; } = new Dictionary<int, List<int>>();
            /// <summary>
            /// Keyed by nullable int; lookups with a plain int convert implicitly.
            /// </summary>
            public Dictionary<int?, string> Users { get; set; } = new Dictionary<int?, string>();
            public Dictionary<int, int?> InitiatorByFolder { get; set; } = new Dictionary<int, int?>();
            public Dictionary<int, List<int>> AllByGroup { get; set; } = new Dictionary<int, List<int>>();
            public Dictionary<int, PetentRegistrationRow> RegByFolder { get; set; } = new Dictionary<int, PetentRegistrationRow>();
            public PetentDirectory PetentDirectory { get; set; } = null!;
            public Dictionary<int, int?> TemplateIdByFolder { get; set; } = new Dictionary<int, int?>();
            public Dictionary<int, string> TemplateNames { get; set; } = new Dictionary<int, string>();
            public List<int> InitiatorStepIds { get; set; } = new List<int>();
            public Dictionary<int, TemplateVersionRow> TemplateVersions { get; set; } = new Dictionary<int, TemplateVersionRow>();
            public Dictionary<int, int> CurrentTemplateVersions { get; set; } = new Dictionary<int, int>();
            public List<FileTagRow> FileTags { get; set; } = new List<FileTagRow>();

            /// <summary>
            /// True for a step that no group or user has taken yet, when the current user is a
            /// planned assignee or the template step's person. FlowTamplateStep must be set, since
            /// it is read without a null check.
            /// </summary>
            public bool IsUnassignedStepOfUser(DmsFilesStep fs)
            {
                return fs.StepGroupId == null
                    && fs.UserId == null
                    && (StepIdsAssignedToUser.Contains(fs.FlowTamplateStepId)
                        || fs.FlowTamplateStep.PersonId == CurrentUserId);
            }

            public bool HasPendingWork(DmsFilesStep fs)
            {
                // Only grouped steps can be pending for the user through the group; an ungrouped
                // step gives false here.
                var pendingForUser = fs.StepGroupId.HasValue
                    && PendingByGroup.TryGetValue(fs.StepGroupId.Value, out var pendingUserIds)
                    && pendingUserIds.Contains(CurrentUserId);

                // WorkflowScopePolicy makes the final decision; external-signing steps are flagged
                // so it can treat them apart.
                return WorkflowScopePolicy.HasPendingWork(
                    fs.StepGroupId,
                    fs.UserId,
                    CurrentUserId,
                    AssignedByPlan.Contains(fs.Id),
                    pendingForUser,
                    fs.FlowTamplateStep.StepType == ExternalSigningType);
            }

            /// <summary>
            /// Matches the current user's own membership rows that name a department.
            /// </summary>
            public bool IsCurrentUserDepartment(DirectoryUserDepartment m)
                => m.UserId == CurrentUserId && m.DepartmentId.HasValue;

            public bool IsVisible(DmsFilesStep fs) => VisibleFileFolderIds.Contains(fs.FileFolderId);

            /// <summary>
            /// Precedence: the step's own user, then the planned assignees of its template step,
            /// then the template step's person, else an empty list. The assignee case returns the
            /// stored list instance itself.
            /// </summary>
            public List<int> GetAssignedUserIds(DmsFilesStep step)
            {
                if (step.UserId.HasValue)
                    return new List<int> { step.UserId.Value };
                if (AssigneesByStep.TryGetValue(step.FlowTamplateStepId, out var assignees))
                    return assignees;
                return step.FlowTamplateStep.PersonId.HasValue
                    ? new List<int> { step.FlowTamplateStep.PersonId.Value }
                    : new List<int>();
            }

            /// <summary>
            /// Ids missing from Users, or with blank names, are skipped; an empty input gives an
            /// empty string.
            /// </summary>
            public string FormatUserNames(IEnumerable<int> ids)
            {
                return string.Join(", ", ids
                    .Select(id => Users.TryGetValue(id, out var name) ? name : null)
                    .Where(n => !string.IsNullOrWhiteSpace(n)));
            }

            public WorkflowFileDTO ToWorkflowFile(DmsFilesStep fs)
            {
                // Leaves initiatorUserId null when the folder has no entry.
                InitiatorByFolder.TryGetValue(fs.FileFolderId, out var initiatorUserId);

                List<int> inWorkUserIds;
                // For a grouped step, "in work" means users still pending in the group; otherwise
                // it falls back to the assigned users.
                if (fs.StepGroupId.HasValue)
                    inWorkUserIds = PendingByGroup.TryGetValue(fs.StepGroupId.Value, out var pending) ? pending : new List<int>();
                else
                    inWorkUserIds = GetAssignedUserIds(fs);

                List<int> fileAssignedUserIds;
                // For a grouped step, "assigned" means every user in the group, so it can hold
                // more ids than the in-work list.
                if (fs.StepGroupId.HasValue)
                    fileAssignedUserIds = AllByGroup.TryGetValue(fs.StepGroupId.Value, out var all) ? all : new List<int>();
                else
                    fileAssignedUserIds = GetAssignedUserIds(fs);

                var inWorkByName = FormatUserNames(inWorkUserIds);
                var assignedByName = FormatUserNames(fileAssignedUserIds);

                // Null when the folder has no registration or the directory resolves no petent.
                var petentName = RegByFolder.TryGetValue(fs.FileFolderId, out var petentReg)
                    ? PetentDirectory.Resolve(petentReg.PetentType, petentReg.PetentId)?.Name
                    : null;
                var petentOutGoingNumber = RegByFolder.TryGetValue(fs.FileFolderId, out var petentReg2)
                    ? petentReg2.PetentOutgoingNumber
                    : null;

                // Set only when the folder has a template id and that template has a name in
                // TemplateNames.
                string? flowTemplateName = null;
                if (TemplateIdByFolder.TryGetValue(fs.FileFolderId, out var nameTemplateId)
                    && nameTemplateId.HasValue
                    && TemplateNames.TryGetValue(nameTemplateId.Value, out var tName))
                {
                    flowTemplateName = tName;
                }

                // A null templateId makes all three version fields below null.
                TemplateIdByFolder.TryGetValue(fs.FileFolderId, out var templateId);

                // External-signing steps show a fixed label for both names and are always
                // read-only. Other steps are editable only for users in the in-work list: with
                // group pending [4, 6], user 6 can edit and user 5 cannot. Versions: a template 15
                // row (version 2, root 10) with CurrentTemplateVersions[10] = 4 gives version 2,
                // current 4 and root 10. A null FileId or CategoryId becomes 0. Registratura is
                // null without a registration row. Tags sharing a name keep the first row's color.
                return new WorkflowFileDTO
                {
                    FileFolderId = fs.FileFolderId,
                    FileName = fs.FileFolder.Name,
                    FileId = fs.FileFolder.FileId ?? 0,
                    ParentId = fs.FileFolder.ParentId,
                    StepName = fs.FlowTamplateStep.Name,
                    StepType = fs.FlowTamplateStep.StepType,
                    InitiatorUserId = initiatorUserId,
                    InitiatorUserName = initiatorUserId.HasValue && Users.ContainsKey(initiatorUserId.Value) ? Users[initiatorUserId.Value] : null,
                    CategoryId = fs.FileFolder.CategoryId ?? 0,
                    AssignedUsers = fileAssignedUserIds,
                    AssignedByName = fs.FlowTamplateStep.StepType == ExternalSigningType
                        ? "Utilizator extern"
                        : string.IsNullOrWhiteSpace(assignedByName) ? null : assignedByName,
                    InWorkUsers = inWorkUserIds,
                    InWorkByName = fs.FlowTamplateStep.StepType == ExternalSigningType
                        ? "Utilizator extern"
                        : string.IsNullOrWhiteSpace(inWorkByName) ? null : inWorkByName,
                    IsReadOnly = fs.FlowTamplateStep.StepType == ExternalSigningType
                        || !inWorkUserIds.Contains(CurrentUserId),
                    IsInitiatorStep = InitiatorStepIds.Contains(fs.FlowTamplateStepId),
                    EntryDate = fs.EntryDate,
                    FlowTamplateStepId = fs.FlowTamplateStepId,
                    FlowTemplateId = templateId,
                    FlowTemplateVersion = templateId.HasValue && TemplateVersions.TryGetValue(templateId.Value, out var v) ? v.VersionNumber : null,
                    CurrentFlowTemplateVersion = templateId.HasValue && TemplateVersions.TryGetValue(templateId.Value, out var vv) && CurrentTemplateVersions.TryGetValue(vv.RootId, out var curVer) ? curVer : null,
                    FlowTemplateRootId = templateId.HasValue && TemplateVersions.TryGetValue(templateId.Value, out var vvv) ? vvv.RootId : null,
                    Comments = fs.Comments,
                    Tags = FileTags
                        .Where(t => t.FileFolderId == fs.FileFolderId)
                        .GroupBy(t => t.Name)
                        .Select(g => new TagDTO { Name = g.Key, Color = g.First().Color })
                        .ToList(),
                    Operations = fs.FlowTamplateStep.Observations,
                    DeadlineHours = fs.FlowTamplateStep.DeadlineHours,
                    Registratura = RegByFolder.TryGetValue(fs.FileFolderId, out var reg) ? new RegistrationDTO
                    {
                        DeadlineDays = reg.DeadlineDays,
                        DeadlineDate = reg.DeadlineDate
                    } : null,
                    FlowTemplateName = flowTemplateName,
                    PetentName = petentName,
                    PetentOutGoingNumber = petentOutGoingNumber,
                };
            }
        }

        /// <summary>Which workflow chains a user has taken part in, leads or is planned for.</summary>
        private sealed class WorkflowVisibilityContext
        {
            /// <summary>
            /// Shares the current user id and assigned-folder list with the file context.
            /// </summary>
            public WorkflowFileContext Files { get; set; } = null!;
            /// <summary>
            /// Group ids in which the user took part earlier; they feed HasParticipated for grouped
            /// steps.
            /// </summary>
            public HashSet<int> HistoricalGroupIds { get; set; } = new HashSet<int>();
            public List<int> DepartmentIds { get; set; } = new List<int>();
            /// <summary>
            /// Departments that have at least one leader, read by IsLeaderOrInLeaderlessDepartment.
            /// </summary>
            public List<int> DepartmentsWithLeaders { get; set; } = new List<int>();
            public List<int> PlannedTemplateIds { get; set; } = new List<int>();
            public HashSet<int> ParticipatedFolderIds { get; set; } = new HashSet<int>();
            public List<int> ActiveChainFolderIds { get; set; } = new List<int>();
            public HashSet<int> PlannedFolderIds { get; set; } = new HashSet<int>();

            /// <summary>
            /// Delegates to WorkflowScopePolicy, adding whether the step's group is in the user's
            /// history.
            /// </summary>
            public bool HasParticipated(DmsFilesStep s)
                => WorkflowScopePolicy.HasParticipated(s.StepGroupId, s.UserId, s.Status, Files.CurrentUserId,
                    s.StepGroupId.HasValue && HistoricalGroupIds.Contains(s.StepGroupId.Value));

            /// <summary>
            /// Matches the leader rows, with a user id, of departments the current user belongs to;
            /// a null IsLeader counts as not a leader.
            /// </summary>
            public bool IsLeaderOfUserDepartment(DirectoryUserDepartment m)
                => m.DepartmentId.HasValue
                   && DepartmentIds.Contains(m.DepartmentId.Value)
                   && m.IsLeader.GetValueOrDefault()
                   && m.UserId.HasValue;

            /// <summary>
            /// A department with a leader keeps only its leader rows. A department absent from
            /// DepartmentsWithLeaders keeps all rows. For example, department 4 with a leader keeps
            /// only leaders, while leaderless department 3 keeps every member.
            /// </summary>
            public bool IsLeaderOrInLeaderlessDepartment(DepartmentLeaderRow m)
                => m.IsLeader.GetValueOrDefault() || !DepartmentsWithLeaders.Contains(m.DepartmentId);

            /// <summary>
            /// Uses FlowTamplateId, else SystemForTemplateId, else 0. The value 0 matches only if
            /// PlannedTemplateIds contains 0.
            /// </summary>
            public bool IsPlannedTemplateStep(DmsFilesStep s)
                => PlannedTemplateIds.Contains(s.FlowTamplateStep.FlowTamplateId ?? s.FlowTamplateStep.SystemForTemplateId.GetValueOrDefault());

            /// <summary>
            /// Participation and active-chain membership are merged into one flag before
            /// WorkflowScopePolicy decides.
            /// </summary>
            public bool IsVisibleActive(int id)
                => WorkflowScopePolicy.IsVisibleActive(
                    Files.AssignedToMeFolderIds.Contains(id),
                    ParticipatedFolderIds.Contains(id) || ActiveChainFolderIds.Contains(id),
                    PlannedFolderIds.Contains(id));
        }

        /// <summary>Checks used when moving a file to another step of its chain.</summary>
        private sealed class StepNavigationContext
        {
            /// <summary>
            /// The file step being moved; IsCompletedTargetStep excludes it from matches.
            /// </summary>
            public DmsFilesStep Current { get; set; } = null!;
            public int TargetFlowTemplateStepId { get; set; }
            public Dictionary<int, TemplateStepRow> Steps { get; set; } = new Dictionary<int, TemplateStepRow>();
            /// <summary>
            /// Template step id that LeadsToCursor checks transitions against.
            /// </summary>
            public int Cursor { get; set; }

            /// <summary>
            /// Matches an earlier completion of the target template step. It needs both a
            /// completion date and the exact status "Completed".
            /// </summary>
            public bool IsCompletedTargetStep(DmsFilesStep step)
                => step.Id != Current.Id
                   && step.FlowTamplateStepId == TargetFlowTemplateStepId
                   && step.CompletionDate.HasValue
                   && step.Status == "Completed";

            /// <summary>
            /// Walks a transition's branch in the same way as PopulateBranchSteps, using
            /// TemplateStepRow data. It returns true only when memberStepId is reached off the main
            /// path before the branch rejoins. The resume and main-path checks come first, so a
            /// member that is the resume step or on the main path gives false. Example: source
            /// resumes at 40, target 21 resumes at 22, member 22 gives true, and member 40 gives
            /// false.
            /// </summary>
            public bool LeadsToStep(DmsFlowStepTransition transition, int memberStepId)
            {
                var cursor = transition.TargetFlowTemplateStepId;
                var seen = new HashSet<int>();
                int? resumeStepId = Steps.TryGetValue(transition.SourceFlowTemplateStepId, out var source)
                    ? source.ResumeFlowTemplateStepId
                    : null;

                while (cursor > 0 && seen.Add(cursor) && Steps.TryGetValue(cursor, out var step))
                {
                    // A source without a row, or without a resume id, has no rejoin point, so only
                    // main-path steps, cycles or missing rows end the walk.
                    if (resumeStepId.HasValue && cursor == resumeStepId.Value) break;
                    if (step.IsMainPath) break;
                    if (cursor == memberStepId) return true;
                    if (!step.ResumeFlowTemplateStepId.HasValue) break;
                    cursor = step.ResumeFlowTemplateStepId.Value;
                }

                return false;
            }

            /// <summary>
            /// Binds Cursor so the check can be passed as a one-argument predicate.
            /// </summary>
            public bool LeadsToCursor(DmsFlowStepTransition item) => LeadsToStep(item, Cursor);
        }
    }
}
