/*
 * Defines the tables behind citizen problem reports and adds their sets to the application
 * context. A unit owns categories, and each category carries its form fields, alert recipients and
 * access rights, and collects the reports filed under it. Each report holds the answers to those
 * fields, plus photos, status changes, at most one resolution and one feedback, chat lines and
 * notification records. The registration counter stands apart: it is keyed by unit and year
 * instead of by an Id. The DbSet pairs at the end expose all thirteen types both through
 * IApplicationDbContext and through ApplicationDbContext.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>Problem report category of a unit, with its form fields, alert recipients and rights.</summary>
    public partial class DmsProblemReportCategory
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        /// <summary>
        /// The null! initializer only silences nullable warnings. Because the property is a
        /// non-nullable string, EF models the column as required, so Name must be set before the
        /// category is saved.
        /// </summary>
        public string Name { get; set; } = null!;
        public string? Description { get; set; }
        /// <summary>
        /// The Icon and Color initializers apply only to categories built in code. When EF loads a
        /// row it overwrites them with the stored values, so changing these defaults does not alter
        /// existing rows.
        /// </summary>
        public string Icon { get; set; } = "report_problem";
        public string Color { get; set; } = "#2563eb";
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public bool IsPublicFormEnabled { get; set; }
        public bool IsPublicMapEnabled { get; set; }
        public bool AskLocation { get; set; }
        public bool AllowGpsLocation { get; set; }
        public bool AllowMapPin { get; set; }
        public bool AllowPhotos { get; set; }
        public int PublicMapMonths { get; set; }
        public string? DefaultMapArea { get; set; }
        /// <summary>
        /// Latitude, longitude and zoom are each nullable on their own, so a stored map default can
        /// be partial and code reading them has to check each one.
        /// </summary>
        public decimal? DefaultMapLatitude { get; set; }
        public decimal? DefaultMapLongitude { get; set; }
        public int? DefaultMapZoom { get; set; }
        public string? EmbedKey { get; set; }
        /// <summary>
        /// The creation pair is required while the update pair is nullable, so a row can carry no
        /// update stamp at all.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The collections start as empty lists so code can add children to a new category without
        /// a null check. EF fills them only when they are loaded, so an empty list on a loaded
        /// category may mean "not loaded" instead of "none".
        /// </summary>
        public virtual ICollection<DmsProblemReportCategoryMetadatum> DmsProblemReportCategoryMetadata { get; set; } = new List<DmsProblemReportCategoryMetadatum>();
        public virtual ICollection<DmsProblemReportCategoryAlert> DmsProblemReportCategoryAlerts { get; set; } = new List<DmsProblemReportCategoryAlert>();
        public virtual ICollection<DmsProblemReportCategoryPermission> DmsProblemReportCategoryPermissions { get; set; } = new List<DmsProblemReportCategoryPermission>();
        public virtual ICollection<DmsProblemReport> DmsProblemReports { get; set; } = new List<DmsProblemReport>();
    }

    /// <summary>One form field of a category (soft-deleted with IsDeleted).</summary>
    public partial class DmsProblemReportCategoryMetadatum
    {
        public int Id { get; set; }
        public int ProblemReportCategoryId { get; set; }
        /// <summary>
        /// Submitted answers keep their own copy of FieldKey, so changing a key here does not
        /// change the key stored with answers already given.
        /// </summary>
        public string FieldKey { get; set; } = null!;
        public string Label { get; set; } = null!;
        public string FieldType { get; set; } = "text";
        public string? Placeholder { get; set; }
        public string? HelpText { get; set; }
        /// <summary>
        /// OptionsJson and ValidationJson are JSON text that the model never parses. Their shape is
        /// fixed only by the code that writes and reads them.
        /// </summary>
        public string? OptionsJson { get; set; }
        public string? ValidationJson { get; set; }
        public bool IsRequired { get; set; }
        public bool IsPublic { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public bool IsDeleted { get; set; }

        public virtual DmsProblemReportCategory ProblemReportCategory { get; set; } = null!;
    }

    /// <summary>Who is told of a new report of the category, by e-mail, phone or both (AlertChannel).</summary>
    public partial class DmsProblemReportCategoryAlert
    {
        public int Id { get; set; }
        public int ProblemReportCategoryId { get; set; }
        public string DisplayName { get; set; } = null!;
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string AlertChannel { get; set; } = "Email";
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }

        public virtual DmsProblemReportCategory ProblemReportCategory { get; set; } = null!;
    }

    public partial class DmsProblemReportCategoryPermission
    {
        public int Id { get; set; }
        public int ProblemReportCategoryId { get; set; }
        /// <summary>
        /// PrincipalType says what kind of principal PrincipalId refers to. The id therefore cannot
        /// be a foreign key to one table, and no relationship in this model links it to a row.
        /// </summary>
        public string PrincipalType { get; set; } = null!;
        public int PrincipalId { get; set; }
        /// <summary>
        /// The four rights are independent columns, and the model does not make CanEdit or
        /// CanResolve imply CanView.
        /// </summary>
        public bool CanView { get; set; }
        public bool CanEdit { get; set; }
        public bool CanResolve { get; set; }
        public bool CanManageCategory { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }

        public virtual DmsProblemReportCategory ProblemReportCategory { get; set; } = null!;
    }

    /// <summary>A citizen's report; Status runs new, inProgress, then done or rejected.</summary>
    public partial class DmsProblemReport
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int ProblemReportCategoryId { get; set; }
        /// <summary>
        /// Code is required but RegistrationNumber may be null, so a report row can be saved with
        /// no number. RegistrationYear is always stored and, together with UnitId, matches the key
        /// of DmsProblemReportRegistrationCounter.
        /// </summary>
        public string Code { get; set; } = null!;
        public int? RegistrationNumber { get; set; }
        public int RegistrationYear { get; set; }
        public string Title { get; set; } = null!;
        public string? Description { get; set; }
        /// <summary>
        /// Status is free text, not an enum, so the values named in the class comment are not
        /// enforced by the database and must be compared with their exact casing, such as
        /// "inProgress".
        /// </summary>
        public string Status { get; set; } = "new";
        public string? ReporterName { get; set; }
        public string? ReporterEmail { get; set; }
        public string? ReporterPhone { get; set; }
        public string? Address { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string? LocationSource { get; set; }
        public DateTime SubmittedAt { get; set; }
        /// <summary>
        /// Each token is a plain string column. EmailValidatedAt, ConfirmationEmailSentAt and
        /// ResolutionEmailSentAt stay null until their step is stamped.
        /// </summary>
        public string? EmailValidationToken { get; set; }
        public DateTime? EmailValidatedAt { get; set; }
        public DateTime? ConfirmationEmailSentAt { get; set; }
        public DateTime? ResolutionEmailSentAt { get; set; }
        public string? PublicChatToken { get; set; }
        public string? FeedbackToken { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public bool IsDeleted { get; set; }

        public virtual DmsProblemReportCategory ProblemReportCategory { get; set; } = null!;
        /// <summary>
        /// Resolution and feedback are single references, each one-to-one with the report. The
        /// [ForeignKey] attributes on their side choose ProblemReportId as the key.
        /// </summary>
        public virtual DmsProblemReportResolution? DmsProblemReportResolution { get; set; }
        public virtual DmsProblemReportFeedback? DmsProblemReportFeedback { get; set; }
        public virtual ICollection<DmsProblemReportPhoto> DmsProblemReportPhotos { get; set; } = new List<DmsProblemReportPhoto>();
        public virtual ICollection<DmsProblemReportMetadataValue> DmsProblemReportMetadataValues { get; set; } = new List<DmsProblemReportMetadataValue>();
        public virtual ICollection<DmsProblemReportStatusHistory> DmsProblemReportStatusHistories { get; set; } = new List<DmsProblemReportStatusHistory>();
        public virtual ICollection<DmsProblemReportChatMessage> DmsProblemReportChatMessages { get; set; } = new List<DmsProblemReportChatMessage>();
        public virtual ICollection<DmsProblemReportNotificationLog> DmsProblemReportNotificationLogs { get; set; } = new List<DmsProblemReportNotificationLog>();
    }

    /// <summary>Value the reporter gave for one form field; the field is kept by key and label as submitted.</summary>
    public partial class DmsProblemReportMetadataValue
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        /// <summary>
        /// ProblemReportCategoryMetadataId has no navigation, so the answer is not bound to the
        /// field row through the model. The key, label and type copied beside it keep the answer
        /// readable after that field is edited or soft-deleted.
        /// </summary>
        public int? ProblemReportCategoryMetadataId { get; set; }
        public string FieldKey { get; set; } = null!;
        public string Label { get; set; } = null!;
        public string FieldType { get; set; } = "text";
        /// <summary>
        /// Three typed value columns let text, numbers and dates keep their own database types, so
        /// numbers and dates can be sorted and compared as such and not as text.
        /// </summary>
        public string? ValueText { get; set; }
        public decimal? ValueNumber { get; set; }
        public DateTime? ValueDate { get; set; }
        public DateTime CreatedAt { get; set; }

        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    public partial class DmsProblemReportPhoto
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        public string FileName { get; set; } = null!;
        public string? ContentType { get; set; }
        public long FileSize { get; set; }
        public string? FileUrl { get; set; }
        public bool IsPublic { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// CreatedByUserId is nullable, so a photo row can be stored without any user behind it.
        /// </summary>
        public int? CreatedByUserId { get; set; }
        public bool IsDeleted { get; set; }

        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    /// <summary>One status change of a report; OldStatus is null for the submission.</summary>
    public partial class DmsProblemReportStatusHistory
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        public string? OldStatus { get; set; }
        public string NewStatus { get; set; } = null!;
        public string? Comment { get; set; }
        public DateTime ChangedAt { get; set; }
        public int? ChangedByUserId { get; set; }

        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    /// <summary>The single resolution (or rejection reason) of a report.</summary>
    public partial class DmsProblemReportResolution
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        public string ResolutionText { get; set; } = null!;
        /// <summary>
        /// ResolvedByUserId and ResolvedByName are both optional, so a resolution can name its
        /// author by user id, by free text, or not at all.
        /// </summary>
        public int? ResolvedByUserId { get; set; }
        public string? ResolvedByName { get; set; }
        public DateTime ResolvedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// [ForeignKey] names ProblemReportId as the key, which makes the resolution the dependent
        /// end of the one-to-one. With only single references on both sides, EF could not otherwise
        /// tell which table holds the key. [InverseProperty] pairs this navigation with
        /// DmsProblemReport.DmsProblemReportResolution. EF makes a one-to-one key unique, so a
        /// second resolution for the same report fails on save.
        /// </summary>
        [ForeignKey(nameof(ProblemReportId))]
        [InverseProperty(nameof(DmsProblemReport.DmsProblemReportResolution))]
        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    /// <summary>The reporter's 1 (bad) to 3 (good) rating of a closed report; one per report.</summary>
    public partial class DmsProblemReportFeedback
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        /// <summary>
        /// Rating is a non-nullable int with no limit in the model. A feedback row created without
        /// setting it stores 0, which lies outside 1 to 3.
        /// </summary>
        public int Rating { get; set; }
        public string? Comment { get; set; }
        public DateTime? SentAt { get; set; }
        public DateTime? SubmittedAt { get; set; }

        /// <summary>
        /// This is the same one-to-one arrangement as the resolution. The unique ProblemReportId is
        /// what limits feedback to one row per report.
        /// </summary>
        [ForeignKey(nameof(ProblemReportId))]
        [InverseProperty(nameof(DmsProblemReport.DmsProblemReportFeedback))]
        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    /// <summary>Chat line between the citizen ("citizen") and staff ("responsible"); ReadAt marks it read by the other side.</summary>
    public partial class DmsProblemReportChatMessage
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        public string SenderType { get; set; } = null!;
        /// <summary>
        /// SenderUserId and SenderName are both optional, so a line can be stored with neither a
        /// user id nor a name.
        /// </summary>
        public int? SenderUserId { get; set; }
        public string? SenderName { get; set; }
        public string Message { get; set; } = null!;
        public DateTime CreatedAt { get; set; }
        public DateTime? ReadAt { get; set; }

        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    /// <summary>Record of a notification queued for a report; ProblemReportCategoryAlertId names the alert (no foreign key, alerts are replaced wholesale).</summary>
    public partial class DmsProblemReportNotificationLog
    {
        public int Id { get; set; }
        public int ProblemReportId { get; set; }
        public int? ProblemReportCategoryAlertId { get; set; }
        /// <summary>
        /// NotificationType is required text, while Recipient and Subject may be left null.
        /// </summary>
        public string NotificationType { get; set; } = null!;
        public string? Recipient { get; set; }
        public string? Subject { get; set; }
        public DateTime CreatedAt { get; set; }

        public virtual DmsProblemReport ProblemReport { get; set; } = null!;
    }

    /// <summary>Last registration number handed out for a unit in a year.</summary>
    [PrimaryKey(nameof(UnitId), nameof(Year))]
    public partial class DmsProblemReportRegistrationCounter
    {
        /// <summary>
        /// The composite key on UnitId and Year allows exactly one counter row per unit and year,
        /// with no Id column. A new year therefore gets a row of its own: unit 7 at LastNumber 41
        /// in year Y keeps that row, and year Y+1 is counted in a separate row.
        /// </summary>
        public int UnitId { get; set; }
        public int Year { get; set; }
        public int LastNumber { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// Each declaration must match an ApplicationDbContext property below in name and type.
        /// Otherwise ApplicationDbContext no longer implements IApplicationDbContext and the build
        /// fails.
        /// </summary>
        DbSet<DmsProblemReportCategory> DmsProblemReportCategories { get; set; }
        DbSet<DmsProblemReportCategoryMetadatum> DmsProblemReportCategoryMetadata { get; set; }
        DbSet<DmsProblemReportCategoryAlert> DmsProblemReportCategoryAlerts { get; set; }
        DbSet<DmsProblemReportCategoryPermission> DmsProblemReportCategoryPermissions { get; set; }
        DbSet<DmsProblemReport> DmsProblemReports { get; set; }
        DbSet<DmsProblemReportMetadataValue> DmsProblemReportMetadataValues { get; set; }
        DbSet<DmsProblemReportPhoto> DmsProblemReportPhotos { get; set; }
        DbSet<DmsProblemReportStatusHistory> DmsProblemReportStatusHistories { get; set; }
        DbSet<DmsProblemReportResolution> DmsProblemReportResolutions { get; set; }
        DbSet<DmsProblemReportFeedback> DmsProblemReportFeedbacks { get; set; }
        DbSet<DmsProblemReportChatMessage> DmsProblemReportChatMessages { get; set; }
        DbSet<DmsProblemReportNotificationLog> DmsProblemReportNotificationLogs { get; set; }
        DbSet<DmsProblemReportRegistrationCounter> DmsProblemReportRegistrationCounters { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// EF takes each DbSet property name as the default table name unless a mapping overrides
        /// it.
        /// </summary>
        public DbSet<DmsProblemReportCategory> DmsProblemReportCategories { get; set; }
        public DbSet<DmsProblemReportCategoryMetadatum> DmsProblemReportCategoryMetadata { get; set; }
        public DbSet<DmsProblemReportCategoryAlert> DmsProblemReportCategoryAlerts { get; set; }
        public DbSet<DmsProblemReportCategoryPermission> DmsProblemReportCategoryPermissions { get; set; }
        public DbSet<DmsProblemReport> DmsProblemReports { get; set; }
        public DbSet<DmsProblemReportMetadataValue> DmsProblemReportMetadataValues { get; set; }
        public DbSet<DmsProblemReportPhoto> DmsProblemReportPhotos { get; set; }
        public DbSet<DmsProblemReportStatusHistory> DmsProblemReportStatusHistories { get; set; }
        public DbSet<DmsProblemReportResolution> DmsProblemReportResolutions { get; set; }
        public DbSet<DmsProblemReportFeedback> DmsProblemReportFeedbacks { get; set; }
        public DbSet<DmsProblemReportChatMessage> DmsProblemReportChatMessages { get; set; }
        public DbSet<DmsProblemReportNotificationLog> DmsProblemReportNotificationLogs { get; set; }
        public DbSet<DmsProblemReportRegistrationCounter> DmsProblemReportRegistrationCounters { get; set; }
    }
}
