using System;
using System.Collections.Generic;

namespace IxroNex.Models.Announcements
{
    public class SaveAnnouncementCategoryRequest
    {
        public string Name { get; set; }
        public bool AllowSearch { get; set; }
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
        public string DisplayMode { get; set; }
    }

    public class AnnouncementCategoryPermissionDto
    {
        public int Id { get; set; }
        public string PrincipalType { get; set; }
        public int PrincipalId { get; set; }
        public bool CanAdd { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
    }

    public class AnnouncementRightsDto
    {
        public bool CanAdd { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
        public bool CanManagePermissions { get; set; }
    }

    public class AnnouncementAttachmentDto
    {
        public int Id { get; set; }
        public int AnnouncementId { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
        public string FileUrl { get; set; }
        /// <summary>
        /// In a multi-file upload, only the first file can carry the cover flag.
        /// </summary>
        public bool IsCoverImage { get; set; }
        public bool IsInlineImage { get; set; }
        /// <summary>
        /// New attachments start at 0.
        /// </summary>
        public long DownloadCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class AnnouncementImageModelDto
    {
        public string Value { get; set; }
        public string Label { get; set; }
        public decimal? EstimatedOutputCostUsd { get; set; }
    }

    public class GenerateAnnouncementCoverRequest
    {
        public int CategoryId { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
    }

    public class GeneratedAnnouncementCover
    {
        public byte[] Content { get; set; }
        public string ContentType { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// Carries the page token in plain form. The settings read back through MapFacebookSettings
    /// only report HasAccessToken.
    /// </summary>
    public class SaveAnnouncementFacebookSettingsRequest
    {
        public bool IsEnabled { get; set; }
        public bool PublishAutomaticallyDefault { get; set; }
        /// <summary>
        /// Once stored, a blank version is read as the default. Any other value must look like
        /// "v19.0", or reading and publishing throw.
        /// </summary>
        public string GraphApiVersion { get; set; }
        public string FacebookPageId { get; set; }
        public string FacebookPageName { get; set; }
        public string FacebookPageAccessToken { get; set; }
        /// <summary>
        /// A stored null expiry never blocks publishing, while a stored expiry at or before the
        /// current time does.
        /// </summary>
        public DateTime? TokenExpiresAt { get; set; }
    }

    public class PublishAnnouncementFacebookRequest
    {
        public string Message { get; set; }
    }

    public class AnnouncementFacebookPublicationDto
    {
        public int AnnouncementId { get; set; }
        /// <summary>
        /// Holds one of "Scheduled", "Publishing", "Published", "Failed" or "Cancelled", as set by
        /// the publishing code.
        /// </summary>
        public string Status { get; set; }
        public string FacebookPostId { get; set; }
        /// <summary>
        /// Null when Facebook returned no post id.
        /// </summary>
        public string FacebookPostUrl { get; set; }
        /// <summary>
        /// At most 4000 characters, because longer messages are cut.
        /// </summary>
        public string LastError { get; set; }
        public DateTime? PublishedAt { get; set; }
    }

    public class GenerateAnnouncementJsResult
    {
        /// <summary>
        /// 32 hex characters from a GUID, created once per category and then reused.
        /// </summary>
        public string EmbedKey { get; set; }
        public string Js { get; set; }
    }

    public class PublicAnnouncementCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string FooterText { get; set; }
        public bool AllowSearch { get; set; }
        public bool IsActive { get; set; }
        public string DisplayMode { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<PublicAnnouncementDto> Announcements { get; set; } = new();
    }

    public class PublicAnnouncementDto
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string ContentHtml { get; set; }
        public DateTime? PublishFrom { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public long ViewCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string PublicUrl { get; set; }
        public string CreatedByName { get; set; }
        public string UpdatedByName { get; set; }
        public PublicAnnouncementAttachmentDto Cover { get; set; }
        public List<PublicAnnouncementAttachmentDto> Attachments { get; set; } = new();
    }

    public class PublicAnnouncementAttachmentDto
    {
        public int Id { get; set; }
        public int? FileId { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
        public long DownloadCount { get; set; }
        public bool IsCoverImage { get; set; }
        public string PreviewUrl { get; set; }
        public string DownloadUrl { get; set; }
    }

    public class AnnouncementAttachmentAccessDto
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
    }

    public class AnnouncementAttachmentPreviewDto
    {
        public byte[] Content { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
    }

    public class AnnouncementAnalyticsDto
    {
        public int CategoryId { get; set; }
        public long TotalViews { get; set; }
        public long TotalDownloads { get; set; }
        public List<AnnouncementAnalyticsItemDto> Announcements { get; set; } = new();
    }

    public class AnnouncementAnalyticsItemDto
    {
        public int AnnouncementId { get; set; }
        public string Title { get; set; }
        public long Views { get; set; }
        public List<AnnouncementAttachmentAnalyticsDto> Attachments { get; set; } = new();
    }

    public class AnnouncementAttachmentAnalyticsDto
    {
        public int AttachmentId { get; set; }
        public string FileName { get; set; }
        public long Downloads { get; set; }
    }
}
