/*
 * Data shapes for an announcement category and for replacing its permissions. The category carries
 * creation, update and deletion audit fields, an ownership flag for the caller, a rights object
 * and its permission entries.
 */
using System;
using System.Collections.Generic;

namespace IxroNex.Models.Announcements
{
    public class AnnouncementCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool AllowSearch { get; set; }
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Defaults to "list", so a new instance never starts with a null display mode.
        /// </summary>
        public string DisplayMode { get; set; } = "list";
        public string EmbedKey { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedByUserId { get; set; }
        public string CreatedByUserName { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
        public string UpdatedByUserName { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? DeletedByUserId { get; set; }
        public string DeletedByUserName { get; set; }
        public bool IsOwner { get; set; }
        /// <summary>
        /// Rights and Permissions start as empty instances, so reading them needs no null check
        /// unless a caller sets them to null.
        /// </summary>
        public AnnouncementRightsDto Rights { get; set; } = new();
        public List<AnnouncementCategoryPermissionDto> Permissions { get; set; } = new();
    }

    public class SaveAnnouncementCategoryPermissionsRequest
    {
        public List<AnnouncementCategoryPermissionDto> Permissions { get; set; } = new();
    }
}
