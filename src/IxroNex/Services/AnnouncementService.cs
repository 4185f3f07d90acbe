/*
 * Manages a unit's announcement categories, the per-principal add/edit/delete rights on each
 * category, and the announcements inside them, returning DTOs built from the EF Core context.
 * Write operations follow one order: validate the request, load the target, check ownership or a
 * permission flag, set audit fields from OraRomaniei, save through _db.Instance, then re-read or
 * map the result. Reads use AsNoTracking and resolve creator, updater and deleter names in a
 * single batch per call. When an announcement with a "Scheduled" Facebook publication is updated,
 * that publication's next attempt is moved and rescheduled after the announcement is saved.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Headers;
using System.Text.Json;
using LandeLor.Interfaces;
using IxroNex.Models;
using IxroNex.Models.Announcements;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services;

public partial class AnnouncementService : IAnnouncementService
{
    private readonly AnnouncementImageModels _imageModels;
    private readonly IApplicationDbContext _db;
    private readonly IAzureBlobService _azureBlobService;
    private readonly IDocumentManagementServices _documentManagementService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEncryptKeysService _encryptKeysService;
    private readonly IBackgroundJobClient _backgroundJobs;

    public AnnouncementService(
        IApplicationDbContext db,
        IAzureBlobService azureBlobService,
        IDocumentManagementServices documentManagementService,
        IHttpClientFactory httpClientFactory,
        IEncryptKeysService encryptKeysService,
        IBackgroundJobClient backgroundJobs,
        AnnouncementImageModels imageModels)
    {
        _db = db;
        _imageModels = imageModels;
        _azureBlobService = azureBlobService;
        _documentManagementService = documentManagementService;
        _httpClientFactory = httpClientFactory;
        _encryptKeysService = encryptKeysService;
        _backgroundJobs = backgroundJobs;
    }

    /// <summary>
    /// Loads the unit's non-deleted categories ordered by SortOrder, then Name. It fetches all
    /// their permissions in one query, splits them per category in memory, and passes the caller's
    /// userId to MapCategory.
    /// </summary>
    public async Task<List<AnnouncementCategoryDto>> GetCategoriesAsync(int unitId, int userId)
    {
        var categories = await _db.DmsAnnouncementCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && !c.IsDeleted)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();

        var categoryIds = categories.Select(c => c.Id).ToList();
        // When the unit has no categories, the permission query is skipped and an empty collection
        // is used instead.
        var permissions = categoryIds.Count == 0
            ? []
            : await _db.DmsAnnouncementCategoryPermissions
                .AsNoTracking()
                .Where(p => categoryIds.Contains(p.AnnouncementCategoryId))
                .ToListAsync();

        var users = await GetUserNamesAsync(categories.SelectMany(c => new int?[] { c.CreatedByUserId, c.UpdatedByUserId, c.DeletedByUserId }));

        // Each category scans the whole permission list, so 10 categories and 50 permissions mean
        // 500 comparisons.
        return categories.Select(c => MapCategory(
            c,
            permissions.Where(p => p.AnnouncementCategoryId == c.Id).ToList(),
            userId,
            users)).ToList();
    }

    /// <summary>
    /// Validation runs before anything is built. The name is trimmed, so "  News " is stored as
    /// "News".
    /// </summary>
    public async Task<AnnouncementCategoryDto> CreateCategoryAsync(int unitId, int userId, SaveAnnouncementCategoryRequest request)
    {
        ValidateCategory(request);

        var now = OraRomaniei();
        var category = new DmsAnnouncementCategory
        {
            UnitId = unitId,
            Name = request.Name.Trim(),
            AllowSearch = request.AllowSearch,
            IsActive = request.IsActive,
            SortOrder = request.SortOrder,
            DisplayMode = NormalizeDisplayMode(request.DisplayMode),
            CreatedAt = now,
            CreatedByUserId = userId,
            IsDeleted = false
        };

        _db.DmsAnnouncementCategories.Add(category);
        await _db.Instance.SaveChangesAsync();

        var users = await GetUserNamesAsync([userId]);
        // A category that was just created has no permission rows, so an empty list is mapped and
        // only the creator's name is looked up.
        return MapCategory(category, [], userId, users);
    }

    /// <summary>
    /// Setting canEditAnyCategory skips EnsureOwner, but only for this method. Delete and
    /// permission saving always call EnsureOwner.
    /// </summary>
    public async Task<AnnouncementCategoryDto> UpdateCategoryAsync(int unitId, int userId, int categoryId, SaveAnnouncementCategoryRequest request, bool canEditAnyCategory = false)
    {
        ValidateCategory(request);

        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        if (!canEditAnyCategory)
            EnsureOwner(category, userId);

        category.Name = request.Name.Trim();
        category.AllowSearch = request.AllowSearch;
        category.IsActive = request.IsActive;
        category.SortOrder = request.SortOrder;
        category.DisplayMode = NormalizeDisplayMode(request.DisplayMode);
        category.UpdatedAt = OraRomaniei();
        category.UpdatedByUserId = userId;

        // Saving happens before permissions are read. The permissions are not changed here and are
        // loaded only to build the returned DTO.
        await _db.Instance.SaveChangesAsync();

        var permissions = await _db.DmsAnnouncementCategoryPermissions
            .AsNoTracking()
            .Where(p => p.AnnouncementCategoryId == category.Id)
            .ToListAsync();

        var users = await GetUserNamesAsync([category.CreatedByUserId, category.UpdatedByUserId, category.DeletedByUserId]);
        return MapCategory(category, permissions, userId, users);
    }

    /// <summary>
    /// This is a soft delete: the row stays with IsDeleted set, which GetCategoriesAsync filters
    /// out. OraRomaniei is called twice, so UpdatedAt and DeletedAt can differ slightly.
    /// </summary>
    public async Task DeleteCategoryAsync(int unitId, int userId, int categoryId)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        EnsureOwner(category, userId);

        category.IsDeleted = true;
        category.UpdatedAt = OraRomaniei();
        category.UpdatedByUserId = userId;
        category.DeletedAt = OraRomaniei();
        category.DeletedByUserId = userId;

        await _db.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Replaces the category's whole permission set with the request's entries. Principals left out
    /// of the request lose their rights.
    /// </summary>
    public async Task<List<AnnouncementCategoryPermissionDto>> SavePermissionsAsync(int unitId, int userId, int categoryId, SaveAnnouncementCategoryPermissionsRequest request)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        EnsureOwner(category, userId);

        // Entries with PrincipalId of zero or less are dropped. Duplicates are grouped on the
        // normalized type and id, and the last one in request order wins. For example, two entries
        // for the same principal with CanAdd true and then false keep only the false one.
        var normalized = request.Permissions
            .Where(p => p.PrincipalId > 0)
            .Select(p => new AnnouncementCategoryPermissionDto
            {
                PrincipalType = NormalizePrincipalType(p.PrincipalType),
                PrincipalId = p.PrincipalId,
                CanAdd = p.CanAdd,
                CanEdit = p.CanEdit,
                CanDelete = p.CanDelete
            })
            .GroupBy(p => new { p.PrincipalType, p.PrincipalId })
            .Select(g => g.Last())
            .ToList();

        // The old rows are removed and the new rows added in the same context, so one
        // SaveChangesAsync writes the whole replacement.
        _db.DmsAnnouncementCategoryPermissions.RemoveRange(
            _db.DmsAnnouncementCategoryPermissions.Where(p => p.AnnouncementCategoryId == categoryId));

        _db.DmsAnnouncementCategoryPermissions.AddRange(normalized.Select(p => new DmsAnnouncementCategoryPermission
        {
            AnnouncementCategoryId = categoryId,
            PrincipalType = p.PrincipalType,
            PrincipalId = p.PrincipalId,
            CanAdd = p.CanAdd,
            CanEdit = p.CanEdit,
            CanDelete = p.CanDelete,
            CreatedAt = OraRomaniei(),
            CreatedByUserId = userId
        }));

        await _db.Instance.SaveChangesAsync();
        return await GetPermissionsAsync(categoryId);
    }

    /// <summary>
    /// With includeInactive, every announcement in the category is returned, including deleted, not
    /// yet published and expired ones. Otherwise an announcement is shown only if it is not
    /// deleted, PublishFrom is null or not later than now, and it is permanent, has no ExpiresAt,
    /// or expires after now. An announcement whose ExpiresAt equals now is hidden.
    /// </summary>
    public async Task<List<AnnouncementDto>> GetAnnouncementsAsync(int unitId, int userId, int categoryId, bool includeInactive = false, string? search = null)
    {
        var category = await GetCategoryAsync(unitId, categoryId);
        await EnsureAnyCategoryAccessAsync(category, userId);

        var now = OraRomaniei();
        // The title search filter is applied first, then the category and visibility filters are
        // added to the same query.
        var announcements = await FilterAnnouncementsByTitle(
                _db.DmsAnnouncements.AsNoTracking(),
                search)
            .Where(a => a.AnnouncementCategoryId == categoryId)
            .Where(a => includeInactive || (!a.IsDeleted && (a.PublishFrom == null || a.PublishFrom <= now) && (a.IsPermanent || a.ExpiresAt == null || a.ExpiresAt > now)))
            .Include(a => a.DmsAnnouncementAttachments.Where(x => !x.IsDeleted))
            .OrderBy(a => a.SortOrder)
            .ThenByDescending(a => a.CreatedAt)
            .ToListAsync();

        var users = await GetUserNamesAsync(announcements.SelectMany(a => new int?[] { a.CreatedByUserId, a.UpdatedByUserId, a.DeletedByUserId }));
        return announcements.Select(a => MapAnnouncement(a, users)).ToList();
    }

    /// <summary>
    /// Validates the request and requires the CanAdd flag, checked by EnsureRightAsync through the
    /// selector passed in.
    /// </summary>
    public async Task<AnnouncementDto> CreateAnnouncementAsync(int unitId, int userId, int categoryId, SaveAnnouncementRequest request)
    {
        ValidateAnnouncement(request);

        var category = await GetCategoryAsync(unitId, categoryId);
        await EnsureRightAsync(category, userId, p => p.CanAdd);

        // ExpiresAt is forced to null when IsPermanent is set, so a permanent announcement never
        // carries an expiry. No cover is set here; UpdateAnnouncementAsync sets it and checks it.
        var announcement = new DmsAnnouncement
        {
            AnnouncementCategoryId = categoryId,
            Title = request.Title.Trim(),
            ContentHtml = request.ContentHtml,
            IsPermanent = request.IsPermanent,
            PublishFrom = request.PublishFrom,
            ExpiresAt = request.IsPermanent ? null : request.ExpiresAt,
            SortOrder = request.SortOrder,
            CreatedAt = OraRomaniei(),
            CreatedByUserId = userId,
            IsDeleted = false
        };

        _db.DmsAnnouncements.Add(announcement);
        await _db.Instance.SaveChangesAsync();

        // The DTO is re-read by the saved Id, not mapped from the local entity.
        return await GetAnnouncementDtoAsync(announcement.Id);
    }

    /// <summary>
    /// The announcement is loaded first because its own AnnouncementCategoryId picks the category.
    /// The category is then looked up under the caller's unitId before CanEdit is checked.
    /// </summary>
    public async Task<AnnouncementDto> UpdateAnnouncementAsync(int unitId, int userId, int announcementId, SaveAnnouncementRequest request)
    {
        ValidateAnnouncement(request);

        var announcement = await GetAnnouncementForWriteAsync(announcementId);
        var category = await GetCategoryAsync(unitId, announcement.AnnouncementCategoryId);
        await EnsureRightAsync(category, userId, p => p.CanEdit);

        announcement.Title = request.Title.Trim();
        announcement.ContentHtml = request.ContentHtml;
        announcement.IsPermanent = request.IsPermanent;
        announcement.PublishFrom = request.PublishFrom;
        // ExpiresAt follows the same rule as on create: cleared whenever IsPermanent is true.
        announcement.ExpiresAt = request.IsPermanent ? null : request.ExpiresAt;
        announcement.SortOrder = request.SortOrder;
        // The cover is assigned before it is checked. If the check throws, SaveChangesAsync is
        // never reached, so this call writes nothing.
        announcement.CoverAttachmentId = request.CoverAttachmentId;
        announcement.UpdatedAt = OraRomaniei();
        announcement.UpdatedByUserId = userId;

        if (request.CoverAttachmentId.HasValue)
        {
            // The cover must be a non-deleted attachment of this same announcement, not just any
            // existing attachment.
            var coverExists = await _db.DmsAnnouncementAttachments
                .AnyAsync(a => a.Id == request.CoverAttachmentId.Value && a.AnnouncementId == announcementId && !a.IsDeleted);

            if (!coverExists)
                throw new ArgumentException("Poza de card selectata nu exista pentru acest anunt.");
        }

        await _db.Instance.SaveChangesAsync();

        // Only the first publication row for this announcement with status "Scheduled" is
        // adjusted.
        var scheduledPublication = await _db.AnnouncementsFacebookPublications
            .FirstOrDefaultAsync(x => x.AnnouncementId == announcementId && x.Status == "Scheduled");

        if (scheduledPublication != null)
        {
            var now = OraRomaniei();
            // A future PublishFrom is kept. A past or missing one becomes now. For example,
            // PublishFrom tomorrow schedules for tomorrow; PublishFrom yesterday or null schedules
            // for now.
            var publishAt = announcement.PublishFrom.HasValue && announcement.PublishFrom.Value > now
                ? announcement.PublishFrom.Value
                : now;

            scheduledPublication.NextAttemptAt = publishAt;
            scheduledPublication.UpdatedAt = now;
            scheduledPublication.UpdatedByUserId = userId;
            // This is a second save. The announcement changes were already saved, so they stay
            // even if this one fails.
            await _db.Instance.SaveChangesAsync();

            // The job is scheduled only after the new NextAttemptAt is saved, using the same
            // publishAt and now.
            ScheduleFacebookPublication(scheduledPublication.Id, publishAt, now);
        }

        return await GetAnnouncementDtoAsync(announcement.Id);
    }
}
