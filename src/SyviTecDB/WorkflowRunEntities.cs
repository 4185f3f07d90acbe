/*
 * Defines the entities of running workflows: step instances, registers and their counters,
 * notification templates and settings, external and public signing links, and several small
 * per-step records, together with their DbSets. A few entities carry static helpers that read a
 * single row or list through IDbContext.Instance. ScheduleEmailJobAsync turns any payload object
 * into one Hangfire-scheduled SendGrid e-mail per distinct recipient, using Bucharest time.
 * SysNotification.SaveAsync inserts its own row on the first call and updates it afterwards.
 * ConfigureWorkflowRuns adds to the model four entities that have no DbSet property.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Hangfire;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using SendGrid.Helpers.Mail;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using TimeZoneConverter;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>One instance of a workflow step on a folder: who holds it, when it was entered and how it ended.</summary>
    [Index(nameof(FileFolderId), nameof(Status))]
    public partial class DmsFilesStep
    {
        public int Id { get; set; }

        /// <summary>
        /// FileFolderId leads the composite index declared on the class, so queries that filter on
        /// the folder alone, or on the folder and Status together, can both use it.
        /// </summary>
        public int FileFolderId { get; set; }

        public int? FlowTamplateId { get; set; }

        public int? FlowTamplateStepId { get; set; }

        public int? StepGroupId { get; set; }

        public int? DistributedStepGroupId { get; set; }

        public int? UserId { get; set; }

        public string? Name { get; set; }

        /// <summary>
        /// A required column. null! only silences the compiler, so every step has to be given a
        /// Status before it is saved.
        /// </summary>
        public string Status { get; set; } = null!;

        public DateTime? EntryDate { get; set; }

        public DateTime? CompletionDate { get; set; }

        public DateTime? OpenDate { get; set; }

        public DateTime? Date { get; set; }

        public DateTime? CreatedAt { get; set; }

        public DateTime? ModifyDate { get; set; }

        public int? AddByUserId { get; set; }

        public int? ModifyByUserId { get; set; }

        public string? Comments { get; set; }

        public string? Tags { get; set; }

        /// <summary>
        /// DmsManualStepFeedback.StepKey holds this same value. The link is by value only, with no
        /// navigation between the two.
        /// </summary>
        public Guid? ManualStepKey { get; set; }

        public int? OrderInFlow { get; set; }

        public int? Position { get; set; }

        public int? FlowNumber { get; set; }

        public bool IsMajor { get; set; }

        public bool? IsClosed { get; set; }

        public string? Decision { get; set; }

        public bool? CanFileBeDeleted { get; set; }

        public bool? IsParallelAssignment { get; set; }

        public bool RequireComment { get; set; }

        public int? DmsDepartmentId { get; set; }

        public int? DepartmentLevelId { get; set; }

        public int? PersonId { get; set; }

        public int? ParentFileStepId { get; set; }

        public string? NextStepTemplateIds { get; set; }

        public string? NextStepTemplateNames { get; set; }

        public DateTime? CurrentDeadline { get; set; }

        public DateTime? DeadlineDate { get; set; }

        public string? RegisterNumber { get; set; }

        public string? Indications { get; set; }

        public string? Observations { get; set; }

        public int? FileId { get; set; }

        public int? FlowTamplateRuleId { get; set; }

        public int? FlowTamplateRuleValueId { get; set; }

        public int? FlowTemplateRuleSnapshotId { get; set; }

        // Individual (manual) step options.
        public bool? BypassPermissionValidation { get; set; }
        public string? AdvancePolicy { get; set; }
        public bool? AllowOthersToAdd { get; set; }
        public bool? NeedHelp { get; set; }
        public string? OtherFeedback { get; set; }
        public string? Commentt3 { get; set; }
        public DateTime? EndDate { get; set; }
        public int? MaxNumberOfJobs { get; set; }
        public int? IntervalValueHours { get; set; }

        /// <summary>
        /// Named explicitly because the navigation OwnedRuleSnapshot does not match
        /// FlowTemplateRuleSnapshotId by convention.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey(nameof(FlowTemplateRuleSnapshotId))]
        public virtual DmsFlowTemplateRuleSnapshot? OwnedRuleSnapshot { get; set; }

        /// <summary>
        /// Required because FileFolderId is a non-nullable int, and it pairs with
        /// DmsFilesFolder.DmsFilesSteps through the InverseProperty declared there.
        /// </summary>
        public virtual DmsFilesFolder FileFolder { get; set; } = null!;

        public virtual DmsFlowTamplate? FlowTamplate { get; set; }

        public virtual DmsFlowTamplateStep? FlowTamplateStep { get; set; }

        /// <summary>
        /// Found through StepGroupId by convention and paired with DmsStepGroup.DmsFilesSteps.
        /// DistributedStepGroupId has no navigation.
        /// </summary>
        public virtual DmsStepGroup? StepGroup { get; set; }
    }

    /// <summary>An entry in the unit's general register, or in a category's secondary register.</summary>
    public partial class DmsRegister
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public int FileFolderId { get; set; }

        /// <summary>
        /// Null when the entry belongs to the unit's general register; otherwise it names the
        /// secondary register through SecoundaryRegister.
        /// </summary>
        public int? SecoundaryRegisterId { get; set; }

        public int Number { get; set; }

        public string? RegistrationNumber { get; set; }

        public int Year { get; set; }

        public DateTime Date { get; set; }

        public int? PetentId { get; set; }

        public string? PetentType { get; set; }

        public int? PetentRepresentativeId { get; set; }

        public string? PetentOutgoingNumber { get; set; }

        public int? DeadlineDays { get; set; }

        public DateTime? DeadlineDate { get; set; }

        public int? PageCount { get; set; }

        public string? PetentObservations { get; set; }

        public bool? IsDummy { get; set; }

        public int? StatusId { get; set; }

        public virtual DmsFilesFolder FileFolder { get; set; } = null!;

        [ForeignKey(nameof(SecoundaryRegisterId))]
        public virtual DmsSecondaryRegister? SecoundaryRegister { get; set; }

        /// <summary>
        /// Here Status is a navigation to DmsRegisterStatus, keyed by StatusId, whereas
        /// DmsFilesStep.Status is a string.
        /// </summary>
        [ForeignKey(nameof(StatusId))]
        public virtual DmsRegisterStatus? Status { get; set; }
    }

    /// <summary>A register entry's status (codes in RegisterStatusCodes: IN_PROGRESS, FINALIZED, CANCELED ...).</summary>
    public partial class DmsRegisterStatus
    {
        public int Id { get; set; }

        public string Code { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string? Color { get; set; }

        public int SortOrder { get; set; }
    }

    /// <summary>A category's own register: its number format, counter reset and stamp position.</summary>
    public partial class DmsSecondaryRegister
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public int CategoryId { get; set; }

        public string? RegisterName { get; set; }

        public string? RegistryFormat { get; set; }

        public int? RegistryStartNumber { get; set; }

        public string? RegistryResetPolicy { get; set; }

        public int? StampX { get; set; }

        public int? StampY { get; set; }

        public bool SkipSecondaryStamp { get; set; }

        public string? RegistryPrefix { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Pairs with DmsRegister.SecoundaryRegister through SecoundaryRegisterId.
        /// </summary>
        public virtual ICollection<DmsRegister> DmsRegisters { get; set; } = new List<DmsRegister>();
    }

    /// <summary>The running counter of a unit's register (a secondary register's when SecoundaryRegisterId is set).</summary>
    public partial class DmsRegisterNumber
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        /// <summary>
        /// Null for the general register's counter, so a counter is told apart by UnitId, this
        /// column and Year together.
        /// </summary>
        public int? SecoundaryRegisterId { get; set; }

        public int Year { get; set; }

        public int Number { get; set; }
    }

    /// <summary>Opens a secondary register to a unit.</summary>
    public partial class DmsRegisterUnitSecondaryRegister
    {
        public int Id { get; set; }

        public int SecondaryRegisterId { get; set; }

        public int UnitId { get; set; }

        public bool? IsRemoved { get; set; }
    }

    /// <summary>An in-app notification for a user, or a unit's e-mail template for a module (Body/BodyAssigned).</summary>
    public partial class DmsNotification
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public int? UserId { get; set; }

        public int? FileFolderId { get; set; }

        public int? ModuleSetupId { get; set; }

        public string? Title { get; set; }

        public string? Message { get; set; }

        public string? Body { get; set; }

        public string? BodyAssigned { get; set; }

        public bool IsRead { get; set; }

        /// <summary>
        /// Has no default, unlike AuditLog.CreatedAt, so it stays DateTime.MinValue unless it is
        /// assigned.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public virtual ICollection<DmsNotificationAttachmentCategory> NotificationAttachmentCategories { get; set; } = new List<DmsNotificationAttachmentCategory>();

        /// <summary>The unit's e-mail template for a module, with its attachment categories; null when none is configured.</summary>
        public static async Task<DmsNotification?> GetIdAsync(IDbContext db, int? unitId, int moduleSetupId)
        {
            // unitId is compared with ==, so a null unitId matches only rows whose UnitId is null.
            // When several templates match, the one with the highest Id wins. Include loads the
            // attachment categories in the same query, and because of AsNoTracking, changes made
            // to the result are not saved.
            return await db.Instance.Set<DmsNotification>()
                .AsNoTracking()
                .Include(n => n.NotificationAttachmentCategories)
                .Where(n => n.UnitId == unitId && n.ModuleSetupId == moduleSetupId)
                .OrderByDescending(n => n.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Schedules the e-mail of the payload (Subject, BodyAssignedHtml or BodyHtml, one message per
        /// recipient) as a Hangfire job at runAt, Bucharest time. Returns the job id.
        /// </summary>
        public static Task<string> ScheduleEmailJobAsync<TPayload>(IDbContext db, int? unitId, DateTime runAt, TPayload payload)
        {
            // Serialized with the default System.Text.Json options and read back with
            // case-sensitive TryGetProperty, so the payload's C# property names must be exactly
            // Recipients, Subject, BodyAssignedHtml or BodyHtml, and Email or EmailAddress inside
            // each recipient.
            var json = JsonSerializer.SerializeToElement(payload);
            // Returns the named property only when e is a JSON object and the value is a JSON
            // string; a number, null or missing property gives null.
            string? Text(JsonElement e, string name) =>
                e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            // Each element supplies Email, or else EmailAddress, trimmed. Values without '@' are
            // dropped, and duplicates are removed ignoring case. Two recipients whose addresses
            // differ only in case and surrounding spaces therefore yield one send. A missing or
            // non-array Recipients gives an empty list, and then no job is scheduled.
            var recipients = json.TryGetProperty("Recipients", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(r => (Text(r, "Email") ?? Text(r, "EmailAddress") ?? "").Trim())
                    .Where(e => e.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();

            // TZConvert resolves the IANA zone id whether the host uses Windows or IANA time
            // zones.
            var bucharest = TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            // The clock value of runAt is kept and Bucharest's offset for runAt is attached, so an
            // Unspecified runAt is read as Bucharest local time. For example, 10:00 in summer
            // becomes 10:00+03:00, which is 07:00 UTC.
            var when = new DateTimeOffset(DateTime.SpecifyKind(runAt, DateTimeKind.Unspecified), bucharest.GetUtcOffset(runAt));

            // One message per recipient, so each e-mail names a single addressee.
            var jobIds = new List<string>();
            foreach (var email in recipients)
            {
                var message = new SendGridMessage();
                message.AddTo(email);
                // A missing Subject gives an empty subject. The body prefers BodyAssignedHtml and
                // falls back to BodyHtml, then to an empty string.
                message.SetSubject(Text(json, "Subject") ?? "");
                message.AddContent(SendGrid.MimeType.Html, Text(json, "BodyAssignedHtml") ?? Text(json, "BodyHtml") ?? "");
                // Hangfire stores the call and its argument, so the message is serialized into the
                // job now and IMessagingService is resolved only when the job runs at the given
                // time. Schedule returns the new job's id.
                jobIds.Add(BackgroundJob.Schedule<IMessagingService>(m => m.SendEmail(message), when));
            }

            // The work is synchronous and returned as a completed Task. The ids are joined with
            // commas, so with no recipients the result is an empty string.
            return Task.FromResult(string.Join(",", jobIds));
        }
    }

    /// <summary>A document category whose files are attached to the e-mails of a notification template.</summary>
    public partial class DmsNotificationAttachmentCategory
    {
        public int Id { get; set; }

        public int NotificationId { get; set; }

        public int CategoryId { get; set; }

        /// <summary>
        /// The explicit key and inverse pair this navigation with
        /// DmsNotification.NotificationAttachmentCategories. NotificationId is non-nullable, so
        /// every row needs a template.
        /// </summary>
        [ForeignKey(nameof(NotificationId))]
        [InverseProperty(nameof(DmsNotification.NotificationAttachmentCategories))]
        public virtual DmsNotification Notification { get; set; } = null!;
    }

    /// <summary>Notification settings of a unit for a step group (or a template step): the delay, in minutes, before the e-mail goes out.</summary>
    public partial class DmsNotificationSetting
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public int? FlowTamplateStepId { get; set; }

        public int? StepGroupId { get; set; }

        public int? Delay { get; set; }

        /// <summary>Settings of the unit matching the given template step and step group; a null filter matches any.
        /// Step groups are made as a flow runs, so a setting that names no group serves every group
        /// of the unit; one naming the group comes first.</summary>
        public static async Task<List<DmsNotificationSetting>> GetByIdAsync(IDbContext db, int? unitId, int? flowTamplateStepId, int? stepGroupId)
        {
            // false sorts before true, so settings that name the group come ahead of group-less
            // ones, and each part is ordered by Id. For example, stepGroupId 5 with rows (Id 1,
            // group null) and (Id 2, group 5) returns Id 2, then Id 1. unitId is compared with ==,
            // so a null unitId matches only rows with a null UnitId.
            return await db.Instance.Set<DmsNotificationSetting>()
                .AsNoTracking()
                .Where(s => s.UnitId == unitId
                    && (flowTamplateStepId == null || s.FlowTamplateStepId == flowTamplateStepId)
                    && (stepGroupId == null || s.StepGroupId == null || s.StepGroupId == stepGroupId))
                .OrderBy(s => s.StepGroupId == null).ThenBy(s => s.Id)
                .ToListAsync();
        }
    }

    /// <summary>Status of a module setup or of a SysNotification run.</summary>
    public enum StatusEnum
    {
        /// <summary>
        /// Stored as the member's integer value, which is EF Core's default for enums, so Activ is
        /// 0 and is the Status of a new SysNotification. Reordering the members would change the
        /// meaning of rows already stored.
        /// </summary>
        Activ,
        Pending,
        Revised,
        Error
    }

    /// <summary>Audit trail of a background run (e.g. the step-entered e-mail): where it ran, its status and what it did.</summary>
    public partial class SysNotification
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public string? Location { get; set; }

        public string? Details { get; set; }

        public StatusEnum Status { get; set; }

        /// <summary>
        /// Has no default, so a caller should set it before the first SaveAsync.
        /// </summary>
        public DateTime CreateDate { get; set; }

        public DateTime? UpdateDate { get; set; }

        public DateTime? LastTriggerDate { get; set; }

        /// <summary>Inserts the row the first time, then updates it.</summary>
        public async Task SaveAsync(IDbContext db)
        {
            // Id 0 means the row has not been saved yet: Add marks it for insert, and
            // SaveChangesAsync fills in the generated Id, so a second call takes the update path.
            // A detached object that has an Id is attached with Update, which marks every property
            // as modified. An object this context already tracks is left alone, and the change
            // tracker saves its edits.
            var context = db.Instance;
            if (Id == 0)
                context.Set<SysNotification>().Add(this);
            else if (context.Entry(this).State == EntityState.Detached)
                context.Set<SysNotification>().Update(this);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>Loads a step group of a workflow step with its assignees.</summary>
    public static partial class DmsActStepGroup
    {
        public static async Task<DmsStepGroup?> GetAsync(IDbContext db, int? unitId, int? stepGroupId)
        {
            // A null id returns null without querying.
            if (stepGroupId == null)
                return null;
            // The unit check passes when unitId is null or the group has no FileFolder; otherwise
            // the folder's UnitId must match. The query is tracked, so edits to the group or its
            // assignees are saved by the next SaveChanges on the same context.
            return await db.Instance.Set<DmsStepGroup>()
                .Include(g => g.Assignees)
                .FirstOrDefaultAsync(g => g.Id == stepGroupId
                    && (unitId == null || g.FileFolder == null || g.FileFolder.UnitId == unitId));
        }
    }

    /// <summary>A unit's display name for a step (UnitId 0: the default for every unit).</summary>
    public partial class DmsAdmDefStep
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        public string? Code { get; set; }

        public string? Name { get; set; }

        /// <summary>The unit's definition of the step named or coded stepName; null when there is none.</summary>
        public static async Task<DmsAdmDefStep?> GetNameAsync(IDbContext db, int? unitId, string? stepName)
        {
            // A null, empty or whitespace stepName returns null without querying.
            if (string.IsNullOrWhiteSpace(stepName))
                return null;
            // A null unitId becomes 0, which selects the default rows. A given unit is searched
            // only among its own rows, with no fallback to unit 0. Code or Name may match, and
            // among several matches the lowest Id wins.
            return await db.Instance.Set<DmsAdmDefStep>()
                .AsNoTracking()
                .Where(d => d.UnitId == (unitId ?? 0) && (d.Code == stepName || d.Name == stepName))
                .OrderBy(d => d.Id)
                .FirstOrDefaultAsync();
        }
    }

    /// <summary>The link sent to an external signer of a step: hashed token, recipient, documents and progress.</summary>
    [Index(nameof(FilesStepId), IsUnique = true)]
    [Index(nameof(TokenHash), IsUnique = true)]
    public partial class DmsExternalSigningRequest
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        public int RootFolderId { get; set; }

        /// <summary>
        /// The unique index on this column allows one signing request per step instance, so
        /// inserting a second request for the same step fails.
        /// </summary>
        public int FilesStepId { get; set; }

        public string? RecipientEmail { get; set; }

        public string? RecipientPhone { get; set; }

        /// <summary>
        /// Unique, so a lookup by the hash of a presented token finds at most one request.
        /// </summary>
        public string TokenHash { get; set; } = null!;

        public string ProtectedToken { get; set; } = null!;

        /// <summary>
        /// Required, so every request must be given a value before it is saved.
        /// </summary>
        public string DocumentsJson { get; set; } = null!;

        public string? PublicBaseUrl { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime ExpiresAt { get; set; }

        public DateTime? EmailSentAt { get; set; }

        public DateTime? SmsSentAt { get; set; }

        public DateTime? CompletedAt { get; set; }
    }

    /// <summary>A saved external signer (name and contacts), optionally tied to a user of the unit.</summary>
    public partial class DmsExternalSigningListUser
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public int? SelectedUserId { get; set; }

        public string? Name { get; set; }

        public string? Email { get; set; }

        public string? Phone { get; set; }
    }

    /// <summary>A one-time public link to approve or reject a workflow step; only the token's hash is stored.</summary>
    [Index(nameof(TokenHash), IsUnique = true)]
    public partial class DmsPublicWorkflowAction
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        public string TokenHash { get; set; } = null!;

        public int FileFolderId { get; set; }

        public int FilesStepId { get; set; }

        /// <summary>
        /// Defaults to the text "both" for a new link.
        /// </summary>
        public string AllowedActions { get; set; } = "both";

        public int? MaxUses { get; set; }

        /// <summary>
        /// Starts at 0 on a new link.
        /// </summary>
        public int UsedCount { get; set; }

        public int CreatedByUserId { get; set; }

        public int? RecipientUserId { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>A document's pending sign flow (legacy listing flag).</summary>
    public partial class DmsFowSignFlow
    {
        public int Id { get; set; }

        public int File_Id { get; set; }

        public string? File_model { get; set; }

        public int Status { get; set; }
    }

    /// <summary>A user's feedback on a manual (individual) flow step, keyed by the step's ManualStepKey.</summary>
    public partial class DmsManualStepFeedback
    {
        public int Id { get; set; }

        public Guid? StepKey { get; set; }

        public int? UserId { get; set; }

        public string? UserName { get; set; }

        public string? Feedback { get; set; }

        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>A user who may approve a step occasionally, in addition to its assignees.</summary>
    public partial class DmsOccasionalApprover
    {
        public int Id { get; set; }

        public int? UnitId { get; set; }

        public int? UserId { get; set; }

        public bool? IsActive { get; set; }
    }

    /// <summary>A submission recorded on a folder's individual flow.</summary>
    public partial class DmsSubmittedStep
    {
        public int Id { get; set; }

        public int FileFolderId { get; set; }

        public int? UserId { get; set; }

        public DateTime? SubmittedAt { get; set; }
    }

    public partial class DmsStepPreservation
    {
        public int Id { get; set; }

        /// <summary>
        /// A plain int with no navigation, so which table it refers to is not declared here; the
        /// same holds for the four classes that follow.
        /// </summary>
        public int StepId { get; set; }
    }

    public partial class DmsSignatureRequirement
    {
        public int Id { get; set; }

        public int StepId { get; set; }
    }

    public partial class DmsUnsignedPublicationValidation
    {
        public int Id { get; set; }

        public int StepId { get; set; }
    }

    public partial class DmsPublicationValidationRelatedTemplate
    {
        public int Id { get; set; }

        public int StepId { get; set; }
    }

    public partial class DmsPublicationValidationTransition
    {
        public int Id { get; set; }

        public int StepId { get; set; }
    }

    /// <summary>A pending local-button token (mod / trift document) of a folder's step row.</summary>
    public partial class LocalButtonDraftToken
    {
        public int Id { get; set; }

        public int WorkflowStepLifecycleToken { get; set; }

        public int FileFolderId { get; set; }

        /// <summary>
        /// Required, and null! only silences the compiler, so a value has to be set before saving.
        /// </summary>
        public string ButtonType { get; set; } = null!;
    }

    public partial class DmsStepGroup
    {
        /// <summary>
        /// The other side of DmsFilesStep.StepGroup. It is initialized, so the list is never null
        /// on a newly built group.
        /// </summary>
        public virtual List<DmsFilesStep> DmsFilesSteps { get; set; } = new List<DmsFilesStep>();
    }

    /// <summary>An occasional approver configured on a template step.</summary>
    public partial class DmsOccasionalApproversByStep
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int? OccasionalApproverId { get; set; }
        public bool? IsActive { get; set; }
    }

    /// <summary>A user of a distributed (parallel) manual step group and the user's decision.</summary>
    public partial class DmsDistributedWorkflowAssignee
    {
        public int Id { get; set; }
        /// <summary>
        /// A plain id with no navigation, so rows are found by matching this value.
        /// </summary>
        public int DistributedWorkflowId { get; set; }
        public int UserId { get; set; }
        public bool? IsInitialized { get; set; }
        public string? Decision { get; set; }
        public DateTime? DecisionDate { get; set; }
        public string? Comments { get; set; }
    }

    /// <summary>A calendar year row of the registry.</summary>
    public partial class DmsYear
    {
        public int Id { get; set; }
        public int Year { get; set; }
    }

    /// <summary>The external signer of one file version at an external signing step, with the link token.</summary>
    public partial class DmsExternalSigningUser
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public int FlowTemplateStepId { get; set; }
        public int? FileVersionId { get; set; }
        /// <summary>
        /// Non-nullable, unlike the optional link ids of DmsExternalSigningListUser.
        /// </summary>
        public int ExternalSigningUserId { get; set; }
        public string? UserName { get; set; }
        public string? UserEmail { get; set; }
        public string? UserPhone { get; set; }
        public string? Token { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? Status { get; set; }
        public int? SignedFileVersionId { get; set; }
        public DateTime? SignedAt { get; set; }
        public string? CloudSignAccessCode { get; set; }
    }

    /// <summary>
    /// A petitioner kept with scanned folders (RegistrationService.SaveScannedFilesAsync): the
    /// person's identity and contact fields as the scan intake receives them, found by PERS_ID.
    /// </summary>
    public partial class DmsPetentDirectory
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a record can be kept without a PERS_ID, and such a record cannot be found
        /// by it.
        /// </summary>
        public int? PERS_ID { get; set; }
        public string? FIRST_NAME { get; set; }
        public string? FAM_NAME { get; set; }
        public string? FATHER_NAME { get; set; }
        public string? MOTHER_NAME { get; set; }
        public string? BIRTHPLACE { get; set; }
        public DateTime? BIRTHDATE { get; set; }
        public string? GENDER { get; set; }
        public string? GENDER_NAME { get; set; }
        public string? GOVERNORATE { get; set; }
        public string? GOVERNORATE_NAME { get; set; }
        public string? REL_MANAGE_GOV { get; set; }
        public string? REL_MANAGE_GOV_NAME { get; set; }
        public string? NAT { get; set; }
        public string? NAT_CODE { get; set; }
        public string? NAT_NAME { get; set; }
        public string? NUM_S { get; set; }
        public string? RELIGION { get; set; }
        public string? PHONE { get; set; }
        public string? MOBILE_NUM { get; set; }
        public string? HOME_TEL { get; set; }
        public string? EMAIL { get; set; }
        public string? PLACE { get; set; }
        public string? POSITION { get; set; }
        public string? ADDRESS { get; set; }
        public string? ADDRESS_INFO_DESCRIPTION { get; set; }
        /// <summary>
        /// A non-nullable int, so a record stored without a building number holds 0.
        /// </summary>
        public int BUILDING_NUMBER { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// These mirror the DbSets of ApplicationDbContext below, and each must be added in both
        /// places before callers of the interface can reach it.
        /// </summary>
        DbSet<DmsFilesStep> DmsFilesSteps { get; set; }
        DbSet<DmsRegister> DmsRegisters { get; set; }
        DbSet<DmsRegisterNumber> DmsRegisterNumbers { get; set; }
        DbSet<DmsRegisterStatus> DmsRegisterStatuses { get; set; }
        DbSet<DmsSecondaryRegister> DmsSecondaryRegisters { get; set; }
        DbSet<DmsRegisterUnitSecondaryRegister> DmsRegisterUnitSecondaryRegisters { get; set; }
        DbSet<DmsNotification> DmsNotifications { get; set; }
        DbSet<DmsExternalSigningListUser> DmsExternalSigningListUsers { get; set; }
        DbSet<DmsOccasionalApproversByStep> DmsOccasionalApproversByStep { get; set; }
        DbSet<DmsYear> DmsYears { get; set; }
        DbSet<DmsDistributedWorkflowAssignee> DmsDistributedWorkflowAssignees { get; set; }
        DbSet<DmsExternalSigningUser> DmsExternalSigningUsers { get; set; }
        DbSet<DmsPublicWorkflowAction> DmsPublicWorkflowActions { get; set; }
        DbSet<DmsFowSignFlow> DmsFowSignFlows { get; set; }
        DbSet<DmsManualStepFeedback> DmsManualStepFeedbacks { get; set; }
        DbSet<DmsOccasionalApprover> DmsOccasionalApprovers { get; set; }
        DbSet<DmsSubmittedStep> DmsSubmittedSteps { get; set; }
        DbSet<DmsStepPreservation> DmsStepPreservations { get; set; }
        DbSet<DmsSignatureRequirement> DmsSignatureRequirements { get; set; }
        DbSet<DmsUnsignedPublicationValidation> DmsUnsignedPublicationValidations { get; set; }
        DbSet<DmsPublicationValidationRelatedTemplate> DmsPublicationValidationRelatedTemplates { get; set; }
        DbSet<DmsPublicationValidationTransition> DmsPublicationValidationTransitions { get; set; }
        DbSet<LocalButtonDraftToken> LocalButtonDraftTokens { get; set; }
        DbSet<DmsPetentDirectory> DmsPetentDirectories { get; set; }
    }

    public partial class ApplicationDbContext
    {
        public DbSet<DmsFilesStep> DmsFilesSteps { get; set; }
        public DbSet<DmsRegister> DmsRegisters { get; set; }
        public DbSet<DmsRegisterNumber> DmsRegisterNumbers { get; set; }
        public DbSet<DmsRegisterStatus> DmsRegisterStatuses { get; set; }
        public DbSet<DmsSecondaryRegister> DmsSecondaryRegisters { get; set; }
        public DbSet<DmsRegisterUnitSecondaryRegister> DmsRegisterUnitSecondaryRegisters { get; set; }
        public DbSet<DmsNotification> DmsNotifications { get; set; }
        public DbSet<DmsExternalSigningListUser> DmsExternalSigningListUsers { get; set; }
        public DbSet<DmsOccasionalApproversByStep> DmsOccasionalApproversByStep { get; set; }
        public DbSet<DmsYear> DmsYears { get; set; }
        public DbSet<DmsDistributedWorkflowAssignee> DmsDistributedWorkflowAssignees { get; set; }
        public DbSet<DmsExternalSigningUser> DmsExternalSigningUsers { get; set; }
        public DbSet<DmsPublicWorkflowAction> DmsPublicWorkflowActions { get; set; }
        public DbSet<DmsFowSignFlow> DmsFowSignFlows { get; set; }
        public DbSet<DmsManualStepFeedback> DmsManualStepFeedbacks { get; set; }
        public DbSet<DmsOccasionalApprover> DmsOccasionalApprovers { get; set; }
        public DbSet<DmsSubmittedStep> DmsSubmittedSteps { get; set; }
        public DbSet<DmsStepPreservation> DmsStepPreservations { get; set; }
        public DbSet<DmsSignatureRequirement> DmsSignatureRequirements { get; set; }
        public DbSet<DmsUnsignedPublicationValidation> DmsUnsignedPublicationValidations { get; set; }
        public DbSet<DmsPublicationValidationRelatedTemplate> DmsPublicationValidationRelatedTemplates { get; set; }
        public DbSet<DmsPublicationValidationTransition> DmsPublicationValidationTransitions { get; set; }
        public DbSet<LocalButtonDraftToken> LocalButtonDraftTokens { get; set; }
        public DbSet<DmsPetentDirectory> DmsPetentDirectories { get; set; }

        /// <summary>
        /// An entity with no DbSet property enters the model only if something names it. Without
        /// these calls, Set&lt;T&gt;() for these four types would throw at query time.
        /// </summary>
        partial void ConfigureWorkflowRuns(ModelBuilder modelBuilder)
        {
            // Reached through Set<T>() or the entity helpers only, so registered here.
            modelBuilder.Entity<DmsExternalSigningRequest>();
            // DmsNotificationAttachmentCategory needs no call here, because it enters the model
            // through DmsNotification.NotificationAttachmentCategories.
            modelBuilder.Entity<DmsNotificationSetting>();
            modelBuilder.Entity<DmsAdmDefStep>();
            modelBuilder.Entity<SysNotification>();
        }
    }
}
