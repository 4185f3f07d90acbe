/*
 * Maps the announcement module to EF Core: categories with per-principal permissions,
 * announcements with their attachments and analytics events, Facebook publishing state, and
 * per-unit Facebook and OpenAI settings. It also maps the legacy user tables read for display
 * names and the Monitor Oficial tree of sections, cards and sub-cards. Relationships run through
 * virtual navigations whose foreign keys follow EF Core naming, such as AnnouncementCategoryId for
 * AnnouncementCategory. Ids without a navigation, such as principal, cover, event and parent
 * sub-card ids, are plain columns. Categories, announcements and attachments carry an IsDeleted
 * column next to their other fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>Announcement category of a unit; the creator owns it, others act through permission rows.</summary>
    public partial class DmsAnnouncementCategory
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        /// <summary>
        /// Name is a required column. The null! only tells the compiler that the value is set after
        /// construction, so saving an object that leaves Name null fails.
        /// </summary>
        public string Name { get; set; } = null!;
        public string? Description { get; set; }
        public string? FooterText { get; set; }
        public bool AllowSearch { get; set; }
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
        public string? DisplayMode { get; set; }
        /// <summary>
        /// EmbedKey is nullable, so a category may have no embed key.
        /// </summary>
        public string? EmbedKey { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? DeletedByUserId { get; set; }
        /// <summary>
        /// IsDeleted, DeletedAt and DeletedByUserId are ordinary columns. Nothing in these classes
        /// filters out rows flagged as deleted.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The collections start empty, so a new category can take announcements and permissions
        /// through Add. EF Core fills them for existing rows only when they are loaded, for example
        /// with Include.
        /// </summary>
        public virtual ICollection<DmsAnnouncement> DmsAnnouncements { get; set; } = new List<DmsAnnouncement>();
        public virtual ICollection<DmsAnnouncementCategoryPermission> DmsAnnouncementCategoryPermissions { get; set; } = new List<DmsAnnouncementCategoryPermission>();
    }

    /// <summary>Add/edit/delete rights of one principal (User, Group, Department, Position) on a category.</summary>
    public partial class DmsAnnouncementCategoryPermission
    {
        public int Id { get; set; }
        /// <summary>
        /// AnnouncementCategoryId pairs with the AnnouncementCategory navigation by name and is
        /// non-nullable, so each permission belongs to exactly one category.
        /// </summary>
        public int AnnouncementCategoryId { get; set; }
        public string PrincipalType { get; set; } = null!;
        /// <summary>
        /// PrincipalId has no foreign key because the table it points into depends on
        /// PrincipalType. For example, PrincipalType Group with PrincipalId 4 names group 4, not
        /// user 4.
        /// </summary>
        public int PrincipalId { get; set; }
        /// <summary>
        /// The three rights are independent flags, so a row may grant edit or delete without add.
        /// </summary>
        public bool CanAdd { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }

        public virtual DmsAnnouncementCategory AnnouncementCategory { get; set; } = null!;
    }

    public partial class DmsAnnouncement
    {
        public int Id { get; set; }
        public int AnnouncementCategoryId { get; set; }
        public string Title { get; set; } = null!;
        public string ContentHtml { get; set; } = null!;
        /// <summary>
        /// IsPermanent sits beside the nullable PublishFrom and ExpiresAt dates, and no rule in
        /// this class ties them together.
        /// </summary>
        public bool IsPermanent { get; set; }
        public DateTime? PublishFrom { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int SortOrder { get; set; }
        /// <summary>Id of the chosen cover among the announcement's attachments (no foreign key).</summary>
        public int? CoverAttachmentId { get; set; }
        public string? PreviewImageUrl { get; set; }
        public string? ImageUrl { get; set; }
        /// <summary>
        /// ViewCount is a long counter stored on the row itself.
        /// </summary>
        public long ViewCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? DeletedByUserId { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// AnnouncementCategory is the required parent, and the category's DmsAnnouncements
        /// collection is the other end of the same relationship.
        /// </summary>
        public virtual DmsAnnouncementCategory AnnouncementCategory { get; set; } = null!;
        /// <summary>
        /// The attachments collection starts empty and fills only when loaded.
        /// </summary>
        public virtual ICollection<DmsAnnouncementAttachment> DmsAnnouncementAttachments { get; set; } = new List<DmsAnnouncementAttachment>();
    }

    /// <summary>A file of an announcement, stored in blob storage under FileUrl.</summary>
    public partial class DmsAnnouncementAttachment
    {
        public int Id { get; set; }
        public int AnnouncementId { get; set; }
        public string FileName { get; set; } = null!;
        public string? ContentType { get; set; }
        public long FileSize { get; set; }
        public string FileUrl { get; set; } = null!;
        /// <summary>
        /// IsCoverImage is a flag separate from DmsAnnouncement.CoverAttachmentId, and these
        /// classes do not link the two.
        /// </summary>
        public bool IsCoverImage { get; set; }
        public bool IsInlineImage { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// DownloadCount is a long counter stored on the attachment row.
        /// </summary>
        public long DownloadCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>Extension of the file name, without the dot and lower-cased ("pdf"); null when it has none.</summary>
        [NotMapped]
        public string? FileExtension
        {
            // The NotMapped attribute keeps this computed value out of the table, and it is
            // recomputed from FileName on each read.
            get
            {
                // For example, "Report.PDF" gives ".PDF", then "PDF", then "pdf". "notes" and
                // "notes." give an empty extension and so null. "a.tar.gz" gives "gz". A null
                // FileName is read as empty and also gives null.
                var extension = Path.GetExtension(FileName ?? string.Empty).TrimStart('.');
                return string.IsNullOrWhiteSpace(extension) ? null : extension.ToLowerInvariant();
            }
        }

        public virtual DmsAnnouncement Announcement { get; set; } = null!;
    }

    /// <summary>One public view or download, kept next to the counters on the announcement and attachment.</summary>
    public partial class DmsAnnouncementAnalyticsEvent
    {
        public int Id { get; set; }
        public int AnnouncementCategoryId { get; set; }
        /// <summary>
        /// AnnouncementId and AttachmentId are nullable, so an event may record only its category.
        /// None of the ids in this class has a navigation.
        /// </summary>
        public int? AnnouncementId { get; set; }
        public int? AttachmentId { get; set; }
        public string EventType { get; set; } = null!;
        public DateTime CreatedAt { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
    }

    /// <summary>State of the Facebook post of one announcement (Pending, Scheduled, Publishing, Published, Failed, Cancelled).</summary>
    public partial class AnnouncementsFacebookPublication
    {
        public int Id { get; set; }
        public int AnnouncementId { get; set; }
        /// <summary>
        /// Status holds one of the state names as text. AttemptCount, LastAttemptAt, NextAttemptAt
        /// and LastError record the attempts made for this publication.
        /// </summary>
        public string Status { get; set; } = null!;
        public string? FacebookMessage { get; set; }
        public string? FacebookPostId { get; set; }
        public string? FacebookPostUrl { get; set; }
        public int AttemptCount { get; set; }
        public DateTime? LastAttemptAt { get; set; }
        public DateTime? NextAttemptAt { get; set; }
        public string? LastError { get; set; }
        public DateTime? PublishedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }

        /// <summary>
        /// DmsAnnouncement has no collection for this navigation, so a publication is reached from
        /// its own row or by querying on AnnouncementId.
        /// </summary>
        public virtual DmsAnnouncement Announcement { get; set; } = null!;
    }

    /// <summary>Facebook page of a unit; the page token is stored encrypted.</summary>
    public partial class AnnouncementsUnitFacebookSetting
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public bool IsEnabled { get; set; }
        public bool PublishAutomaticallyDefault { get; set; }
        public string? FacebookPageId { get; set; }
        public string? FacebookPageName { get; set; }
        /// <summary>
        /// The token column holds encrypted text, not a token that can be sent as read, and its
        /// expiry is kept separately in TokenExpiresAt.
        /// </summary>
        public string? FacebookPageAccessTokenEncrypted { get; set; }
        public string? GraphApiVersion { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
    }

    /// <summary>OpenAI key (encrypted) and image model a unit uses for announcement covers.</summary>
    public partial class AnnouncementsUnitOpenAiSetting
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public bool OpenAiEnabled { get; set; }
        /// <summary>
        /// Like the Facebook token, the OpenAI key is stored only in encrypted form.
        /// </summary>
        public string? OpenAiApiKeyEncrypted { get; set; }
        public string? OpenAiImageModel { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
    }

    /// <summary>Application user as the announcement audit names read it.</summary>
    public partial class ApplicationUser
    {
        public int Id { get; set; }
        public string? AfisareNume { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>Legacy author row; links an author id to a user (UserId, or AuthorUserId on older installs).</summary>
    public partial class AuthorUser
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int? Id { get; set; }
        public int? AuthorUserId { get; set; }
        public int? UserId { get; set; }
        public string? Name { get; set; }
        public bool? IsDeleted { get; set; }
    }

    /// <summary>Legacy user table read for display names.</summary>
    public partial class User
    {
        /// <summary>
        /// UserId is the key of this table; the class has no Id property.
        /// </summary>
        [Key]
        public int UserId { get; set; }
        public int? UnitId { get; set; }
        public string? Username { get; set; }
        public string? FullName { get; set; }
        public string? Email { get; set; }
        public bool? IsDeleted { get; set; }
    }

    /// <summary>Monitor Oficial configuration of a unit: one section with cards.</summary>
    public partial class DmsMonitorOficialSection
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public string Name { get; set; } = null!;
        public bool IsActive { get; set; }
        public string? EmbedKey { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }

        /// <summary>
        /// A section owns its cards through the non-nullable MonitorOficialSectionId, so each card
        /// must belong to a section.
        /// </summary>
        public virtual ICollection<DmsMonitorOficialCard> DmsMonitorOficialCards { get; set; } = new List<DmsMonitorOficialCard>();
    }

    public partial class DmsMonitorOficialCard
    {
        public int Id { get; set; }
        public int MonitorOficialSectionId { get; set; }
        public string Name { get; set; } = null!;
        public string? Icon { get; set; }
        public string? Color { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// HasSubCards is a stored flag, separate from whether the sub-card collection actually has
        /// rows.
        /// </summary>
        public bool HasSubCards { get; set; }
        /// <summary>
        /// ActionType sits beside ActionCategoryId and ActionUrl. Both of those are nullable, and
        /// nothing in this class requires either one.
        /// </summary>
        public string? ActionType { get; set; }
        public int? ActionCategoryId { get; set; }
        public string? ActionUrl { get; set; }
        public int SortOrder { get; set; }

        public virtual DmsMonitorOficialSection MonitorOficialSection { get; set; } = null!;
        /// <summary>
        /// A card owns its sub-cards through the non-nullable MonitorOficialCardId, and this
        /// collection starts empty until loaded.
        /// </summary>
        public virtual ICollection<DmsMonitorOficialSubCard> DmsMonitorOficialSubCards { get; set; } = new List<DmsMonitorOficialSubCard>();
    }

    /// <summary>Item under a card; ParentSubCardId (no foreign key) nests it under another sub-card.</summary>
    public partial class DmsMonitorOficialSubCard
    {
        public int Id { get; set; }
        public int MonitorOficialCardId { get; set; }
        /// <summary>
        /// ParentSubCardId is null when the item is not nested under another sub-card.
        /// </summary>
        public int? ParentSubCardId { get; set; }
        public string Name { get; set; } = null!;
        public string? Icon { get; set; }
        public bool HasSubCards { get; set; }
        public string? ActionType { get; set; }
        public int? ActionCategoryId { get; set; }
        public string? ActionUrl { get; set; }
        /// <summary>
        /// SortOrder is a plain integer, and nothing in this class makes it unique within a card.
        /// </summary>
        public int SortOrder { get; set; }

        public virtual DmsMonitorOficialCard MonitorOficialCard { get; set; } = null!;
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// Code that depends on IApplicationDbContext sees only the announcement and Monitor
        /// Oficial sets declared here.
        /// </summary>
        DbSet<DmsAnnouncementCategory> DmsAnnouncementCategories { get; set; }
        DbSet<DmsAnnouncementCategoryPermission> DmsAnnouncementCategoryPermissions { get; set; }
        DbSet<DmsAnnouncement> DmsAnnouncements { get; set; }
        DbSet<DmsAnnouncementAttachment> DmsAnnouncementAttachments { get; set; }
        DbSet<DmsAnnouncementAnalyticsEvent> DmsAnnouncementAnalyticsEvents { get; set; }
        DbSet<AnnouncementsFacebookPublication> AnnouncementsFacebookPublications { get; set; }
        DbSet<AnnouncementsUnitFacebookSetting> AnnouncementsUnitFacebookSettings { get; set; }
        DbSet<AnnouncementsUnitOpenAiSetting> AnnouncementsUnitOpenAiSettings { get; set; }
        DbSet<ApplicationUser> ApplicationUsers { get; set; }
        DbSet<AuthorUser> AuthorUsers { get; set; }
        DbSet<User> Users { get; set; }
        DbSet<DmsMonitorOficialSection> DmsMonitorOficialSections { get; set; }
        DbSet<DmsMonitorOficialCard> DmsMonitorOficialCards { get; set; }
        DbSet<DmsMonitorOficialSubCard> DmsMonitorOficialSubCards { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// Each public set implements the same-named interface member above and adds its entity
        /// type to the EF Core model.
        /// </summary>
        public DbSet<DmsAnnouncementCategory> DmsAnnouncementCategories { get; set; }
        public DbSet<DmsAnnouncementCategoryPermission> DmsAnnouncementCategoryPermissions { get; set; }
        public DbSet<DmsAnnouncement> DmsAnnouncements { get; set; }
        public DbSet<DmsAnnouncementAttachment> DmsAnnouncementAttachments { get; set; }
        public DbSet<DmsAnnouncementAnalyticsEvent> DmsAnnouncementAnalyticsEvents { get; set; }
        public DbSet<AnnouncementsFacebookPublication> AnnouncementsFacebookPublications { get; set; }
        public DbSet<AnnouncementsUnitFacebookSetting> AnnouncementsUnitFacebookSettings { get; set; }
        public DbSet<AnnouncementsUnitOpenAiSetting> AnnouncementsUnitOpenAiSettings { get; set; }
        public DbSet<ApplicationUser> ApplicationUsers { get; set; }
        public DbSet<AuthorUser> AuthorUsers { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<DmsMonitorOficialSection> DmsMonitorOficialSections { get; set; }
        public DbSet<DmsMonitorOficialCard> DmsMonitorOficialCards { get; set; }
        public DbSet<DmsMonitorOficialSubCard> DmsMonitorOficialSubCards { get; set; }
    }
}
