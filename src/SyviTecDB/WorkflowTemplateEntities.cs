/*
 * Maps the workflow-template part of the schema to Entity Framework Core entities. A versioned
 * template row owns its steps, deliverable categories and transaction steps. Each step carries its
 * assignees, folder, department links, files and rule values. Tables keyed by a step id hold step
 * actions (HTTP calls, e-mails, tasks and their task runs), routing (conditional transitions with
 * metadata conditions, routes, group routes), and view, add and sign permissions. Step groups and
 * their assignees record users acting together on a folder's step. Every entity is exposed as a
 * DbSet on both IApplicationDbContext and ApplicationDbContext, and ConfigureWorkflowTemplates
 * sets up the template-to-own-category relation with the fluent API.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>How a step reached by several routes waits for its incoming branches.</summary>
    public enum DmsFlowMergeKind
    {
        /// <summary>
        /// The numbers are explicit, and under EF Core's default enum mapping they are what the
        /// column stores, so renumbering would change the meaning of existing rows. Because Any is
        /// 0, a DmsFlowStepRoute created without setting MergeStrategy gets Any.
        /// </summary>
        Any = 0,
        All = 1
    }

    /// <summary>A workflow template (one row per version; the live version is not archived).</summary>
    public partial class DmsFlowTamplate
    {
        /// <summary>
        /// Primary key by EF Core's Id naming convention; since each version is its own row, each
        /// version has its own Id.
        /// </summary>
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        /// <summary>
        /// Nullable foreign key behind the Category navigation, configured in
        /// ConfigureWorkflowTemplates. CategoryIds below is a separate column that no navigation
        /// reads, so the model does not keep the two in step.
        /// </summary>
        public int? CategoryId { get; set; }
        /// <summary>Every category the template applies to (integer[] column).</summary>
        public List<int> CategoryIds { get; set; } = new List<int>();
        public int? DeadlineHours { get; set; }
        public string? AiDossierCheckPrompt { get; set; }
        /// <summary>
        /// Plain nullable column; no navigation or relation is declared for it in this file.
        /// </summary>
        public int? NextFlowTemplateId { get; set; }
        public string? SendWorkflowTargetType { get; set; }
        /// <summary>JSON array of the target ids.</summary>
        public string? SendWorkflowTargeIds { get; set; }
        public int? RootFolderId { get; set; }
        /// <summary>
        /// Nullable, so there are three states. EF Core keeps C# null semantics in LINQ, so a
        /// filter on IsDeleted == false skips rows where it is null, while IsDeleted != true keeps
        /// them.
        /// </summary>
        public bool? IsDeleted { get; set; }
        /// <summary>
        /// Unlike IsDeleted this is non-nullable, so it is always true or false and starts as false
        /// on a new object.
        /// </summary>
        public bool IsArchived { get; set; }
        public DateTime? ArchivedAt { get; set; }
        /// <summary>
        /// A new object starts at 1 without the caller setting anything, and EF Core writes that
        /// value on insert.
        /// </summary>
        public int VersionNumber { get; set; } = 1;
        /// <summary>
        /// No navigation is declared, so EF Core maps this as a plain column with no relation.
        /// </summary>
        public int? VersionRootId { get; set; }
        public DateTime? VersionCreatedAt { get; set; }
        public int? VersionCreatedByUserId { get; set; }
        public string? VersionGraphKey { get; set; }
        public string? FreezeState { get; set; }

        /// <summary>The template's own category (CategoryId); configured in ConfigureWorkflowTemplates.</summary>
        public DmsCategory? Category { get; set; }

        /// <summary>Categories that name this template as their flow (DmsCategory.FlowTamplateId).</summary>
        [InverseProperty(nameof(DmsCategory.FlowTamplate))]
        public ICollection<DmsCategory> DmsCategories { get; set; } = new List<DmsCategory>();

        /// <summary>
        /// Paired with DmsFlowTamplateStep.FlowTamplate through that property's InverseProperty.
        /// All collections here start as empty lists, so adding to a newly created template needs
        /// no null check.
        /// </summary>
        public ICollection<DmsFlowTamplateStep> DmsFlowTamplateSteps { get; set; } = new List<DmsFlowTamplateStep>();
        /// <summary>
        /// Filled through DmsFlowTemplateDeliverable.FlowTemplate, whose InverseProperty names this
        /// collection.
        /// </summary>
        public ICollection<DmsFlowTemplateDeliverable> DmsFlowTemplateDeliverables { get; set; } = new List<DmsFlowTemplateDeliverable>();
        public ICollection<DmsFlowTemplateEntityBody> DmsFlowTemplateEntityBodies { get; set; } = new List<DmsFlowTemplateEntityBody>();
        public ICollection<DmsTransactionStep> DmsTransactionSteps { get; set; } = new List<DmsTransactionStep>();
    }

    /// <summary>A step of a workflow template.</summary>
    public partial class DmsFlowTamplateStep
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a step can be saved with no template; FlowTamplate below is the navigation
        /// over this key.
        /// </summary>
        public int? FlowTamplateId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Non-nullable, so a step saved without an explicit index gets 0.
        /// </summary>
        public int OrderIndex { get; set; }
        public string? StepType { get; set; }
        public string? ExternalSigningJson { get; set; }
        public int? DepartmentId { get; set; }
        public int? PersonId { get; set; }
        public string? Tags { get; set; }
        public string? Observations { get; set; }
        public int? DeadlineHours { get; set; }
        public int? NextFlowTemplateId { get; set; }
        public string? ApprovalType { get; set; }
        public bool WasPersonManuallySelected { get; set; }
        public bool IsParallel { get; set; }
        public string? AdvancePolicy { get; set; }
        public string? ReturnPolicy { get; set; }
        public bool? SendEmailOnEnter { get; set; }
        public bool IsEmailAlert { get; set; }
        /// <summary>
        /// Starts as true on a new object, so a step counts as main path unless a caller sets
        /// false.
        /// </summary>
        public bool IsMainPath { get; set; } = true;
        public int? ResumeFlowTemplateStepId { get; set; }
        public int? SystemForTemplateId { get; set; }
        public int? ClientStepIdFalse { get; set; }
        public int? ReturnTargetFlowTemplateStepId { get; set; }
        public bool? HasFilingOption { get; set; }
        public int? StatusId { get; set; }
        public int? SignatureTypeId { get; set; }
        public string? SignatureCoordinates { get; set; }
        public string? StampCoordinates { get; set; }
        public string? InstructionText { get; set; }
        public string? InstructionDetailsText { get; set; }
        public bool? CanRequestRevision { get; set; }
        public int? RevisionTargetTemplateStepId { get; set; }
        public int? OrderIndexBeforeRevision { get; set; }
        public string? LeaderMode { get; set; }
        public int? Deadline { get; set; }
        public string? ReadinessCriteria { get; set; }
        public bool? AllowParallelSteps { get; set; }
        public int? ParallelEndStepId { get; set; }
        public string? TargetDepartmentsRule { get; set; }
        public int? MergeWithPreviousStepId { get; set; }
        public int? MergeWithNextStepId { get; set; }
        public int? DmsDepartmentId { get; set; }
        public int? DepartmentLevelId { get; set; }
        public int? ActiveStepId { get; set; }
        public string? IssuedTo { get; set; }
        public string? Prerequisites { get; set; }
        public bool? IsCertified { get; set; }
        public bool? AllRequiredToApprove { get; set; }
        public string? AddNewFileLabelButtonName { get; set; }
        public string? Status { get; set; }
        public DateTime? DeadlineDate { get; set; }
        /// <summary>
        /// Non-nullable int with no navigation; a new object holds 0 until set.
        /// </summary>
        public int StepId { get; set; }
        public int? FileTamplateId { get; set; }
        public int? FileFolderId { get; set; }
        public bool? MultipleDocumentsAllowed { get; set; }
        public bool? DeclarativeAtProcessStart { get; set; }
        /// <summary>
        /// Null for a step with no parent; a value points at another row of this same table through
        /// ParentFlowTamplateStep.
        /// </summary>
        public int? ParentFlowTamplateStepId { get; set; }
        public int? FreezeSequence { get; set; }
        public DateTime? VersionCreatedAt { get; set; }
        public int? VersionCreatedByUserId { get; set; }

        /// <summary>
        /// JsonIgnore keeps System.Text.Json from serializing this back-reference; without it, a
        /// step loaded with its template would walk template, steps, template again. The
        /// InverseProperty pairs it with the template's DmsFlowTamplateSteps collection.
        /// </summary>
        [ForeignKey(nameof(FlowTamplateId))]
        [InverseProperty(nameof(ContextGeneral.DmsFlowTamplate.DmsFlowTamplateSteps))]
        [System.Text.Json.Serialization.JsonIgnore]
        public DmsFlowTamplate? FlowTamplate { get; set; }

        /// <summary>
        /// Both DmsFlowTamplate and this class have a collection named DmsFlowTamplateSteps, and
        /// nameof yields only that name. EF Core resolves InverseProperty on the navigation's
        /// target type, so here it is this class's child-step collection and at FlowTamplate it is
        /// the template's.
        /// </summary>
        [ForeignKey(nameof(ParentFlowTamplateStepId))]
        [InverseProperty(nameof(DmsFlowTamplateSteps))]
        public DmsFlowTamplateStep? ParentFlowTamplateStep { get; set; }

        /// <summary>Child steps (ParentFlowTamplateStepId).</summary>
        [InverseProperty(nameof(ParentFlowTamplateStep))]
        public ICollection<DmsFlowTamplateStep> DmsFlowTamplateSteps { get; set; } = new List<DmsFlowTamplateStep>();

        /// <summary>
        /// FileFolderId is nullable, so this relation is optional.
        /// </summary>
        [ForeignKey(nameof(FileFolderId))]
        public FileFolder? FileFolder { get; set; }

        /// <summary>The department shown in the history (not DepartmentId: departments come from the directory).</summary>
        [ForeignKey(nameof(DmsDepartmentId))]
        public DmsDepartment? DmsDepartment { get; set; }

        /// <summary>
        /// Optional relation over the nullable DepartmentLevelId.
        /// </summary>
        [ForeignKey(nameof(DepartmentLevelId))]
        public DmsDepartmentLevel? DepartmentLevel { get; set; }

        /// <summary>
        /// Explicit pairing with the assignee's FlowTamplateStep; since that side's key is
        /// non-nullable, an assignee cannot be saved without a step.
        /// </summary>
        [InverseProperty(nameof(DmsFlowTamplateStepAssignee.FlowTamplateStep))]
        public ICollection<DmsFlowTamplateStepAssignee> DmsFlowTamplateStepAssignees { get; set; } = new List<DmsFlowTamplateStepAssignee>();

        public ICollection<DmsFilesStep> DmsFilesSteps { get; set; } = new List<DmsFilesStep>();
        public ICollection<DmsFlowTamplateRuleValue> DmsRuleValues { get; set; } = new List<DmsFlowTamplateRuleValue>();
        public ICollection<DmsRuleDefinitionStepDef> DmsRuleDefinitionStepDefs { get; set; } = new List<DmsRuleDefinitionStepDef>();
    }

    /// <summary>A department, person or initiator that acts on a template step.</summary>
    public partial class DmsFlowTamplateStepAssignee
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable, so every assignee belongs to one step. Under EF Core's default
        /// conventions, a required relation like this cascades deletes from the step.
        /// </summary>
        public int FlowTamplateStepId { get; set; }
        public int? DepartmentId { get; set; }
        public int? PersonId { get; set; }
        public string? ApprovalType { get; set; }
        /// <summary>
        /// Nullable bool; null is a third state that a CanEdit == false filter excludes.
        /// </summary>
        public bool? CanEdit { get; set; }

        [ForeignKey(nameof(FlowTamplateStepId))]
        public DmsFlowTamplateStep? FlowTamplateStep { get; set; }
    }

    /// <summary>A document category a template expects as deliverable.</summary>
    public partial class DmsFlowTemplateDeliverable
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable key of the owning template, read by the FlowTemplate navigation below.
        /// </summary>
        public int FlowTemplateId { get; set; }
        public int CategoryId { get; set; }
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Paired with DmsFlowTamplate.DmsFlowTemplateDeliverables; since FlowTemplateId is not
        /// nullable, the relation is required.
        /// </summary>
        [ForeignKey(nameof(FlowTemplateId))]
        [InverseProperty(nameof(DmsFlowTamplate.DmsFlowTemplateDeliverables))]
        public DmsFlowTamplate? FlowTemplate { get; set; }
    }

    /// <summary>A deliverable category bound to a registered flow folder.</summary>
    public partial class DmsFlowDeliverable
    {
        public int Id { get; set; }
        /// <summary>
        /// No navigations are declared on this entity, so FileFolderId and CategoryId are plain
        /// columns.
        /// </summary>
        public int? FileFolderId { get; set; }
        public int? CategoryId { get; set; }
        public DateTime? CreatedAt { get; set; }
        /// <summary>
        /// These flags are nullable bools, so null is a distinct state that a == false filter
        /// leaves out.
        /// </summary>
        public bool? IsSelectedForFlow { get; set; }
        public bool? Submitted { get; set; }
        public bool? IsDeleted { get; set; }
    }

    /// <summary>An HTTP call made when a step is entered or completed.</summary>
    public partial class DmsFlowStepApiTrigger
    {
        public int Id { get; set; }
        /// <summary>
        /// No navigation to the step is declared, so in this file the link is only an int.
        /// </summary>
        public int FlowTemplateStepId { get; set; }
        public int UnitId { get; set; }
        public string? Trigger { get; set; }
        public bool IsApiDriven { get; set; }
        public string? ApiMethod { get; set; }
        public string? ApiUrl { get; set; }
        public string? ApiKey { get; set; }
        public string? ApiBodyTemplate { get; set; }
        /// <summary>
        /// Headers are held as one JSON string rather than a child table; the entity does not check
        /// its format.
        /// </summary>
        public string? ApiHeadersJson { get; set; }
        public string? ApiResponsePath { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>An e-mail sent when a step is completed.</summary>
    public partial class DmsFlowStepEmailAlert
    {
        public int Id { get; set; }
        /// <summary>
        /// Like the API trigger, the step link here is a bare int with no navigation.
        /// </summary>
        public int FlowTemplateStepId { get; set; }
        public int UnitId { get; set; }
        public string? RecipientType { get; set; }
        public int? PosIndex { get; set; }
        public string? SubjectTemplate { get; set; }
        public string? BodyTemplate { get; set; }
        /// <summary>JSON array of category ids whose files are attached.</summary>
        public string? AttachCategoryIdsJson { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>A task created in the tasks module when a step is entered or completed.</summary>
    public partial class DmsFlowStepTask
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int UnitId { get; set; }
        public string? Trigger { get; set; }
        public string? NameTemplate { get; set; }
        public string? DescriptionTemplate { get; set; }
        /// <summary>JSON array of the assignee user ids.</summary>
        public string? AssigneeIdsJson { get; set; }
        public int? PriorityId { get; set; }
        public int? ProgressId { get; set; }
        public int? TaskSolutionTypeId { get; set; }
        public string? SolutionHintTemplate { get; set; }
        public int? DueInHours { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>A task created for one step instance from one task configuration.</summary>
    public partial class DmsFlowStepTaskRun
    {
        /// <summary>
        /// Each run row ties one files step (FilesStepId) in one folder to one task configuration
        /// (ConfigId).
        /// </summary>
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int FileFolderId { get; set; }
        public int FilesStepId { get; set; }
        public int? FlowTemplateStepId { get; set; }
        public string? Trigger { get; set; }
        /// <summary>
        /// No navigation is declared; the model stores only the int.
        /// </summary>
        public int ConfigId { get; set; }
        /// <summary>
        /// Nullable, so a run row may hold no created task id.
        /// </summary>
        public int? CreatedTaskId { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>A conditional branch from one template step to another.</summary>
    public partial class DmsFlowStepTransition
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        /// <summary>
        /// FlowTemplateId and SourceFlowTemplateStepId have no navigation; only the target step is
        /// a mapped relation.
        /// </summary>
        public int FlowTemplateId { get; set; }
        public int SourceFlowTemplateStepId { get; set; }
        public int TargetFlowTemplateStepId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Non-nullable, so a transition saved without a priority gets 0.
        /// </summary>
        public int Priority { get; set; }
        public string? MatchMode { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// A new transition is active unless IsActive is set to false, while IsDefault starts
        /// false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// DmsFlowTamplateStep has no collection pointing back here, so EF Core builds a one-way
        /// relation. TargetFlowTemplateStepId is non-nullable, so the relation is required.
        /// </summary>
        [ForeignKey(nameof(TargetFlowTemplateStepId))]
        public DmsFlowTamplateStep? TargetFlowTemplateStep { get; set; }

        /// <summary>
        /// Paired with DmsFlowStepTransitionCondition.FlowStepTransition through that property's
        /// InverseProperty.
        /// </summary>
        public ICollection<DmsFlowStepTransitionCondition> DmsFlowStepTransitionConditions { get; set; } = new List<DmsFlowStepTransitionCondition>();
    }

    /// <summary>A metadata condition of a transition.</summary>
    public partial class DmsFlowStepTransitionCondition
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable, so a condition cannot be saved without its transition.
        /// </summary>
        public int FlowStepTransitionId { get; set; }
        public int ExtraFieldId { get; set; }
        public string? Operator { get; set; }
        /// <summary>
        /// Each value type has its own nullable column plus a To counterpart, and the entity
        /// requires none of them to be set.
        /// </summary>
        public string? StringValue { get; set; }
        public decimal? NumberValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public int? IntValue { get; set; }
        public string? StringValueTo { get; set; }
        public decimal? NumberValueTo { get; set; }
        public DateTime? DateTimeValueTo { get; set; }
        public int? IntValueTo { get; set; }
        /// <summary>
        /// Non-nullable; conditions saved without an order all get 0.
        /// </summary>
        public int SortOrder { get; set; }
        public DateTime? CreatedAt { get; set; }

        [ForeignKey(nameof(FlowStepTransitionId))]
        [InverseProperty(nameof(DmsFlowStepTransition.DmsFlowStepTransitionConditions))]
        public DmsFlowStepTransition? FlowStepTransition { get; set; }

        /// <summary>
        /// Required relation, since ExtraFieldId is non-nullable.
        /// </summary>
        [ForeignKey(nameof(ExtraFieldId))]
        public DmsExtraField? ExtraField { get; set; }
    }

    /// <summary>A route into a template step (FromStepId -> FlowTemplateStepId).</summary>
    public partial class DmsFlowStepRoute
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int FromStepId { get; set; }
        /// <summary>
        /// Defaults to Any on a new object because Any is the enum's 0 value.
        /// </summary>
        public DmsFlowMergeKind MergeStrategy { get; set; }
    }

    /// <summary>A route from a template step into a step group.</summary>
    public partial class DmsGroupStepRoute
    {
        public int Id { get; set; }
        /// <summary>
        /// Neither id has a navigation here, so a group route is a plain pair of ints.
        /// </summary>
        public int FromStepId { get; set; }
        public int TargetStepGroupId { get; set; }
    }

    /// <summary>A member of a step group sent back by a return.</summary>
    public partial class DmsGroupStepRetour
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public int? FlowTemplateStepId { get; set; }
        public int? FileStepId { get; set; }
        public int? UserId { get; set; }
        public int? ReturnForwardedUserId { get; set; }
        public string? ReturnForwardedUserComments { get; set; }
        public DateTime? EntryDate { get; set; }
    }

    /// <summary>A right granted on a template step.</summary>
    public partial class DmsStepAccessRight
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        /// <summary>
        /// Held as one string; the entity does not split or check it.
        /// </summary>
        public string? Rights { get; set; }
        public int? ExecutePersonId { get; set; }
    }

    /// <summary>Which metadata fields a step shows or lets the user fill in.</summary>
    public partial class DmsMetadataPermissionsOnFlowStep
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int UnitId { get; set; }
        public int ExtraFieldId { get; set; }
        /// <summary>
        /// Independent flags, both false on a new row.
        /// </summary>
        public bool CanView { get; set; }
        public bool CanAdd { get; set; }
    }

    /// <summary>Which document categories a step may view, add, sign or must add.</summary>
    public partial class DmsDocumentsPermissionsOnFlowStep
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int UnitId { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// All four flags are independent and start false.
        /// </summary>
        public bool CanView { get; set; }
        public bool CanAddEdit { get; set; }
        public bool CanSign { get; set; }
        public bool IsAddMandatory { get; set; }
    }

    /// <summary>A level of the department hierarchy a step is meant for.</summary>
    public partial class DmsDepartmentLevel
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>The users who act together on one entered step.</summary>
    public partial class DmsStepGroup
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Scope { get; set; }
        /// <summary>
        /// Non-nullable key behind the FileFolder navigation below.
        /// </summary>
        public int FileFolderId { get; set; }
        public int? FlowTamplateStepId { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? CompletionDate { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// LimitedTime and DueDate are both nullable, and the entity does not tie one to the other.
        /// </summary>
        public bool? LimitedTime { get; set; }
        public DateTime? DueDate { get; set; }

        /// <summary>The folder the group works on (paired with DmsFilesFolder.StepGroups, FK FileFolderId).</summary>
        public DmsFilesFolder? FileFolder { get; set; }

        /// <summary>
        /// Explicit pairing with DmsStepGroupAssignee.StepGroup, whose non-nullable StepGroupId
        /// makes every assignee belong to a group.
        /// </summary>
        [InverseProperty(nameof(DmsStepGroupAssignee.StepGroup))]
        public ICollection<DmsStepGroupAssignee> Assignees { get; set; } = new List<DmsStepGroupAssignee>();
    }

    /// <summary>A user of a step group and the decision taken.</summary>
    public partial class DmsStepGroupAssignee
    {
        public int Id { get; set; }
        public int StepGroupId { get; set; }
        public int UserId { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? AssignedAt { get; set; }
        public DateTime? EntryDate { get; set; }
        public string? Status { get; set; }
        public string? Decision { get; set; }
        public DateTime? DecisionDate { get; set; }
        /// <summary>
        /// Non-nullable, so an assignee row starts as not required unless set.
        /// </summary>
        public bool Required { get; set; }
        public string? Comments { get; set; }
        public int? RepliedByUserId { get; set; }

        [ForeignKey(nameof(StepGroupId))]
        public DmsStepGroup? StepGroup { get; set; }
    }

    /// <summary>A workflow action kind (registration history).</summary>
    public partial class DmsWorkflowActionType
    {
        /// <summary>
        /// There is no Id or DmsWorkflowActionTypeId property, so EF Core's key convention finds
        /// nothing; without this attribute, model building would fail for lack of a key.
        /// </summary>
        [Key]
        public int ActionId { get; set; }
        public string? ActionName { get; set; }
        public int? UnitId { get; set; }
        public bool? IsDeleted { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// These 20 sets mirror the public sets in ApplicationDbContext name for name and type for
        /// type.
        /// </summary>
        DbSet<DmsFlowTamplate> DmsFlowTamplates { get; set; }
        DbSet<DmsFlowTamplateStep> DmsFlowTamplateSteps { get; set; }
        DbSet<DmsFlowTamplateStepAssignee> DmsFlowTamplateStepAssignees { get; set; }
        DbSet<DmsFlowTemplateDeliverable> DmsFlowTemplateDeliverables { get; set; }
        DbSet<DmsFlowDeliverable> DmsFlowDeliverables { get; set; }
        DbSet<DmsFlowStepApiTrigger> DmsFlowStepApiTriggers { get; set; }
        DbSet<DmsFlowStepEmailAlert> DmsFlowStepEmailAlerts { get; set; }
        DbSet<DmsFlowStepTask> DmsFlowStepTasks { get; set; }
        DbSet<DmsFlowStepTaskRun> DmsFlowStepTaskRuns { get; set; }
        DbSet<DmsFlowStepTransition> DmsFlowStepTransitions { get; set; }
        DbSet<DmsFlowStepTransitionCondition> DmsFlowStepTransitionConditions { get; set; }
        DbSet<DmsFlowStepRoute> DmsFlowStepRoutes { get; set; }
        DbSet<DmsGroupStepRoute> DmsGroupStepRoutes { get; set; }
        DbSet<DmsGroupStepRetour> DmsGroupStepRetours { get; set; }
        DbSet<DmsStepAccessRight> DmsStepAccessRights { get; set; }
        DbSet<DmsMetadataPermissionsOnFlowStep> DmsMetadataPermissionsOnFlowSteps { get; set; }
        DbSet<DmsDocumentsPermissionsOnFlowStep> DmsDocumentsPermissionsOnFlowSteps { get; set; }
        DbSet<DmsStepGroup> DmsStepGroups { get; set; }
        DbSet<DmsStepGroupAssignee> DmsStepGroupAssignees { get; set; }
        DbSet<DmsWorkflowActionType> DmsWorkflowActionTypes { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// EF Core's DbContext fills DbSet properties like these when the context is created, so
        /// they need no initializer.
        /// </summary>
        public DbSet<DmsFlowTamplate> DmsFlowTamplates { get; set; }
        public DbSet<DmsFlowTamplateStep> DmsFlowTamplateSteps { get; set; }
        public DbSet<DmsFlowTamplateStepAssignee> DmsFlowTamplateStepAssignees { get; set; }
        public DbSet<DmsFlowTemplateDeliverable> DmsFlowTemplateDeliverables { get; set; }
        public DbSet<DmsFlowDeliverable> DmsFlowDeliverables { get; set; }
        public DbSet<DmsFlowStepApiTrigger> DmsFlowStepApiTriggers { get; set; }
        public DbSet<DmsFlowStepEmailAlert> DmsFlowStepEmailAlerts { get; set; }
        public DbSet<DmsFlowStepTask> DmsFlowStepTasks { get; set; }
        public DbSet<DmsFlowStepTaskRun> DmsFlowStepTaskRuns { get; set; }
        public DbSet<DmsFlowStepTransition> DmsFlowStepTransitions { get; set; }
        public DbSet<DmsFlowStepTransitionCondition> DmsFlowStepTransitionConditions { get; set; }
        public DbSet<DmsFlowStepRoute> DmsFlowStepRoutes { get; set; }
        public DbSet<DmsGroupStepRoute> DmsGroupStepRoutes { get; set; }
        public DbSet<DmsGroupStepRetour> DmsGroupStepRetours { get; set; }
        public DbSet<DmsStepAccessRight> DmsStepAccessRights { get; set; }
        public DbSet<DmsMetadataPermissionsOnFlowStep> DmsMetadataPermissionsOnFlowSteps { get; set; }
        public DbSet<DmsDocumentsPermissionsOnFlowStep> DmsDocumentsPermissionsOnFlowSteps { get; set; }
        public DbSet<DmsStepGroup> DmsStepGroups { get; set; }
        public DbSet<DmsStepGroupAssignee> DmsStepGroupAssignees { get; set; }
        public DbSet<DmsWorkflowActionType> DmsWorkflowActionTypes { get; set; }

        /// <summary>
        /// Fluent configuration takes precedence over conventions for this relation. WithMany()
        /// with no argument gives DmsCategory no collection for it, so it stays apart from the
        /// DmsCategory.FlowTamplate and DmsCategories pair. Because CategoryId is nullable, the
        /// relation is optional.
        /// </summary>
        partial void ConfigureWorkflowTemplates(ModelBuilder modelBuilder)
        {
            // Two relations join templates and categories: the template's own category, and the
            // categories whose flow is the template (DmsCategory.FlowTamplate / DmsCategories).
            modelBuilder.Entity<DmsFlowTamplate>()
                .HasOne(t => t.Category)
                .WithMany()
                .HasForeignKey(t => t.CategoryId);
        }
    }
}
