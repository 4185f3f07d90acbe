/*
 * Data shapes that the workflow service exchanges: requests to build flow templates, results of
 * completing and advancing steps, and views of files, templates, steps, assignees, permissions and
 * history. The types hold no logic and nest into one another. A CreateFlowTemplateRequest carries
 * FlowTemplateStepRequest entries, and each of those carries FlowStepTransitionRequest entries
 * whose BranchSteps are again step requests, so a branching template arrives as one tree. Only
 * TreeNodeDTO.Children has a starting value; every other list, array, string and object property
 * reads as null until assigned. Nullable numbers let "not given" differ from zero.
 */
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Authenticator;
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Services
{
    /// <summary>
    /// Outcome of moving a workflow forward: the acting user plus two flag and user-id pairs, one
    /// for a forwarded manual decision and one for a manual dialog. The type does not tie a flag to
    /// its id, so each can be set on its own.
    /// </summary>
    public class AdvanceToNextStepResult
    {
        public int? AdvanceToNextStepActionUserId { get; set; }
        public bool IsManualDecisionForwardedWorkflow { get; set; }
        public bool IsManualDialogWorkflow { get; set; }
        public int? ManualDecisionForwardedAssignedUserId { get; set; }
        public int? ManualDialogAssignedUserId { get; set; }
    }
    public class CompanyContactPersonDto
    {
        public int? CompanyId { get; set; }
        public string Email { get; set; }
        public string FullName { get; set; }
        public int Id { get; set; }
        public string PersonalIdentificationNumber { get; set; }
        public string Phone { get; set; }
    }
    /// <summary>
    /// Combined outcome of completing a step. Success and Status report the result, Error and
    /// Message carry text, and AdvanceToNextStepResult holds the details of the forward move. Every
    /// reference property is null until set.
    /// </summary>
    public class CompleteStepResult
    {
        public AdvanceToNextStepResult AdvanceToNextStepResult { get; set; }
        /// <summary>
        /// Data and File are typed as object, so any payload fits, and readers must cast or
        /// serialize them without compile-time checks.
        /// </summary>
        public object Data { get; set; }
        public string Error { get; set; }
        public object File { get; set; }
        public bool IsFinalStep { get; set; }
        public bool IsWorkflowFinished { get; set; }
        public int? IssueId { get; set; }
        public string Message { get; set; }
        public int? RedirectFileStepId { get; set; }
        public bool RefundedAccount { get; set; }
        /// <summary>
        /// Each recipient ties an email and a phone to one template step. The list stays null
        /// unless the producer assigns it.
        /// </summary>
        public List<WorkflowExternalSigningRecipient> RequiredExternalSigningRecipients { get; set; }
        /// <summary>
        /// Status defaults to ExecuteStatus.Ok, the enum's zero value, so a result built with
        /// Success false and no Status still reports Ok.
        /// </summary>
        public ExecuteStatus Status { get; set; }
        public bool Success { get; set; }
    }
    /// <summary>
    /// Input for creating a flow template: the acting user and unit, categories, deliverables, the
    /// step requests with their nested transitions, and an optional expected version number.
    /// </summary>
    public class CreateFlowTemplateRequest
    {
        public int ActorUserId { get; set; }
        public string AiDossierCheckPrompt { get; set; }
        public int? CategoryId { get; set; }
        /// <summary>
        /// A single CategoryId and a CategoryIds array both exist. This class does not keep them
        /// consistent, so a request may fill either one, both or neither.
        /// </summary>
        public int[] CategoryIds { get; set; }
        public int? DeadlineHours { get; set; }
        public int[] DeliverableCategoryIds { get; set; }
        /// <summary>
        /// Nullable, so a request that sends no expected version is distinct from one that expects
        /// version 0.
        /// </summary>
        public int? ExpectedVersionNumber { get; set; }
        public string Name { get; set; }
        public int? NextFlowTemplateId { get; set; }
        public List<int> SendWorkflowTargetIds { get; set; }
        /// <summary>
        /// The ids in SendWorkflowTargetIds come with this free-text type. The class does not
        /// restrict which strings are allowed.
        /// </summary>
        public string SendWorkflowTargetType { get; set; }
        public List<FlowTemplateStepRequest> Steps { get; set; }
        public int UnitId { get; set; }
    }
    public class DMSPersonDTO
    {
        public int Id { get; set; }
        public string UserName { get; set; }
    }
    /// <summary>
    /// Permissions for one document category at one template step: flags for add, sign and view,
    /// and whether the category is required. FlowTemplateStepId links the row to its step.
    /// </summary>
    public class DocumentPermissionsDTO
    {
        public bool CanAdd { get; set; }
        public bool CanSign { get; set; }
        public bool CanView { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int Id { get; set; }
        public bool IsRequired { get; set; }
    }
    /// <summary>
    /// Contact data for external signing at one step, carried by
    /// FlowTemplateStepRequest.ExternalSigning. Both values are null when not given.
    /// </summary>
    public class ExternalSigningConfiguration
    {
        public string Email { get; set; }
        public string Phone { get; set; }
    }
    /// <summary>
    /// One metadata value with a separate slot per data type: string, decimal, long, date and bool.
    /// Nothing here enforces that only one slot is filled. CanView is a plain bool and is false
    /// unless set.
    /// </summary>
    public class ExtraFieldValueDTO
    {
        public int? ExtraFieldId { get; set; }
        public string ExtraFieldName { get; set; }
        public string StringValue { get; set; }
        public decimal? NumberValue { get; set; }
        public long? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BooleanValue { get; set; }
        public bool CanView { get; set; }
    }
    /// <summary>
    /// Summary of one file step. Tags is a single string here, while WorkflowFileDTO.Tags is a list
    /// of strings, so moving data between them needs a conversion.
    /// </summary>
    public class FilesStepDTO
    {
        public string Comments { get; set; }
        public DateTime? CompletionDate { get; set; }
        public DateTime? EntryDate { get; set; }
        public string Status { get; set; }
        public string StepName { get; set; }
        public string StepType { get; set; }
        public string Tags { get; set; }
    }
    /// <summary>
    /// A transition out of a step in a create request. It can name a TargetFlowTemplateStepId,
    /// carry BranchSteps, or both. Branch steps may hold transitions of their own, so the structure
    /// can nest to any depth. Priority is a plain int and defaults to 0 when not sent.
    /// </summary>
    public class FlowStepTransitionRequest
    {
        public List<FlowTemplateStepRequest> BranchSteps { get; set; }
        public int? TargetFlowTemplateStepId { get; set; }
        public bool IsActive { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// The conditions are matched according to the free-text MatchMode. Neither the list nor
        /// the mode string is checked by this class.
        /// </summary>
        public List<FlowStepTransitionConditionDTO> Conditions { get; set; }
        public bool IsDefault { get; set; }
        public string MatchMode { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// One assignee of a step in a create request. It holds an optional person, an optional
    /// department and an approval-type string.
    /// </summary>
    public class FlowTemplateAssigneeRequest
    {
        public string ApprovalType { get; set; }
        public int? DepartmentId { get; set; }
        public int? PersonId { get; set; }
    }
    /// <summary>
    /// List-view shape of a template. StepCount is a plain number and does not reference the steps
    /// themselves.
    /// </summary>
    public class FlowTemplateDTO
    {
        public int? CategoryId { get; set; }
        public int[] CategoryIds { get; set; }
        public string CategoryName { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int? NextFlowTemplateId { get; set; }
        public List<int> SendWorkflowTargetIds { get; set; }
        public string SendWorkflowTargetName { get; set; }
        public string SendWorkflowTargetType { get; set; }
        public int StepCount { get; set; }
    }
    /// <summary>
    /// One step of a template in a create request. Id is a plain int, so a step that sends none
    /// reads as 0, while FlowTemplateId is nullable. Besides the Assignees list, a step also
    /// carries a single PersonId, DepartmentId and ApprovalType, the same three fields an assignee
    /// request has.
    /// </summary>
    public class FlowTemplateStepRequest
    {
        public string AdvancePolicy { get; set; }
        public bool ApproveTextDocumentActive { get; set; }
        public List<FlowTemplateAssigneeRequest> Assignees { get; set; }
        /// <summary>
        /// ClientKey and ResumeStepClientKey are caller-chosen strings, not database ids.
        /// </summary>
        public string ClientKey { get; set; }
        public int? DepartmentId { get; set; }
        public ExternalSigningConfiguration ExternalSigning { get; set; }
        public int? FileFolderId { get; set; }
        public int? FlowTemplateId { get; set; }
        public int Id { get; set; }
        public bool InapoiLocalModDocumentActive { get; set; }
        public bool IsMainPath { get; set; }
        public bool IsParallel { get; set; }
        public bool ModSelfCloseOnPigCommit { get; set; }
        public string Name { get; set; }
        public int? PersonId { get; set; }
        public string ResumeStepClientKey { get; set; }
        public bool RuleExecuteAllwaysOnFrontEnd { get; set; }
        public bool RuleExecuteAllwaysOnLoad { get; set; }
        public bool RuleExecuteAllwaysOnSave { get; set; }
        public bool RuleExecuteAllwaysOnSubmit { get; set; }
        public bool RuleExecuteOnBackEnd { get; set; }
        public bool RuleExecuteOnFrontEnd { get; set; }
        /// <summary>
        /// SendEmailOnEnter is the only nullable flag in this class, so it alone can be unset
        /// rather than false. All the other bool flags default to false.
        /// </summary>
        public bool? SendEmailOnEnter { get; set; }
        public string StepType { get; set; }
        public bool SubmitLocalModDocumentActive { get; set; }
        public List<FlowStepTransitionRequest> Transitions { get; set; }
        public bool TriftDocumentSelectorActive { get; set; }
        /// <summary>
        /// OrderIndex defaults to 0, so steps sent without it all share the same index.
        /// </summary>
        public int OrderIndex { get; set; }
        public string Tags { get; set; }
        public string Operations { get; set; }
        public int? DeadlineHours { get; set; }
        public int? NextFlowTemplateId { get; set; }
        public string ApprovalType { get; set; }
        public bool WasPersonManuallySelected { get; set; }
        public string ReturnPolicy { get; set; }
    }
    /// <summary>
    /// Declared as a record with settable properties. Two instances compare equal when every
    /// property matches, and with-expressions produce changed copies. UserId is a plain int next to
    /// a nullable PersonId and DepartmentId.
    /// </summary>
    public record IndividualAssigneeDTO
    {
        public bool AllowOthersToAdd { get; set; }
        public string ApprovalType { get; set; }
        public bool? BypassPermissionValidation { get; set; }
        public string ChildDistributedStepName { get; set; }
        public int? DepartmentId { get; set; }
        public int? DistributedStepGroupId { get; set; }
        public bool IsDeptLeader { get; set; }
        public bool NeedHelp { get; set; }
        public string OtherFeedback { get; set; }
        public int? PersonId { get; set; }
        public bool RequireComment { get; set; }
        public bool Required { get; set; }
        public int UserId { get; set; }
    }
    /// <summary>
    /// Same shape as DocumentPermissionsDTO, but the permission applies to one extra field at one
    /// template step instead of a document category.
    /// </summary>
    public class MetadataPermissionDTO
    {
        public bool CanAdd { get; set; }
        public bool CanView { get; set; }
        public int ExtraFieldId { get; set; }
        public string ExtraFieldName { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int Id { get; set; }
    }
    /// <summary>
    /// Outcome of registering a document and starting its flow: the register numbers, a label and
    /// the root folder id. Success is false unless set.
    /// </summary>
    public class RegisterAndStartFlowResult
    {
        public int? FlowRootFileFolderId { get; set; }
        public string MainRegisterNumber { get; set; }
        public RegistrationLabelDTO RegistrationLabel { get; set; }
        public string SecondaryRegisterNumber { get; set; }
        public bool Success { get; set; }
    }
    /// <summary>
    /// A deadline can be given as a date, as a number of days, or as both. The class does not
    /// reconcile the two.
    /// </summary>
    public class RegistrationDTO
    {
        public DateTime? DeadlineDate { get; set; }
        public int? DeadlineDays { get; set; }
        public int? PageCount { get; set; }
        public int? PetentId { get; set; }
        public string PetentName { get; set; }
        public string PetentObservations { get; set; }
        public string PetentOutgoingNumber { get; set; }
        public int? PetentRepresentativeId { get; set; }
        public string PetentRepresentativeName { get; set; }
        public string PetentType { get; set; }
        public string RegistrationNumber { get; set; }
    }
    /// <summary>
    /// A step offered as a place to return to, ordered by ExecutionOrder. TemplateStepId is
    /// nullable, so a candidate can exist without a template step id.
    /// </summary>
    public class ReturnCandidateStepDTO
    {
        public int ExecutionOrder { get; set; }
        public string StepName { get; set; }
        public int? TemplateStepId { get; set; }
    }
    public class SimpleCategoryDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
    public class SimpleFileDTO
    {
        public bool CanDeleteFromWorkflow { get; set; }
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int? FileFolderId { get; set; }
        public int? FileId { get; set; }
        public string FileName { get; set; }
        public bool IsDirectory { get; set; }
        public int? OwnerUserId { get; set; }
        public int? ParentId { get; set; }
    }
    /// <summary>
    /// An assignee as shown for a template step. CanEdit is nullable, so "not stated" differs from
    /// false.
    /// </summary>
    public class StepAssigneeDTO
    {
        public bool? CanEdit { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public int? FlowTamplateStepId { get; set; }
        public int Id { get; set; }
        public int? PersonId { get; set; }
        public string UserName { get; set; }
    }
    /// <summary>
    /// Step details embedded in WorkflowFileDTO.Step. Id and Position are nullable, so a file can
    /// carry details without a step id.
    /// </summary>
    public class StepTemplateDetails
    {
        public bool AllRequiredToApprove { get; set; }
        public int? Id { get; set; }
        public bool? IsCertified { get; set; }
        public string IssuedTo { get; set; }
        public string Name { get; set; }
        public int? Position { get; set; }
        public string Prerequisites { get; set; }
        public int? StepGroupId { get; set; }
        public string Type { get; set; }
    }
    public class TagDTO
    {
        public string Color { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// A recursive folder and file tree. Children starts as an empty list, so a leaf serializes
    /// with an empty array and code can add children without a null check.
    /// </summary>
    public class TreeNodeDTO
    {
        public List<TreeNodeDTO> Children { get; set; } = new();
        public int Id { get; set; }
        public bool IsFolder { get; set; }
        public string Name { get; set; }
    }
    public class WorkflowActionTypeDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
    public class WorkflowAssignedPersonDTO
    {
        public int? PersonId { get; set; }
        public string PersonName { get; set; }
    }
    /// <summary>
    /// Mirrors ExternalSigningConfiguration with the template step id added, so each recipient in
    /// CompleteStepResult says which step it belongs to.
    /// </summary>
    public class WorkflowExternalSigningRecipient
    {
        public int FlowTemplateStepId { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }
    /// <summary>
    /// A flat view of a file in a workflow, joined with its current step, template, registration
    /// and metadata. It nests RegistrationDTO, StepTemplateDetails, and lists of
    /// DocumentPermissionsDTO and ExtraFieldValueDTO. Several facts appear twice in different
    /// shapes: FileFolderId and FilesFolderId, TemplateName and FlowTemplateName,
    /// TemplateVersionNumber and CurrentTemplateVersionNumber, and registration data both flat and
    /// inside Registratura. The class does not keep these copies aligned.
    /// </summary>
    public class WorkflowFileDTO
    {
        public int? AddByUserId { get; set; }
        public DateTime? AddDate { get; set; }
        public string AssignedByName { get; set; }
        /// <summary>
        /// AssignedUsers, AssigneeNames and Assignees are separate lists. Nothing here ties a name
        /// to an id by position.
        /// </summary>
        public List<int> AssignedUsers { get; set; }
        public List<string> AssigneeNames { get; set; }
        public List<int> Assignees { get; set; }
        public bool BlockActions { get; set; }
        public bool? BlockDigitalSignature { get; set; }
        public string CategoryExtendedDocumentFormJson { get; set; }
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string Comments { get; set; }
        public string ConfidentialityLevel { get; set; }
        public string CreatedByUserName { get; set; }
        public int? CurrentTemplateVersionNumber { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? DeadlineDate { get; set; }
        public int? DeadlineDays { get; set; }
        public List<DocumentPermissionsDTO> DocumentPermissions { get; set; }
        public bool DownloadedFile { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? EntryDate { get; set; }
        public string ExternalSigningEmail { get; set; }
        public List<ExtraFieldValueDTO> ExtraFields { get; set; }
        public int? FileFolderId { get; set; }
        public int? FileId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public int? FilesFolderId { get; set; }
        public int? FlowTamplateStepId { get; set; }
        public string FlowTamplateStep_Name { get; set; }
        public int? FlowTemplateId { get; set; }
        public string FlowTemplateName { get; set; }
        public bool? FromFileLocker { get; set; }
        public string ImportantInformations { get; set; }
        public string InWorkByName { get; set; }
        public List<int> InWorkUsers { get; set; }
        public string Info { get; set; }
        public int? InitiatorUserId { get; set; }
        public string InitiatorUserName { get; set; }
        public bool IsCurrentVersion { get; set; }
        public bool IsInitiatorStep { get; set; }
        public bool IsNotSearchable { get; set; }
        public bool IsReadOnly { get; set; }
        public int? JournalBulletinId { get; set; }
        public bool? NeedOCR { get; set; }
        public string Operations { get; set; }
        public string OriginalFileName { get; set; }
        public string OutgoingNumber { get; set; }
        public int? ParentId { get; set; }
        public string PetentName { get; set; }
        public DateTime? ProtocolDate { get; set; }
        public string ProtocolNumber { get; set; }
        public int? RegisterPetentId { get; set; }
        public string RegisterPetentName { get; set; }
        public string RegisterPetentType { get; set; }
        public RegistrationDTO Registratura { get; set; }
        public long? Size { get; set; }
        public string Status { get; set; }
        public StepTemplateDetails Step { get; set; }
        public List<int> StepGroup { get; set; }
        public string StepName { get; set; }
        public string StepStatus { get; set; }
        public string StepType { get; set; }
        public List<string> Tags { get; set; }
        public int? TargetUnitId { get; set; }
        public string TargetUnitName { get; set; }
        public string TemplateName { get; set; }
        public int? TemplateVersionNumber { get; set; }
        public int? UnitId { get; set; }
        public int? UserId { get; set; }
    }
    /// <summary>
    /// One feedback entry, listed under WorkflowStepHistoryDTO.ManualFeedbacks. UpdatedAt is
    /// nullable.
    /// </summary>
    public class WorkflowManualFeedbackDTO
    {
        public string Feedback { get; set; }
        public string Name { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
    public class WorkflowPersonDto
    {
        public string EmailAddress { get; set; }
        public int? Id { get; set; }
        public int? PersonId { get; set; }
        public int? UnitId { get; set; }
        public string UserName { get; set; }
    }
    /// <summary>
    /// One row of a file's step history. Id is a plain int, while the template, step, user,
    /// department and level ids are nullable.
    /// </summary>
    public class WorkflowStepHistoryDTO
    {
        public string ChosenNextStepTemplateName { get; set; }
        public string Comments { get; set; }
        public DateTime? CompletionDate { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public DateTime? EntryDate { get; set; }
        public int? FileFolderId { get; set; }
        public int? FlowTemplateId { get; set; }
        public int? FlowTemplateStepId { get; set; }
        public int Id { get; set; }
        public int? LevelId { get; set; }
        public string LevelName { get; set; }
        public List<WorkflowManualFeedbackDTO> ManualFeedbacks { get; set; }
        public string Status { get; set; }
        public string StepKey { get; set; }
        public string StepName { get; set; }
        public string StepState { get; set; }
        public string UserFullName { get; set; }
        public int? UserId { get; set; }
    }
    /// <summary>
    /// One step in a workflow preview. It carries both a single AssignedPersonName and an
    /// AssignedPersons list, and IsExecuted is false unless set.
    /// </summary>
    public class WorkflowStepPreviewDTO
    {
        public string AssignedPersonName { get; set; }
        public List<WorkflowAssignedPersonDTO> AssignedPersons { get; set; }
        public string Comments { get; set; }
        public DateTime? CompletionDate { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public DateTime? EntryDate { get; set; }
        public int? FileFolderId { get; set; }
        public int? FlowTemplateId { get; set; }
        public int? FlowTemplateStepId { get; set; }
        public int Id { get; set; }
        public bool IsExecuted { get; set; }
        public int? LevelId { get; set; }
        public string LevelName { get; set; }
        public string Operations { get; set; }
        public string Status { get; set; }
        public int? StepId { get; set; }
        public string StepName { get; set; }
        public string StepType { get; set; }
        public string Tags { get; set; }
        public string UserFullName { get; set; }
        public int? UserId { get; set; }
    }
    /// <summary>
    /// Full view of a template step. Transitions holds the DmsFlowStepTransition entity type
    /// directly rather than a data shape, which is why SyviTecDB.Models.ContextGeneral is imported.
    /// The Draft lists sit beside their live counterparts, and DraftAlerts, DraftApiTriggers and
    /// DraftTasks are typed as object lists.
    /// </summary>
    public class WorkflowTemplateStepDTO
    {
        public bool? AllowParallelSteps { get; set; }
        public string ApprovalType { get; set; }
        public List<StepAssigneeDTO> Assignees { get; set; }
        public bool? CanRequestRevision { get; set; }
        public int? Deadline { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public List<DocumentPermissionsDTO> DocumentPermissions { get; set; }
        public List<object> DraftAlerts { get; set; }
        public List<object> DraftApiTriggers { get; set; }
        public List<DocumentPermissionsDTO> DraftDocumentPermissions { get; set; }
        public List<MetadataPermissionDTO> DraftMetadataPermissions { get; set; }
        public List<object> DraftTasks { get; set; }
        public int? FlowTamplateId { get; set; }
        public int Id { get; set; }
        public string InstructionDetailsText { get; set; }
        public string InstructionText { get; set; }
        public bool IsMainPath { get; set; }
        public string LeaderMode { get; set; }
        public List<MetadataPermissionDTO> MetadataPermissions { get; set; }
        public string Name { get; set; }
        public int OrderIndex { get; set; }
        public int? OrderIndexBeforeRevision { get; set; }
        public int? ParallelEndStepId { get; set; }
        public int? PersonId { get; set; }
        public string ReadinessCriteria { get; set; }
        public int? RevisionTargetTemplateStepId { get; set; }
        public string SignatureCoordinates { get; set; }
        public int? SignatureTypeId { get; set; }
        public string StampCoordinates { get; set; }
        public string StepType { get; set; }
        public string Tags { get; set; }
        public string TargetDepartmentsRule { get; set; }
        public List<DmsFlowStepTransition> Transitions { get; set; }
        public string UserName { get; set; }
    }
    /// <summary>
    /// A template with its ordered step views. VersionNumber is a plain int, while VersionRootId is
    /// nullable.
    /// </summary>
    public class WorkflowTemplateWithStepsDTO
    {
        public string AiDossierCheckPrompt { get; set; }
        public int? CategoryId { get; set; }
        public int[] CategoryIds { get; set; }
        public int? DeadlineHours { get; set; }
        public int[] DeliverableCategoryIds { get; set; }
        public List<SimpleCategoryDTO> Deliverables { get; set; }
        public int Id { get; set; }
        public bool IsArchived { get; set; }
        public string Name { get; set; }
        public int? NextFlowTemplateId { get; set; }
        public List<int> SendWorkflowTargetIds { get; set; }
        public string SendWorkflowTargetName { get; set; }
        public string SendWorkflowTargetType { get; set; }
        public List<WorkflowTemplateStepDTO> Steps { get; set; }
        public int VersionNumber { get; set; }
        public int? VersionRootId { get; set; }
    }
    /// <summary>
    /// This class and the empty classes after it declare no members, so an instance serializes as
    /// an empty object.
    /// </summary>
    public class WorkflowTemplateStepAssigneeDTO
    {
    }
    public class WorkflowTemplateTransitionDTO
    {
    }
    public class WorkflowStepDocumentPermissionDTO
    {
    }
    public class WorkflowStepMetadataPermissionDTO
    {
    }
    public class FlowTemplateStepDTO
    {
    }
    public class FlowTemplateAssigneeDTO
    {
    }
    public class FlowStepTransitionDTO
    {
    }
    /// <summary>
    /// One condition on a transition, comparing extra field ExtraFieldId through a free-text
    /// Operator. There is one value slot per type, plus a To slot for string, decimal, date and
    /// int, so a condition can carry two bounds; bool has no To slot. IntValue is int? here but
    /// long? in ExtraFieldValueDTO, so 3000000000 fits that field but not this one.
    /// </summary>
    public class FlowStepTransitionConditionDTO
    {
        public int ExtraFieldId { get; set; }
        public string Operator { get; set; }
        public string StringValue { get; set; }
        public decimal? NumberValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public int? IntValue { get; set; }
        public string StringValueTo { get; set; }
        public decimal? NumberValueTo { get; set; }
        public DateTime? DateTimeValueTo { get; set; }
        public int? IntValueTo { get; set; }
        /// <summary>
        /// SortOrder defaults to 0, so conditions sent without it all share one order value.
        /// </summary>
        public int SortOrder { get; set; }
    }
}
