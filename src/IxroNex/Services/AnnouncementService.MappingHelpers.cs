/*
 * Maps announcement data to DTOs, checks per-user category rights, validates save requests and
 * normalizes text values for the announcement service. Rights checks treat the category creator as
 * having every right; other users need a matching "User" permission row. The mapping methods take
 * a user-name dictionary built once by GetUserNamesAsync, so callers collect all creator, updater
 * and deleter ids first and then map each entity without more queries. The public mapping takes an
 * API base URL and a URL-to-file-id lookup to build preview and download links for anonymous
 * readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using IxroNex.Models.Announcements;

namespace IxroNex.Services
{
    public partial class AnnouncementService : IAnnouncementService
    {
        /// <summary>
        /// Returns normally when the user may act on the category and throws
        /// UnauthorizedAccessException otherwise; the predicate picks which flag to test, such as
        /// CanEdit.
        /// </summary>
        private async Task EnsureRightAsync(DmsAnnouncementCategory category, int userId, Func<DmsAnnouncementCategoryPermission, bool> predicate)
        {
            // The creator passes without a database query.
            if (category.CreatedByUserId == userId) return;
            // Only rows with PrincipalType "User" for this exact user id are loaded, so Group,
            // Department or Position rows never grant a right here.
            var permissions = await _db.DmsAnnouncementCategoryPermissions
                .AsNoTracking()
                .Where(p => p.AnnouncementCategoryId == category.Id && p.PrincipalType == "User" && p.PrincipalId == userId)
                .ToListAsync();
            // With no matching rows, Any returns false and the call throws.
            if (!permissions.Any(predicate))
                throw new UnauthorizedAccessException("Nu aveti drepturi pentru aceasta actiune.");
        }

        /// <summary>
        /// Used for actions reserved to the creator, where a granted permission row is not enough.
        /// </summary>
        private static void EnsureOwner(DmsAnnouncementCategory category, int userId)
        {
            if (category.CreatedByUserId != userId)
                throw new UnauthorizedAccessException("Doar creatorul categoriei poate face aceasta actiune.");
        }

        /// <summary>
        /// Null ids are dropped and duplicates removed; with no ids left, an empty dictionary is
        /// returned and no query runs. A user with no AfisareNume is shown by Email, and ids with
        /// no user row are absent from the result.
        /// </summary>
        private async Task<Dictionary<int, string>> GetUserNamesAsync(IEnumerable<int?> userIds)
        {
            var ids = userIds.Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
            if (!ids.Any()) return new Dictionary<int, string>();
            return await _db.ApplicationUsers.AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.AfisareNume ?? x.Email })
                .ToDictionaryAsync(x => x.Id, x => x.Name);
        }

        /// <summary>
        /// Returns null both for a null id and for an id missing from the dictionary, so unknown
        /// users map to a null name.
        /// </summary>
        private static string? GetUserName(IReadOnlyDictionary<int, string> users, int? userId)
            => userId.HasValue && users.TryGetValue(userId.Value, out var value) ? value : null;

        /// <summary>
        /// Builds the category DTO with the caller's effective rights: the owner gets every right,
        /// and anyone else gets the flags from their own User permission row, or none if they have
        /// no row.
        /// </summary>
        private static AnnouncementCategoryDto MapCategory(DmsAnnouncementCategory category, List<DmsAnnouncementCategoryPermission> permissions, int userId, IReadOnlyDictionary<int, string> users)
        {
            var isOwner = category.CreatedByUserId == userId;
            // If several User rows exist for the same user, only the first one in the list decides
            // the rights.
            var current = permissions.FirstOrDefault(p => p.PrincipalType == "User" && p.PrincipalId == userId);
            return new AnnouncementCategoryDto
            {
                Id = category.Id,
                Name = category.Name,
                AllowSearch = category.AllowSearch,
                IsActive = category.IsActive,
                SortOrder = category.SortOrder,
                DisplayMode = NormalizeDisplayMode(category.DisplayMode),
                EmbedKey = category.EmbedKey,
                CreatedAt = category.CreatedAt,
                CreatedByUserId = category.CreatedByUserId,
                CreatedByUserName = GetUserName(users, category.CreatedByUserId),
                UpdatedAt = category.UpdatedAt,
                UpdatedByUserId = category.UpdatedByUserId,
                UpdatedByUserName = GetUserName(users, category.UpdatedByUserId),
                DeletedAt = category.DeletedAt,
                DeletedByUserId = category.DeletedByUserId,
                DeletedByUserName = GetUserName(users, category.DeletedByUserId),
                IsOwner = isOwner,
                Rights = new AnnouncementRightsDto
                {
                    CanAdd = isOwner || (current?.CanAdd == true),
                    CanEdit = isOwner || (current?.CanEdit == true),
                    CanDelete = isOwner || (current?.CanDelete == true),
                    CanManagePermissions = isOwner
                },
                Permissions = permissions.Select(MapPermission).ToList()
            };
        }

        /// <summary>
        /// Maps every attachment in the collection without checking IsDeleted. Attachments flagged
        /// as cover come first, and the rest follow sorted by file name.
        /// </summary>
        private static AnnouncementDto MapAnnouncement(DmsAnnouncement announcement, IReadOnlyDictionary<int, string> users)
            => new()
            {
                Id = announcement.Id,
                AnnouncementCategoryId = announcement.AnnouncementCategoryId,
                Title = announcement.Title,
                ContentHtml = announcement.ContentHtml,
                IsPermanent = announcement.IsPermanent,
                PublishFrom = announcement.PublishFrom,
                ExpiresAt = announcement.ExpiresAt,
                SortOrder = announcement.SortOrder,
                CoverAttachmentId = announcement.CoverAttachmentId,
                ViewCount = announcement.ViewCount,
                CreatedAt = announcement.CreatedAt,
                CreatedByUserId = announcement.CreatedByUserId,
                CreatedByUserName = GetUserName(users, announcement.CreatedByUserId),
                UpdatedAt = announcement.UpdatedAt,
                UpdatedByUserId = announcement.UpdatedByUserId,
                UpdatedByUserName = GetUserName(users, announcement.UpdatedByUserId),
                DeletedAt = announcement.DeletedAt,
                DeletedByUserId = announcement.DeletedByUserId,
                DeletedByUserName = GetUserName(users, announcement.DeletedByUserId),
                IsDeleted = announcement.IsDeleted,
                Attachments = announcement.DmsAnnouncementAttachments
                    .OrderByDescending(a => a.IsCoverImage)
                    .ThenBy(a => a.FileName)
                    .Select(MapAttachment)
                    .ToList()
            };

        private static AnnouncementAttachmentDto MapAttachment(DmsAnnouncementAttachment attachment)
            => new()
            {
                Id = attachment.Id,
                AnnouncementId = attachment.AnnouncementId,
                FileName = attachment.FileName,
                ContentType = attachment.ContentType,
                FileSize = attachment.FileSize,
                FileUrl = attachment.FileUrl,
                IsCoverImage = attachment.IsCoverImage,
                IsInlineImage = attachment.IsInlineImage,
                DownloadCount = attachment.DownloadCount,
                CreatedAt = attachment.CreatedAt
            };

        private static AnnouncementCategoryPermissionDto MapPermission(DmsAnnouncementCategoryPermission permission)
            => new()
            {
                Id = permission.Id,
                PrincipalType = permission.PrincipalType,
                PrincipalId = permission.PrincipalId,
                CanAdd = permission.CanAdd,
                CanEdit = permission.CanEdit,
                CanDelete = permission.CanDelete
            };

        /// <summary>
        /// Builds the anonymous-reader view: attachments marked deleted are left out, one
        /// attachment is picked as the cover, and the cover is removed from the attachment list.
        /// </summary>
        private static PublicAnnouncementDto MapPublicAnnouncement(DmsAnnouncement announcement, string apiBaseUrl, IReadOnlyDictionary<string, int> fileIdsByUrl)
        {
            var attachments = announcement.DmsAnnouncementAttachments
                .Where(a => !a.IsDeleted)
                .OrderByDescending(a => a.IsCoverImage)
                .ThenBy(a => a.FileName)
                .Select(a => MapPublicAttachment(a, apiBaseUrl, fileIdsByUrl))
                .ToList();

            // The cover is chosen in three steps: the attachment whose Id equals
            // CoverAttachmentId, then the first attachment flagged IsCoverImage, then the first
            // image by type or extension. For example, with no CoverAttachmentId match and no
            // flag, attachments [report.pdf, photo.jpg] give photo.jpg.
            var cover = attachments.FirstOrDefault(a => a.Id == announcement.CoverAttachmentId)
                        ?? attachments.FirstOrDefault(a => a.IsCoverImage)
                        ?? attachments.FirstOrDefault(a => IsImage(a.ContentType, a.FileName));

            return new PublicAnnouncementDto
            {
                Id = announcement.Id,
                Title = announcement.Title,
                ContentHtml = announcement.ContentHtml,
                PublishFrom = announcement.PublishFrom,
                CreatedAt = announcement.CreatedAt,
                ViewCount = announcement.ViewCount,
                Cover = cover,
                Attachments = attachments.Where(a => !a.IsCoverImage && a.Id != cover?.Id).ToList()
            };
        }

        /// <summary>
        /// The attachment URL is looked up in fileIdsByUrl to find a file id; on a miss TryGetValue
        /// leaves fileId at 0, which is treated as no file and mapped to a null FileId.
        /// </summary>
        private static PublicAnnouncementAttachmentDto MapPublicAttachment(DmsAnnouncementAttachment attachment, string apiBaseUrl, IReadOnlyDictionary<string, int> fileIdsByUrl)
        {
            fileIdsByUrl.TryGetValue(attachment.FileUrl, out var fileId);
            var hasFile = fileId > 0;
            // The file name is escaped for use in a URL.
            var encodedName = Uri.EscapeDataString(attachment.FileName);
            return new PublicAnnouncementAttachmentDto
            {
                Id = attachment.Id,
                FileId = hasFile ? fileId : null,
                FileName = attachment.FileName,
                ContentType = attachment.ContentType,
                FileSize = attachment.FileSize,
                IsCoverImage = attachment.IsCoverImage,
                PreviewUrl = hasFile && !IsImage(attachment.ContentType, attachment.FileName)
                    ? $"{apiBaseUrl}/api/AnnouncementPublic/attachments/{attachment.Id}/preview-pdf"
                    : $"{apiBaseUrl}/api/AnnouncementPublic/attachments/{attachment.Id}/preview",
                DownloadUrl = $"{apiBaseUrl}/api/AnnouncementPublic/attachments/{attachment.Id}/download"
            };
        }

        /// <summary>
        /// True when the MIME type starts with "image/" or the file name ends in a common image
        /// extension, both compared case-insensitively; a null content type falls through to the
        /// name test.
        /// </summary>
        private static bool IsImage(string? contentType, string fileName)
            => contentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
               || Regex.IsMatch(fileName, @"\.(png|jpe?g|gif|webp|bmp|svg)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the current Bucharest wall-clock time, with daylight saving applied by the
        /// zone's rules. TimeZoneConverter resolves the IANA zone id on every platform.
        /// </summary>
        internal static DateTime OraRomaniei()
        {
            var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }

        /// <summary>
        /// NormalizeDisplayMode is called only for its exception; its result is discarded, so an
        /// invalid display mode rejects the request.
        /// </summary>
        private static void ValidateCategory(SaveAnnouncementCategoryRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("Denumirea categoriei este obligatorie.");
            NormalizeDisplayMode(request.DisplayMode);
        }

        private static void ValidateAnnouncement(SaveAnnouncementRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Titlul anuntului este obligatoriu.");
            if (string.IsNullOrWhiteSpace(request.ContentHtml)) throw new ArgumentException("Textul anuntului este obligatoriu.");
            // The date order is checked only when both dates are set; equal dates pass.
            if (request.PublishFrom.HasValue && request.ExpiresAt.HasValue && request.PublishFrom > request.ExpiresAt)
                throw new ArgumentException("Data de inceput trebuie sa fie inainte de data de final.");
        }

        /// <summary>
        /// A null value defaults to "list", and surrounding spaces and letter case are ignored, so
        /// " Cards " becomes "cards". Any other value throws ArgumentException.
        /// </summary>
        private static string NormalizeDisplayMode(string? displayMode)
        {
            return (displayMode ?? "list").Trim().ToLowerInvariant() switch
            {
                "list" => "list",
                "cards" => "cards",
                _ => throw new ArgumentException("Modul de afisare trebuie sa fie 'list' sau 'cards'.")
            };
        }

        /// <summary>
        /// Returns the canonical casing, for example "GROUP" becomes "Group", and a null value
        /// defaults to "User". The canonical form matters because the permission queries compare
        /// PrincipalType against "User" exactly.
        /// </summary>
        internal static string NormalizePrincipalType(string? principalType)
        {
            var value = (principalType ?? "User").Trim();
            return value.ToLowerInvariant() switch
            {
                "user" => "User",
                "group" => "Group",
                "department" => "Department",
                "position" => "Position",
                _ => throw new ArgumentException("Tipul de drept este invalid.")
            };
        }

        /// <summary>
        /// A null or whitespace-only value becomes null. Otherwise the value is trimmed and then
        /// cut to maxLength characters, so "  abcdef " with maxLength 3 gives "abc".
        /// </summary>
        internal static string? Trim(string? value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            return value.Length <= maxLength ? value : value[..maxLength];
        }

        /// <summary>
        /// Replaces each of the characters Windows rejects in file names with an underscore and
        /// trims the result, so " a/b? " becomes "a_b_". When the input is blank, or the result is
        /// blank, the fallback is returned unchanged.
        /// </summary>
        internal static string SafeFolderName(string? value, string fallback)
        {
            var raw = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            var forbidden = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
            raw = new string(raw.Select(ch => forbidden.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(raw) ? fallback : raw;
        }

        /// <summary>
        /// Produces an HTML div whose data attribute holds the embed key, then a new line and an
        /// async script tag that loads widget.js. The key is URL-escaped only in the script's query
        /// string.
        /// </summary>
        internal static string BuildEmbedSnippet(string apiBaseUrl, string embedKey)
        {
            var scriptUrl = apiBaseUrl + "/api/AnnouncementPublic/widget.js?key=" + Uri.EscapeDataString(embedKey);
            return $"<div data-pelvavio-announcements=\"{embedKey}\"></div>{Environment.NewLine}<script src=\"{scriptUrl}\" async></script>";
        }
    }
}
