/*
 * Serves announcement categories to anonymous readers and staff, and records view and download
 * counts. Public lookups find an active, non-deleted category by embed key or id, then build the
 * DTO with title-filtered announcements, attachment links and author names. Attachment requests
 * resolve the stored file and either return a blob SAS URL or a preview, with Word, Excel and text
 * files converted to PDF. Staff entry points first load the category scoped to the unit, then
 * check ownership or permissions, and throw rather than return null when either check fails.
 */
using Microsoft.EntityFrameworkCore;
using IxroNex.Models.Announcements;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    public partial class AnnouncementService
    {
        public async Task<PublicAnnouncementCategoryDto?> GetPublicCategoryAsync(string embedKey, string apiBaseUrl, string? search = null)
        {
            // Only an active, non-deleted category is served; any other key yields null, which the
            // caller can treat as not found.
            var category = await _db.DmsAnnouncementCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.EmbedKey == embedKey && c.IsActive && !c.IsDeleted);

            return category == null ? null : await BuildPublicAnnouncementCategoryAsync(category, apiBaseUrl, search);
        }

        public async Task<PublicAnnouncementCategoryDto?> GetPublicCategoryByIdAsync(int categoryId, string apiBaseUrl, string? search = null)
        {
            var category = await _db.DmsAnnouncementCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == categoryId && c.IsActive && !c.IsDeleted);

            return category == null ? null : await BuildPublicAnnouncementCategoryAsync(category, apiBaseUrl, search);
        }

        private async Task<PublicAnnouncementCategoryDto> BuildPublicAnnouncementCategoryAsync(DmsAnnouncementCategory category, string apiBaseUrl, string? search)
        {
            // Include loads every attachment, deleted ones too, so the mapping below filters them
            // in memory. PublishFrom and ExpiresAt are copied into the DTO rather than filtered on
            // in this query.
            var query = _db.DmsAnnouncements
                .AsNoTracking()
                .Include(a => a.DmsAnnouncementAttachments)
                .Where(a => a.AnnouncementCategoryId == category.Id && !a.IsDeleted);

            query = FilterAnnouncementsByTitle(query, search);

            // Announcements sort by SortOrder; equal SortOrder values put the newest CreatedAt
            // first.
            var announcements = await query
                .OrderBy(a => a.SortOrder)
                .ThenByDescending(a => a.CreatedAt)
                .ToListAsync();
            // Creator and updater ids of every announcement are gathered so names come from one
            // lookup rather than one per announcement.
            var users = await GetUserNamesAsync(announcements.SelectMany(a => new int?[] { a.CreatedByUserId, a.UpdatedByUserId }));

            return new PublicAnnouncementCategoryDto
            {
                Id = category.Id,
                Name = category.Name,
                Description = category.Description,
                FooterText = category.FooterText,
                Announcements = announcements.Select(a => new PublicAnnouncementDto
                {
                    Id = a.Id,
                    Title = a.Title,
                    ContentHtml = a.ContentHtml,
                    PublishFrom = a.PublishFrom,
                    ExpiresAt = a.ExpiresAt,
                    ViewCount = a.ViewCount,
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt,
                    PublicUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? null : $"{apiBaseUrl.TrimEnd('/')}/announcements/public/{category.EmbedKey}#announcement-{a.Id}",
                    Attachments = a.DmsAnnouncementAttachments
                        .Where(x => !x.IsDeleted)
                        .OrderBy(x => x.SortOrder)
                        .Select(x => new PublicAnnouncementAttachmentDto
                        {
                            Id = x.Id,
                            FileName = x.FileName,
                            FileExtension = x.FileExtension,
                            FileSize = x.FileSize,
                            DownloadCount = x.DownloadCount,
                            DownloadUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? null : $"{apiBaseUrl.TrimEnd('/')}/announcements/public/{category.EmbedKey}/attachments/{x.Id}"
                        })
                        .ToList(),
                    CreatedByName = GetUserName(users, a.CreatedByUserId),
                    UpdatedByName = GetUserName(users, a.UpdatedByUserId)
                }).ToList()
            };
        }

        private static IQueryable<DmsAnnouncement> FilterAnnouncementsByTitle(IQueryable<DmsAnnouncement> query, string? search)
        {
            // A null, empty or whitespace search returns the query unchanged, so every
            // announcement in the category is listed.
            if (string.IsNullOrWhiteSpace(search))
                return query;

            // Both sides are lowercased and stripped of Romanian diacritics, including the
            // comma-below and cedilla forms of s and t. For example, a search of " ȘCOALĂ "
            // becomes "scoala" and matches a title "Școala nouă", which folds to "scoala noua".
            var titleSearch = search.Trim()
                .ToLowerInvariant()
                .Replace("ă", "a")
                .Replace("â", "a")
                .Replace("î", "i")
                .Replace("ș", "s")
                .Replace("ş", "s")
                .Replace("ț", "t")
                .Replace("ţ", "t");

            // The fold is written inline in the expression so EF Core can translate ToLower,
            // Replace and Contains into the database query instead of filtering in memory.
            return query.Where(a =>
                a.Title.ToLower()
                    .Replace("ă", "a")
                    .Replace("â", "a")
                    .Replace("î", "i")
                    .Replace("ș", "s")
                    .Replace("ş", "s")
                    .Replace("ț", "t")
                    .Replace("ţ", "t")
                    .Contains(titleSearch));
        }

        public async Task TrackAnnouncementViewAsync(int announcementId, string? ipAddress, string? userAgent)
        {
            // The query is tracked because ViewCount is changed and saved below. The announcement
            // must also belong to an active, non-deleted category.
            var announcement = await _db.DmsAnnouncements.FirstOrDefaultAsync(a =>
                a.Id == announcementId
                && !a.IsDeleted
                && a.AnnouncementCategory.IsActive
                && !a.AnnouncementCategory.IsDeleted);

            // An unknown, deleted or hidden announcement is ignored silently, so the caller gets
            // no error.
            if (announcement == null)
                return;

            announcement.ViewCount++;
            // Each view adds an analytics event next to the counter. IP address and user agent go
            // through Trim with limits of 80 and 500.
            _db.DmsAnnouncementAnalyticsEvents.Add(new DmsAnnouncementAnalyticsEvent
            {
                AnnouncementCategoryId = announcement.AnnouncementCategoryId,
                AnnouncementId = announcement.Id,
                EventType = "AnnouncementView",
                CreatedAt = OraRomaniei(),
                IpAddress = Trim(ipAddress, 80),
                UserAgent = Trim(userAgent, 500)
            });

            // The save runs after the counter change and the event are both staged, so one call
            // sends both.
            await _db.Instance.SaveChangesAsync();
        }

        public async Task<AnnouncementAttachmentAccessDto?> GetAttachmentAccessAsync(int attachmentId, bool trackDownload, string? ipAddress, string? userAgent)
        {
            // Announcement is included because its AnnouncementCategoryId is needed for the
            // analytics event. The filter applies the same visibility rules as the public category
            // listing.
            var attachment = await _db.DmsAnnouncementAttachments
                .Include(a => a.Announcement)
                .FirstOrDefaultAsync(a =>
                    a.Id == attachmentId
                    && !a.IsDeleted
                    && !a.Announcement.IsDeleted
                    && a.Announcement.AnnouncementCategory.IsActive
                    && !a.Announcement.AnnouncementCategory.IsDeleted);

            if (attachment == null)
                return null;

            // When trackDownload is false, nothing is written and the link is still returned.
            if (trackDownload)
            {
                attachment.DownloadCount++;
                _db.DmsAnnouncementAnalyticsEvents.Add(new DmsAnnouncementAnalyticsEvent
                {
                    AnnouncementCategoryId = attachment.Announcement.AnnouncementCategoryId,
                    AnnouncementId = attachment.AnnouncementId,
                    AttachmentId = attachment.Id,
                    EventType = "AttachmentDownload",
                    CreatedAt = OraRomaniei(),
                    IpAddress = Trim(ipAddress, 80),
                    UserAgent = Trim(userAgent, 500)
                });

                await _db.Instance.SaveChangesAsync();
            }

            // The client receives a blob SAS URI built from the stored FileUrl, not the file
            // bytes.
            return new AnnouncementAttachmentAccessDto
            {
                Url = _azureBlobService.GetBlobSasUri(attachment.FileUrl),
                FileName = attachment.FileName,
                ContentType = attachment.ContentType
            };
        }

        public async Task<AnnouncementAttachmentPreviewDto?> GetAttachmentPreviewAsync(int unitId, int userId, int attachmentId)
        {
            // This staff path checks only that the attachment and its announcement are not
            // deleted. Category rules come from the two checks below.
            var attachment = await _db.DmsAnnouncementAttachments
                .Include(a => a.Announcement)
                .FirstOrDefaultAsync(a =>
                    a.Id == attachmentId
                    && !a.IsDeleted
                    && !a.Announcement.IsDeleted);

            if (attachment == null)
                return null;

            // GetCategoryAsync throws ArgumentException when the category is not in this unit.
            // EnsureAnyCategoryAccessAsync then throws UnauthorizedAccessException for users
            // without access. Only a missing attachment returns null.
            var category = await GetCategoryAsync(unitId, attachment.Announcement.AnnouncementCategoryId);
            await EnsureAnyCategoryAccessAsync(category, userId);
            return await BuildAttachmentPreviewAsync(attachment, unitId, userId);
        }

        /// <summary>
        /// The public preview (the feed's preview-pdf link), under the public download's visibility
        /// rules: the attachment converted as the staff preview converts it.
        /// </summary>
        public async Task<AnnouncementAttachmentPreviewDto?> GetPublicAttachmentPreviewAsync(int attachmentId)
        {
            var attachment = await _db.DmsAnnouncementAttachments
                .Include(a => a.Announcement).ThenInclude(a => a.AnnouncementCategory)
                .FirstOrDefaultAsync(a => a.Id == attachmentId && !a.IsDeleted && !a.Announcement.IsDeleted
                    && a.Announcement.AnnouncementCategory.IsActive && !a.Announcement.AnnouncementCategory.IsDeleted);
            // ThenInclude is needed to read the category's UnitId; a null UnitId is passed as 0.
            // The attachment's CreatedByUserId is used as the user for the document-service call.
            return attachment == null ? null
                : await BuildAttachmentPreviewAsync(attachment, attachment.Announcement.AnnouncementCategory.UnitId ?? 0, attachment.CreatedByUserId);
        }

        private async Task<AnnouncementAttachmentPreviewDto?> BuildAttachmentPreviewAsync(DmsAnnouncementAttachment attachment, int unitId, int userId)
        {
            // The preview comes from the document store entry whose file URL equals the
            // attachment's FileUrl and that is not deleted. If several match, whichever comes
            // first is used.
            var fileFolderId = await _db.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => ff.File != null && ff.File.Url == attachment.FileUrl && ff.DeletedDate == null)
                .Select(ff => (int?)ff.Id)
                .FirstOrDefaultAsync();

            // With no matching entry or empty content, the result is null.
            if (!fileFolderId.HasValue)
                return null;

            var content = await _documentManagementService.GetFilePreviewContentByFileFolderId(fileFolderId.Value, userId, unitId);
            if (content == null || content.Length == 0)
                return null;

            // Lowercased copies are used only for matching. The output name keeps the original
            // casing, so "Raport.DOCX" becomes "Raport.pdf".
            var fileName = (attachment.FileName ?? "").ToLowerInvariant();
            var contentType = (attachment.ContentType ?? "").ToLowerInvariant();
            var outputContentType = attachment.ContentType ?? "application/octet-stream";
            var outputFileName = attachment.FileName;

            // The branches are checked in order Word, Excel, text, and the first match wins:
            // "notes.txt" with a "msword" content type is converted as Word. Any other type is
            // returned unconverted, with its stored content type or application/octet-stream.
            // ".doc" and ".docx" are tested separately because ".docx" does not end with ".doc".
            if (fileName.EndsWith(".doc") ||
                fileName.EndsWith(".docx") ||
                contentType.Contains("wordprocessingml") ||
                contentType.Contains("word"))
            {
                content = _documentManagementService.ConvertDocxToPdfWithDevExpress(content);
                outputContentType = "application/pdf";
                outputFileName = Path.ChangeExtension(attachment.FileName, ".pdf");
            }
            else if (
                fileName.EndsWith(".xls") ||
                fileName.EndsWith(".xlsx") ||
                contentType.Contains("spreadsheetml") ||
                contentType.Contains("excel"))
            {
                content = _documentManagementService.ConvertXlsxToPdfWithDevExpress(content);
                outputContentType = "application/pdf";
                outputFileName = Path.ChangeExtension(attachment.FileName, ".pdf");
            }
            else if (fileName.EndsWith(".txt") || contentType.Contains("text/plain"))
            {
                content = _documentManagementService.ConvertTxtToPdfLandscape(content);
                outputContentType = "application/pdf";
                outputFileName = Path.ChangeExtension(attachment.FileName, ".pdf");
            }

            // A null FileName stays null after Path.ChangeExtension.
            return new AnnouncementAttachmentPreviewDto
            {
                Content = content,
                FileName = outputFileName,
                ContentType = outputContentType
            };
        }

        public async Task<AnnouncementAnalyticsDto> GetAnalyticsAsync(int unitId, int userId, int categoryId)
        {
            var category = await GetCategoryAsync(unitId, categoryId);
            EnsureOwner(category, userId);

            // The filtered Include loads only non-deleted attachments, so deleted files count
            // toward neither the totals nor the per-announcement lists.
            var announcements = await _db.DmsAnnouncements
                .AsNoTracking()
                .Where(a => a.AnnouncementCategoryId == categoryId && !a.IsDeleted)
                .Include(a => a.DmsAnnouncementAttachments.Where(x => !x.IsDeleted))
                .OrderBy(a => a.SortOrder)
                .ThenByDescending(a => a.CreatedAt)
                .ToListAsync();

            return new AnnouncementAnalyticsDto
            {
                CategoryId = categoryId,
                TotalViews = announcements.Sum(a => a.ViewCount),
                TotalDownloads = announcements.SelectMany(a => a.DmsAnnouncementAttachments).Sum(a => a.DownloadCount),
                Announcements = announcements.Select(a => new AnnouncementAnalyticsItemDto
                {
                    AnnouncementId = a.Id,
                    Title = a.Title,
                    Views = a.ViewCount,
                    Attachments = a.DmsAnnouncementAttachments.Select(x => new AnnouncementAttachmentAnalyticsDto
                    {
                        AttachmentId = x.Id,
                        FileName = x.FileName,
                        Downloads = x.DownloadCount
                    }).ToList()
                }).ToList()
            };
        }

        private async Task<DmsAnnouncementCategory> GetCategoryAsync(int unitId, int categoryId)
        {
            // The unit id in the filter keeps another unit's category from being found. IsActive
            // is not required here, so inactive categories remain manageable.
            return await _db.DmsAnnouncementCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == categoryId && c.UnitId == unitId && !c.IsDeleted)
                ?? throw new ArgumentException("Categoria de anunturi nu a fost gasita.");
        }

        private async Task<DmsAnnouncementCategory> GetCategoryForWriteAsync(int unitId, int categoryId)
        {
            // This is the same lookup with change tracking left on, so callers can modify the
            // returned entity and save it.
            return await _db.DmsAnnouncementCategories
                .FirstOrDefaultAsync(c => c.Id == categoryId && c.UnitId == unitId && !c.IsDeleted)
                ?? throw new ArgumentException("Categoria de anunturi nu a fost gasita.");
        }

        private async Task<DmsAnnouncement> GetAnnouncementForWriteAsync(int announcementId)
        {
            // Only id and IsDeleted are checked here; unit or category scoping is left to the
            // caller.
            return await _db.DmsAnnouncements.FirstOrDefaultAsync(a => a.Id == announcementId && !a.IsDeleted)
                ?? throw new ArgumentException("Anuntul nu a fost gasit.");
        }

        private async Task<AnnouncementDto> GetAnnouncementDtoAsync(int announcementId)
        {
            // There is no IsDeleted filter on the announcement, so deleted ones can be mapped, and
            // DeletedByUserId is resolved to a name too. FirstAsync throws when the id does not
            // exist.
            var announcement = await _db.DmsAnnouncements
                .AsNoTracking()
                .Include(a => a.DmsAnnouncementAttachments.Where(x => !x.IsDeleted))
                .FirstAsync(a => a.Id == announcementId);

            var users = await GetUserNamesAsync(new[] { announcement.CreatedByUserId, announcement.UpdatedByUserId, announcement.DeletedByUserId });

            return MapAnnouncement(announcement, users);
        }

        private async Task<List<AnnouncementCategoryPermissionDto>> GetPermissionsAsync(int categoryId)
        {
            // Ordering by PrincipalType and then PrincipalId keeps the list in a stable order
            // between calls.
            var permissions = await _db.DmsAnnouncementCategoryPermissions
                .AsNoTracking()
                .Where(p => p.AnnouncementCategoryId == categoryId)
                .OrderBy(p => p.PrincipalType)
                .ThenBy(p => p.PrincipalId)
                .ToListAsync();

            return permissions.Select(MapPermission).ToList();
        }

        private async Task EnsureAnyCategoryAccessAsync(DmsAnnouncementCategory category, int userId)
        {
            // The category's creator passes without a permission lookup.
            if (category.CreatedByUserId == userId)
                return;

            // Only "User" principal rows for this user count here. Any one of add, edit or delete
            // is enough to grant access.
            var hasPermission = await _db.DmsAnnouncementCategoryPermissions.AnyAsync(p =>
                p.AnnouncementCategoryId == category.Id
                && p.PrincipalType == "User"
                && p.PrincipalId == userId
                && (p.CanAdd || p.CanEdit || p.CanDelete));

            if (!hasPermission)
                throw new UnauthorizedAccessException("Nu aveti drepturi pe aceasta categorie de anunturi.");
        }
    }
}
