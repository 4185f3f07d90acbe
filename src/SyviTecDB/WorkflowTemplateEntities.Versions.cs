/*
 * Defines the EF Core entity classes for workflow templates, their step assignments, rules,
 * expression values, snapshots and activations, and exposes each as a DbSet on both
 * IApplicationDbContext and ApplicationDbContext. Each class is a row shape: EF Core takes its int
 * Id as the key and maps every other property to a column. Some id properties are tied to a
 * navigation through [ForeignKey], and [InverseProperty] names the matching navigation on the
 * other type so both sides form one relationship. Other ids are plain columns that nothing here
 * links to another table. Activations can chain to a later activation through NextActivation and
 * hold a list of step activations with an Order on each.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>A versioned body of a template; the newest one names the frozen copy.</summary>
    public partial class DmsFlowTemplateEntityBody
    {
        /// <summary>
        /// By EF Core convention, an int property named Id is the primary key, and the database
        /// generates its value on insert.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// This key is a non-nullable int, so the link to the template is required and an unset
        /// value stays 0. If it is set to 7 and FlowTamplate is left null, saving writes 7. A query
        /// returns FlowTamplate as null unless it is loaded, for example with Include.
        /// </summary>
        public int FlowTamplateId { get; set; }
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// nameof keeps these attributes correct if a property is renamed. [InverseProperty] pairs
        /// this reference with the template's DmsFlowTemplateEntityBodies collection, so EF builds
        /// one relationship instead of a second one.
        /// </summary>
        [ForeignKey(nameof(FlowTamplateId))]
        [InverseProperty(nameof(DmsFlowTamplate.DmsFlowTemplateEntityBodies))]
        public DmsFlowTamplate? FlowTamplate { get; set; }
    }

    /// <summary>A user assigned to a template step (Writing or Reading).</summary>
    public partial class DmsFlowTamplateUser
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        /// <summary>
        /// The step id is required while the template id may be null. Neither has a navigation
        /// here, so these annotations tie neither to another table.
        /// </summary>
        public int FlowTamplateStepId { get; set; }
        /// <summary>
        /// Stored as free text: nothing in this class limits it to the two step kinds named in the
        /// summary.
        /// </summary>
        public string? StepType { get; set; }
        /// <summary>
        /// UserId, UnitId and Organization are all nullable, so a row can narrow an assignment by
        /// any mix of user, unit and organization, or by none of them.
        /// </summary>
        public int? UserId { get; set; }
        public int? UnitId { get; set; }
        public string? Organization { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
    }

    /// <summary>An occupation assigned to a template step (Writing or Reading).</summary>
    public partial class DmsFlowTamplateOccupation
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        /// <summary>
        /// Same layout as DmsFlowTamplateUser, with OccupationId in place of UserId. Code that
        /// handles both kinds of assignment reads the same step, type, unit and organization
        /// columns.
        /// </summary>
        public int FlowTamplateStepId { get; set; }
        public string? StepType { get; set; }
        public int? OccupationId { get; set; }
        public int? UnitId { get; set; }
        public string? Organization { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
    }

    /// <summary>A role allowed on a step.</summary>
    public partial class DmsWorkflowStepRole
    {
        public int Id { get; set; }
        /// <summary>
        /// Required column with no navigation; the role and its scope (RoleId, UnitId,
        /// Organization) are all optional.
        /// </summary>
        public int StepId { get; set; }
        public int? RoleId { get; set; }
        public int? UnitId { get; set; }
        public string? Organization { get; set; }
    }

    /// <summary>A position allowed on a step.</summary>
    public partial class DmsWorkflowStepPosition
    {
        public int Id { get; set; }
        /// <summary>
        /// Name is stored on the row next to PositionId, so this class keeps a name in addition to
        /// the id.
        /// </summary>
        public int StepId { get; set; }
        public int? PositionId { get; set; }
        public string? Name { get; set; }
        public int? UnitId { get; set; }
        public string? Organization { get; set; }
    }

    /// <summary>A cell of a template's responsibility matrix.</summary>
    public partial class DmsWorkflowMatrix
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        public int? FlowStepId { get; set; }
        public int? StepId { get; set; }
        public string? StepType { get; set; }
        /// <summary>
        /// Holds several ids in one string column; this class neither splits nor checks the text.
        /// </summary>
        public string? RolePosIds { get; set; }
        public int? RuleFieldId { get; set; }
        public string? EntityName { get; set; }
        public string? EntityRef { get; set; }
        public string? DisplayName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }

        /// <summary>
        /// With no [InverseProperty], EF pairs this reference by convention with a matching
        /// collection on the template, if there is exactly one. The key is int?, so a matrix cell
        /// can exist with no template.
        /// </summary>
        [ForeignKey(nameof(FlowTamplateId))]
        public DmsFlowTamplate? FlowTamplate { get; set; }
    }

    /// <summary>A transaction kind offered by a template.</summary>
    public partial class DmsTransactionTemplate
    {
        public int Id { get; set; }
        /// <summary>
        /// This key is spelled FlowTemplateId, unlike the FlowTamplateId used in most classes here.
        /// The [ForeignKey] below refers to it through nameof, so the two stay in step.
        /// </summary>
        public int? FlowTemplateId { get; set; }
        public string? Name { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }

        [ForeignKey(nameof(FlowTemplateId))]
        public DmsFlowTamplate? FlowTemplate { get; set; }
    }

    /// <summary>A transaction a template allows.</summary>
    public partial class DmsTransactionAllowed
    {
        public int Id { get; set; }
        public int? FlowTemplateId { get; set; }
        /// <summary>
        /// Index is nullable, so a null value gives no position among a template's allowed
        /// transactions.
        /// </summary>
        public int? Index { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Bindings is kept as raw text, and nothing in this class parses it.
        /// </summary>
        public string? Bindings { get; set; }
        public int? UserId { get; set; }
        public int? UnitId { get; set; }
        public string? Organization { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }

        [ForeignKey(nameof(FlowTemplateId))]
        public DmsFlowTamplate? FlowTemplate { get; set; }
    }

    /// <summary>A transaction linked to a step.</summary>
    public partial class DmsTransactionStep
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        /// <summary>
        /// StepId is a non-nullable int paired with Step below, so each transaction link needs a
        /// step. FlowTamplateId is optional.
        /// </summary>
        public int StepId { get; set; }
        public int? TransactionId { get; set; }

        /// <summary>
        /// Pairs with the template's DmsTransactionSteps collection. The Step reference below has
        /// no inverse and is matched by convention.
        /// </summary>
        [ForeignKey(nameof(FlowTamplateId))]
        [InverseProperty(nameof(DmsFlowTamplate.DmsTransactionSteps))]
        public DmsFlowTamplate? FlowTamplate { get; set; }

        [ForeignKey(nameof(StepId))]
        public DmsFlowTamplateStep? Step { get; set; }
    }

    /// <summary>A substep linked to a step.</summary>
    public partial class DmsTransactionStepSubstep
    {
        public int Id { get; set; }
        /// <summary>
        /// A bare link row: StepId is required, SubstepId is optional, and neither has a
        /// navigation.
        /// </summary>
        public int StepId { get; set; }
        public int? SubstepId { get; set; }
    }

    /// <summary>An authority rule of a template.</summary>
    public partial class DmsFlowTamplateRule
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        public string? RuleType { get; set; }
        public int? RuleSetId { get; set; }
        /// <summary>
        /// StepOrder and the rule set id are nullable, so a rule can exist with no position in the
        /// step order.
        /// </summary>
        public int? StepOrder { get; set; }
        /// <summary>
        /// A bool? has three states. Null is kept apart from false, so callers must decide what an
        /// unset flag means.
        /// </summary>
        public bool? DeclarativeAtProcessStart { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }

        [ForeignKey(nameof(FlowTamplateId))]
        public DmsFlowTamplate? FlowTamplate { get; set; }
    }

    /// <summary>The selector shape of an authority rule.</summary>
    public partial class DmsAuthorityRuleShape
    {
        public int Id { get; set; }
        /// <summary>
        /// Required column with no navigation. An unset value stays 0.
        /// </summary>
        public int AuthorityRuleId { get; set; }
        /// <summary>
        /// A non-nullable int defaults to 0. Two shapes saved without setting it both get Ordinal
        /// 0, and nothing here makes the order unique within a rule.
        /// </summary>
        public int Ordinal { get; set; }
        public int? MergeUnitId { get; set; }
        public string? MergeOrganization { get; set; }
        public string? DecisionSteps { get; set; }
        /// <summary>
        /// Each Consider flag is a plain bool and stays false unless it is set, so a new shape
        /// compares on none of the four properties.
        /// </summary>
        public bool ConsiderMergeEquality { get; set; }
        public bool ConsiderRoleEquality { get; set; }
        public bool ConsiderUnitIdEquality { get; set; }
        public bool ConsiderOrganizationEquality { get; set; }
        /// <summary>
        /// Kept as raw text. Nothing in this class parses or validates it.
        /// </summary>
        public string? SelectorsJson { get; set; }
    }

    /// <summary>A field a rule reads or writes.</summary>
    public partial class DmsRuleField
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? DmsFieldName { get; set; }
    }

    /// <summary>A rule definition (template-, step- or substep-scoped).</summary>
    public partial class DmsRuleDefinition
    {
        public int Id { get; set; }
        /// <summary>
        /// The scope is free text and the ids below are all nullable. Nothing in this class makes
        /// the filled-in ids match the scope it names.
        /// </summary>
        public string? DefinitionScope { get; set; }
        public int? ScopedFlowTamplateStepId { get; set; }
        public int? FlowTamplateId { get; set; }
        public int? StepId { get; set; }
        public int? SubstepId { get; set; }
        public string? StepType { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? Description { get; set; }
        public string? DataModel { get; set; }
        public string? Template { get; set; }
        /// <summary>
        /// The two version strings and the publication id are nullable and stored as given. This
        /// class neither compares nor checks them.
        /// </summary>
        public string? TrustedTemplateVersion { get; set; }
        public string? TrustedRendererVersion { get; set; }
        public int? TrustedSchemaPublicationId { get; set; }
        public bool? AllowPeopleSelectorsToBeRequired { get; set; }
        /// <summary>
        /// Both flags are non-nullable bools that default to false, so a new definition is inactive
        /// and not deleted until they are set.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public bool DeclassifiedReferenceState { get; set; }
        public int? UnitId { get; set; }
        public string? Organization { get; set; }
        /// <summary>
        /// Each execution flag is a bool?, so null, false and true are three distinct stored
        /// states.
        /// </summary>
        public bool? RuleExecuteOnFrontEnd { get; set; }
        public bool? RuleExecuteOnBackEnd { get; set; }
        public bool? RuleExecuteOnSave { get; set; }
        public bool? RuleExecuteAllwaysOnSave { get; set; }
        public bool? RuleExecuteAllwaysOnSubmit { get; set; }
        public bool? RuleExecuteAllwaysOnFrontEnd { get; set; }
        public bool? RuleExecuteAllwaysOnLoad { get; set; }
    }

    /// <summary>A rule attached to a step definition.</summary>
    public partial class DmsRuleDefinitionStepDef
    {
        public int Id { get; set; }
        /// <summary>
        /// StepId is required and RuleId is optional, so a step can hold an attachment row that
        /// names no rule yet.
        /// </summary>
        public int StepId { get; set; }
        public int? RuleId { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Pairs with the step's DmsRuleDefinitionStepDefs collection. The Rule reference below has
        /// no inverse.
        /// </summary>
        [ForeignKey(nameof(StepId))]
        [InverseProperty(nameof(DmsFlowTamplateStep.DmsRuleDefinitionStepDefs))]
        public DmsFlowTamplateStep? Step { get; set; }

        [ForeignKey(nameof(RuleId))]
        public DmsRuleDefinition? Rule { get; set; }
    }

    /// <summary>Where a rule writes its output.</summary>
    public partial class DmsRuleOutputBinding
    {
        public int Id { get; set; }
        /// <summary>
        /// Required column with no navigation, so this file maps no relationship to
        /// DmsRuleDefinition for it.
        /// </summary>
        public int RuleDefinitionId { get; set; }
        public int? RuleFieldId { get; set; }
        /// <summary>
        /// DmsRuleField also has a DmsFieldName. This row stores its own copy next to RuleFieldId,
        /// and nothing here keeps the two equal.
        /// </summary>
        public string? DmsFieldName { get; set; }
        public bool? RuleFieldInnerRequired { get; set; }
    }

    /// <summary>The compiled program of a rule.</summary>
    public partial class DmsRuleKernelProgram
    {
        public int Id { get; set; }
        public int RuleId { get; set; }
        /// <summary>
        /// Two kind and id pairs let a program refer to up to two entities. Each half is nullable
        /// on its own, so a kind can be stored without its id.
        /// </summary>
        public string? EntityKind { get; set; }
        public int? EntityId { get; set; }
        public string? EntityKind2 { get; set; }
        public int? EntityId2 { get; set; }
        public int? ProgramFormatVersion { get; set; }
        public int? StructuralFormatVersion { get; set; }
        /// <summary>
        /// The hashes and version numbers are stored as given. Nothing in this class computes or
        /// compares them.
        /// </summary>
        public string? ProgramCanonicalHash { get; set; }
        public string? SchemaCompatibilityHash { get; set; }
        /// <summary>
        /// Raw binary columns. EF stores and returns the arrays as they are, and either one may be
        /// null.
        /// </summary>
        public byte[]? DagBytes { get; set; }
        public byte[]? ProgramBytes { get; set; }
        public string? KernelVersion { get; set; }
        /// <summary>
        /// The value is saved as given; nothing here converts it to UTC.
        /// </summary>
        public DateTime? CompiledAtUtc { get; set; }
        public string? CompilerIdentity { get; set; }
    }

    /// <summary>A value of a rule field on a step.</summary>
    public partial class DmsRuleFieldValue
    {
        public int Id { get; set; }
        public int RuleDefinitionId { get; set; }
        /// <summary>
        /// Each value and its description carries its own order and visibility, so the two can be
        /// shown in different positions or hidden separately.
        /// </summary>
        public int? FlowStepTamplateId { get; set; }
        public int? RuleFieldId { get; set; }
        public string? RuleValues { get; set; }
        public string? RuleValuesFormat { get; set; }
        public int? RuleValuesOrder { get; set; }
        public bool? RuleValuesVisible { get; set; }
        public string? RuleValuesDescription { get; set; }
        public int? RuleValuesDescriptionOrder { get; set; }
        public bool? RuleValuesDescriptionVisible { get; set; }
    }

    /// <summary>A rule field value of a template or template step (trigger expressions, buttons).</summary>
    public partial class DmsFlowTamplateRuleValue
    {
        public int Id { get; set; }
        /// <summary>
        /// The template and step ids are both optional, so one row may belong to a template, to one
        /// of its steps, or to both.
        /// </summary>
        public int? FlowTemplateId { get; set; }
        public int? FlowTamplateStepId { get; set; }
        public int RuleDefinitionId { get; set; }
        /// <summary>
        /// RuleFieldId is a non-nullable int tied to RuleField below, which makes that link
        /// required. RuleDefinitionId has no navigation.
        /// </summary>
        public int RuleFieldId { get; set; }
        public string? RuleValues { get; set; }
        /// <summary>
        /// RuleValues and RuleValue are separate nullable columns, and nothing here keeps them in
        /// agreement.
        /// </summary>
        public string? RuleValue { get; set; }
        public string? RuleValuesStructure { get; set; }
        public bool DeclassifiedReferenceState { get; set; }

        [ForeignKey(nameof(FlowTemplateId))]
        public DmsFlowTamplate? FlowTemplate { get; set; }

        /// <summary>
        /// Pairs with the step's DmsRuleValues collection. The template and field references have
        /// no inverse.
        /// </summary>
        [ForeignKey(nameof(FlowTamplateStepId))]
        [InverseProperty(nameof(DmsFlowTamplateStep.DmsRuleValues))]
        public DmsFlowTamplateStep? FlowTamplateStep { get; set; }

        [ForeignKey(nameof(RuleFieldId))]
        public DmsRuleField? RuleField { get; set; }
    }

    /// <summary>An expression value of a template.</summary>
    public partial class DmsRuleValue
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        public int? RuleId { get; set; }
        public string? DisplayName { get; set; }
        public string? DisplayDescription { get; set; }
        public string? RuleFieldDescription { get; set; }
        /// <summary>
        /// Under nullable reference types, EF treats a non-nullable string as a required column.
        /// The initializer means a new object never carries null here before a value is set.
        /// </summary>
        public string RuleValue { get; set; } = string.Empty;
        public string? RuleValuesStructure { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }

        [ForeignKey(nameof(FlowTamplateId))]
        public DmsFlowTamplate? FlowTamplate { get; set; }

        /// <summary>
        /// Optional link to the rule definition through the nullable RuleId. There is no inverse
        /// collection.
        /// </summary>
        [ForeignKey(nameof(RuleId))]
        public DmsRuleDefinition? Rule { get; set; }
    }

    /// <summary>A trusted argument an expression may use.</summary>
    public partial class DmsRuleExpressionArgument
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Source { get; set; }
        public string? ValueType { get; set; }
        public string? KernelAttribute { get; set; }
    }

    /// <summary>An argument used by one expression value.</summary>
    public partial class DmsRuleValueArgument
    {
        public int Id { get; set; }
        /// <summary>
        /// A join row between an expression value and a trusted argument. Ordinal orders the
        /// arguments of one value, and nothing here fixes its start or keeps it unique.
        /// </summary>
        public int RuleValueId { get; set; }
        public int Ordinal { get; set; }
        public int RuleExpressionArgumentId { get; set; }
    }

    /// <summary>A run of expression values of a template.</summary>
    public partial class DmsRuleValueRun
    {
        public int Id { get; set; }
        public string? RuleOwnerKind { get; set; }
        public int? FlowTamplateId { get; set; }
        public int? FlowTamplateRuleId { get; set; }
        public int? InstanceSignerId { get; set; }
        public int? Series { get; set; }
        /// <summary>
        /// RunIndex is the only required position field. Series and the owner ids are nullable, so
        /// runs can be grouped without a series.
        /// </summary>
        public int RunIndex { get; set; }
        public string? RunStructureKey { get; set; }

        [ForeignKey(nameof(FlowTamplateId))]
        public DmsFlowTamplate? FlowTamplate { get; set; }
    }

    /// <summary>An expression value that belongs to a run.</summary>
    public partial class DmsRuleValueRunMembership
    {
        public int Id { get; set; }
        /// <summary>
        /// Both ids are required and have no navigation. Ordinal places a value within its run, and
        /// StructureKey is stored as given.
        /// </summary>
        public int RuleValueRunId { get; set; }
        public int RuleValueId { get; set; }
        public int Ordinal { get; set; }
        public string? StructureKey { get; set; }
    }

    /// <summary>The trigger expression of a template version, kept for documents still in flight.</summary>
    public partial class DmsFlowTemplateRuleSnapshot
    {
        public int Id { get; set; }
        /// <summary>
        /// The template id is required and StepId is optional, so a snapshot can cover a whole
        /// template or a single step.
        /// </summary>
        public int FlowTamplateId { get; set; }
        public int? StepId { get; set; }
        public bool IsOwned { get; set; }
        public DateTime? CapturedAt { get; set; }
        /// <summary>
        /// The captured fields are kept as raw text, and nothing in this class parses them.
        /// </summary>
        public string? FieldsRaw { get; set; }
    }

    /// <summary>Why a document or version kept its old trigger expression at a publication.</summary>
    public partial class DmsWorkflowPublicationReceipt
    {
        public int Id { get; set; }
        public string? Reason { get; set; }
        public DateTime? CreatedAt { get; set; }
        /// <summary>
        /// Every receipt must name a template snapshot. The substep snapshot id is optional, and
        /// neither id has a navigation.
        /// </summary>
        public int FlowTamplateSnapshotId { get; set; }
        public int? FileFolderSubstepSnapshotId { get; set; }
    }

    /// <summary>The time a template version is in force in a unit.</summary>
    public partial class DmsWorkflowTemplateActivation
    {
        public int Id { get; set; }
        public int FlowTamplateId { get; set; }
        public int? WholeEffectiveUnitId { get; set; }
        public int? ActivatedByUserId { get; set; }
        public DateTime? ActivatedAt { get; set; }
        /// <summary>
        /// Both ends of the window are nullable, so an activation can be stored with an open start
        /// or end.
        /// </summary>
        public DateTime? EffectiveFrom { get; set; }
        public DateTime? EffectiveThrough { get; set; }
        public int? EffectiveThroughFolderId { get; set; }
        public int? NextActivationId { get; set; }
        /// <summary>
        /// SupersedingActivationId is a plain column with no navigation, unlike NextActivationId.
        /// </summary>
        public int? SupersedingActivationId { get; set; }
        public string? StateHash { get; set; }
        public DateTime? VersionCreatedAt { get; set; }
        public int? VersionCreatedByUserId { get; set; }

        /// <summary>
        /// A self-reference with no inverse: a walk along NextActivation stops when it is null. If
        /// activation 1 has NextActivationId 2 and activation 2 has none, the walk visits 1 and
        /// then 2. As annotated here, nothing stops two activations from naming the same next one.
        /// </summary>
        [ForeignKey(nameof(NextActivationId))]
        public DmsWorkflowTemplateActivation? NextActivation { get; set; }

        /// <summary>
        /// Pairs with WorkflowActivation on the step class, which gives one one-to-many
        /// relationship. The collection starts as an empty list, so steps can be added without a
        /// null check, and EF fills it when the related rows are loaded.
        /// </summary>
        [InverseProperty(nameof(DmsFlowTemplateStepActivation.WorkflowActivation))]
        public ICollection<DmsFlowTemplateStepActivation> StepActivations { get; set; } = new List<DmsFlowTemplateStepActivation>();
    }

    /// <summary>A step of an activation, in order.</summary>
    public partial class DmsFlowTemplateStepActivation
    {
        public int Id { get; set; }
        public int WorkflowActivationId { get; set; }
        public int FlowTamplateStepId { get; set; }
        /// <summary>
        /// Steps are put in sequence by sorting on Order. Rows with Order 3, 1 and 2 come back in
        /// that stored order unless a query sorts them. Nothing here keeps Order unique within an
        /// activation.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// A non-nullable Guid column; this class does not generate its value.
        /// </summary>
        public Guid FileSessionKey { get; set; }
        public DateTime? VersionCreatedAt { get; set; }
        public int? VersionCreatedByUserId { get; set; }

        /// <summary>
        /// WorkflowActivationId is a non-nullable int, so every step activation must belong to an
        /// activation. That activation's StepActivations lists it once both are loaded.
        /// </summary>
        [ForeignKey(nameof(WorkflowActivationId))]
        public DmsWorkflowTemplateActivation? WorkflowActivation { get; set; }

        [ForeignKey(nameof(FlowTamplateStepId))]
        public DmsFlowTamplateStep? FlowTamplateStep { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// The members here are declared with the same names and types as the DbSet properties on
        /// ApplicationDbContext below. Keep the two lists in step when an entity is added or
        /// removed.
        /// </summary>
        DbSet<DmsFlowTemplateEntityBody> DmsFlowTemplateEntityBodies { get; set; }
        DbSet<DmsFlowTamplateUser> DmsFlowTamplateUsers { get; set; }
        DbSet<DmsFlowTamplateOccupation> DmsFlowTamplateOccupations { get; set; }
        DbSet<DmsWorkflowStepRole> DmsWorkflowStepRoles { get; set; }
        DbSet<DmsWorkflowStepPosition> DmsWorkflowStepPositions { get; set; }
        DbSet<DmsWorkflowMatrix> DmsWorkflowMatrices { get; set; }
        DbSet<DmsTransactionTemplate> DmsTransactionTemplates { get; set; }
        DbSet<DmsTransactionAllowed> DmsTransactionAlloweds { get; set; }
        DbSet<DmsTransactionStep> DmsTransactionSteps { get; set; }
        DbSet<DmsTransactionStepSubstep> DmsTransactionStepSubsteps { get; set; }
        DbSet<DmsFlowTamplateRule> DmsFlowTamplateRules { get; set; }
        DbSet<DmsAuthorityRuleShape> DmsAuthorityRuleShapes { get; set; }
        DbSet<DmsRuleField> DmsRuleFields { get; set; }
        DbSet<DmsRuleDefinition> DmsRuleDefinitions { get; set; }
        DbSet<DmsRuleDefinitionStepDef> DmsRuleDefinitionStepDefs { get; set; }
        DbSet<DmsRuleOutputBinding> DmsRuleOutputBindings { get; set; }
        DbSet<DmsRuleKernelProgram> DmsRuleKernelPrograms { get; set; }
        DbSet<DmsRuleFieldValue> DmsRuleFieldValues { get; set; }
        DbSet<DmsFlowTamplateRuleValue> DmsFlowTamplateRuleValues { get; set; }
        DbSet<DmsRuleValue> DmsRuleValues { get; set; }
        DbSet<DmsRuleExpressionArgument> DmsRuleExpressionArguments { get; set; }
        DbSet<DmsRuleValueArgument> DmsRuleValueArguments { get; set; }
        DbSet<DmsRuleValueRun> DmsRuleValueRuns { get; set; }
        DbSet<DmsRuleValueRunMembership> DmsRuleValueRunMemberships { get; set; }
        DbSet<DmsFlowTemplateRuleSnapshot> DmsFlowTemplateRuleSnapshots { get; set; }
        DbSet<DmsWorkflowPublicationReceipt> DmsWorkflowPublicationReceipts { get; set; }
        DbSet<DmsWorkflowTemplateActivation> DmsWorkflowTemplateActivations { get; set; }
        DbSet<DmsFlowTemplateStepActivation> DmsFlowTemplateStepActivations { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// EF Core discovers entity types from the context's DbSet properties. Where no table name
        /// is configured, the property name becomes the table name, so DmsWorkflowMatrix rows go to
        /// DmsWorkflowMatrices.
        /// </summary>
        public DbSet<DmsFlowTemplateEntityBody> DmsFlowTemplateEntityBodies { get; set; }
        public DbSet<DmsFlowTamplateUser> DmsFlowTamplateUsers { get; set; }
        public DbSet<DmsFlowTamplateOccupation> DmsFlowTamplateOccupations { get; set; }
        public DbSet<DmsWorkflowStepRole> DmsWorkflowStepRoles { get; set; }
        public DbSet<DmsWorkflowStepPosition> DmsWorkflowStepPositions { get; set; }
        public DbSet<DmsWorkflowMatrix> DmsWorkflowMatrices { get; set; }
        public DbSet<DmsTransactionTemplate> DmsTransactionTemplates { get; set; }
        public DbSet<DmsTransactionAllowed> DmsTransactionAlloweds { get; set; }
        public DbSet<DmsTransactionStep> DmsTransactionSteps { get; set; }
        public DbSet<DmsTransactionStepSubstep> DmsTransactionStepSubsteps { get; set; }
        public DbSet<DmsFlowTamplateRule> DmsFlowTamplateRules { get; set; }
        public DbSet<DmsAuthorityRuleShape> DmsAuthorityRuleShapes { get; set; }
        public DbSet<DmsRuleField> DmsRuleFields { get; set; }
        public DbSet<DmsRuleDefinition> DmsRuleDefinitions { get; set; }
        public DbSet<DmsRuleDefinitionStepDef> DmsRuleDefinitionStepDefs { get; set; }
        public DbSet<DmsRuleOutputBinding> DmsRuleOutputBindings { get; set; }
        public DbSet<DmsRuleKernelProgram> DmsRuleKernelPrograms { get; set; }
        public DbSet<DmsRuleFieldValue> DmsRuleFieldValues { get; set; }
        public DbSet<DmsFlowTamplateRuleValue> DmsFlowTamplateRuleValues { get; set; }
        public DbSet<DmsRuleValue> DmsRuleValues { get; set; }
        public DbSet<DmsRuleExpressionArgument> DmsRuleExpressionArguments { get; set; }
        public DbSet<DmsRuleValueArgument> DmsRuleValueArguments { get; set; }
        public DbSet<DmsRuleValueRun> DmsRuleValueRuns { get; set; }
        public DbSet<DmsRuleValueRunMembership> DmsRuleValueRunMemberships { get; set; }
        public DbSet<DmsFlowTemplateRuleSnapshot> DmsFlowTemplateRuleSnapshots { get; set; }
        public DbSet<DmsWorkflowPublicationReceipt> DmsWorkflowPublicationReceipts { get; set; }
        public DbSet<DmsWorkflowTemplateActivation> DmsWorkflowTemplateActivations { get; set; }
        public DbSet<DmsFlowTemplateStepActivation> DmsFlowTemplateStepActivations { get; set; }
    }
}
