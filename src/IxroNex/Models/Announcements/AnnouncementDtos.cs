/*
 * Data shapes for announcements and their integration settings. They cover an announcement record
 * with audit fields and attachments, the body for saving one, and OpenAI and Facebook settings
 * objects. Save requests hold only editable fields, while the read models add ids, audit columns
 * and flags. The settings read models report a key or token only through HasApiKey, MaskedApiKey
 * or HasAccessToken, never the raw value.
 */
using System;
using System.Collections.Generic;

namespace IxroNex.Models.Announcements
{
    public class AnnouncementDto
    {
        public int Id { get; set; }
        public int AnnouncementCategoryId { get; set; }
        public string Title { get; set; }
        public string ContentHtml { get; set; }
        public bool IsPermanent { get; set; }
        public DateTime? PublishFrom { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int SortOrder { get; set; }
        public int? CoverAttachmentId { get; set; }
        /// <summary>
        /// Held as long, so counts past int.MaxValue (2,147,483,647) still fit.
        /// </summary>
        public long ViewCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public string CreatedByUserName { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public string UpdatedByUserName { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? DeletedByUserId { get; set; }
        public string DeletedByUserName { get; set; }
        public bool IsDeleted { get; set; }
        public List<AnnouncementAttachmentDto> Attachments { get; set; } = new();
    }

    /// <summary>
    /// Carries no Id or category id, so neither is taken from this body.
    /// </summary>
    public class SaveAnnouncementRequest
    {
        public string Title { get; set; }
        public string ContentHtml { get; set; }
        public bool IsPermanent { get; set; }
        public DateTime? PublishFrom { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int SortOrder { get; set; }
        public int? CoverAttachmentId { get; set; }
    }

    public class PreviewAnnouncementOpenAiModelsRequest
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string ApiKey { get; set; } = "";
    }

    public class AnnouncementOpenAiSettingsDto
    {
        public bool OpenAiEnabled { get; set; }
        public bool HasApiKey { get; set; }
        public string MaskedApiKey { get; set; }
        public string OpenAiImageModel { get; set; } = "";
        public List<AnnouncementImageModelDto> ImageModels { get; set; } = new();
        /// <summary>
        /// A new instance starts with status "keyRequired", an empty model list and an empty model
        /// name.
        /// </summary>
        public string ModelsStatus { get; set; } = "keyRequired";
        public DateTime? ModelsCheckedAt { get; set; }
        public bool ModelAutomaticallyChanged { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    public class SaveAnnouncementOpenAiSettingsRequest
    {
        public bool OpenAiEnabled { get; set; }
        public string OpenAiApiKey { get; set; }
        /// <summary>
        /// RemoveApiKey is a separate flag beside OpenAiApiKey, so a missing key and a request to
        /// remove the key can be told apart.
        /// </summary>
        public bool RemoveApiKey { get; set; }
        public string OpenAiImageModel { get; set; } = "";
    }

    public class AnnouncementFacebookSettingsDto
    {
        public bool IsEnabled { get; set; }
        public bool PublishAutomaticallyDefault { get; set; }
        /// <summary>
        /// Defaults to "v25.0" when not set.
        /// </summary>
        public string GraphApiVersion { get; set; } = "v25.0";
        public string FacebookPageId { get; set; }
        public string FacebookPageName { get; set; }
        public bool HasAccessToken { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
