/*
 * Manages per-unit problem-report categories: listing them, creating, updating and soft-deleting
 * them, and replacing each category's form fields (metadata) and alert recipients. Every write
 * first loads the category through GetCategoryForWriteAsync, scoped by unit, then passes a
 * permission predicate to EnsureCategoryRight before anything is changed. Changes are saved
 * through _db.Instance, and the result is then read back as DTOs. Creation saves twice, because
 * the default metadata rows need the category Id that the first save produces.
 */
using static IxroNex.Services.AnnouncementService;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    /// <summary>
    /// Sets are read and changed through this context, but all saves go through its Instance
    /// property.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly IDocumentManagementServices _documentManagementService;
    private readonly IMessagingService _messagingService;
    private readonly IConfiguration _configuration;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ProblemReportingService(
        IApplicationDbContext db,
        IDocumentManagementServices documentManagementService,
        IMessagingService messagingService,
        IConfiguration configuration,
        IHttpContextAccessor httpContextAccessor)
    {
        _db = db;
        _documentManagementService = documentManagementService;
        _messagingService = messagingService;
        _configuration = configuration;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Read-only query without tracking; soft-deleted categories are excluded, and so are
    /// soft-deleted metadata rows, through the filtered Include. Alerts and permissions are loaded
    /// unfiltered. Results are ordered by SortOrder, then Name, and each is mapped with the
    /// caller's userId.
    /// </summary>
    public async Task<List<ProblemReportCategoryDto>> GetCategoriesAsync(int unitId, int userId)
    {
        var categories = await _db.DmsProblemReportCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && !c.IsDeleted)
            .Include(c => c.DmsProblemReportCategoryMetadata.Where(m => !m.IsDeleted))
            .Include(c => c.DmsProblemReportCategoryAlerts)
            .Include(c => c.DmsProblemReportCategoryPermissions)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();

        return categories.Select(c => MapCategory(c, userId)).ToList();
    }

    public async Task<ProblemReportCategoryDto> CreateCategoryAsync(int unitId, int userId, SaveProblemReportCategoryRequest request)
    {
        // Validation runs before any entity is built, so an invalid request touches nothing.
        ValidateCategory(request);
        var now = OraRomaniei();

        var category = new DmsProblemReportCategory
        {
            UnitId = unitId,
            Name = request.Name.Trim(),
            Icon = Trim(request.Icon, 80) ?? "report_problem",
            Color = Trim(request.Color, 24) ?? "#2563eb",
            Description = Trim(request.Description, 1000),
            SortOrder = request.SortOrder,
            IsActive = request.IsActive,
            IsPublicFormEnabled = request.IsPublicFormEnabled,
            IsPublicMapEnabled = request.IsPublicMapEnabled,
            AskLocation = request.AskLocation,
            AllowGpsLocation = request.AllowGpsLocation,
            AllowMapPin = request.AllowMapPin,
            AllowPhotos = request.AllowPhotos,
            PublicMapMonths = request.PublicMapMonths <= 0 ? 12 : request.PublicMapMonths,
            DefaultMapArea = Trim(request.DefaultMapArea, 300),
            DefaultMapLatitude = request.DefaultMapLatitude,
            DefaultMapLongitude = request.DefaultMapLongitude,
            DefaultMapZoom = request.DefaultMapZoom is > 0 ? request.DefaultMapZoom : 14,
            CreatedAt = now,
            CreatedByUserId = userId,
            IsDeleted = false
        };

        _db.DmsProblemReportCategories.Add(category);
        // This first save is what fills category.Id, which DefaultMetadata needs. The two saves
        // are separate calls, so if the second fails the category stays without its default
        // fields.
        await _db.Instance.SaveChangesAsync();

        _db.DmsProblemReportCategoryMetadata.AddRange(DefaultMetadata(category.Id, userId, now));
        await _db.Instance.SaveChangesAsync();

        return await GetCategoryDtoAsync(unitId, userId, category.Id);
    }

    /// <summary>
    /// canEditAnyCategory is handed to EnsureCategoryRight; otherwise the user needs
    /// CanManageCategory or CanEdit on this category.
    /// </summary>
    public async Task<ProblemReportCategoryDto> UpdateCategoryAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryRequest request, bool canEditAnyCategory = false)
    {
        ValidateCategory(request);
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        // The rights check comes before any field is changed on the tracked entity.
        EnsureCategoryRight(category, userId, canEditAnyCategory, p => p.CanManageCategory || p.CanEdit);

        category.Name = request.Name.Trim();
        category.Icon = Trim(request.Icon, 80) ?? "report_problem";
        category.Color = Trim(request.Color, 24) ?? "#2563eb";
        category.Description = Trim(request.Description, 1000);
        category.SortOrder = request.SortOrder;
        category.IsActive = request.IsActive;
        category.IsPublicFormEnabled = request.IsPublicFormEnabled;
        category.IsPublicMapEnabled = request.IsPublicMapEnabled;
        category.AskLocation = request.AskLocation;
        category.AllowGpsLocation = request.AllowGpsLocation;
        category.AllowMapPin = request.AllowMapPin;
        category.AllowPhotos = request.AllowPhotos;
        category.PublicMapMonths = request.PublicMapMonths <= 0 ? 12 : request.PublicMapMonths;
        category.DefaultMapArea = Trim(request.DefaultMapArea, 300);
        category.DefaultMapLatitude = request.DefaultMapLatitude;
        category.DefaultMapLongitude = request.DefaultMapLongitude;
        category.DefaultMapZoom = request.DefaultMapZoom is > 0 ? request.DefaultMapZoom : 14;
        category.UpdatedAt = OraRomaniei();
        category.UpdatedByUserId = userId;

        await _db.Instance.SaveChangesAsync();
        return await GetCategoryDtoAsync(unitId, userId, category.Id);
    }

    /// <summary>
    /// Deleting needs CanManageCategory, with no override flag. The row is kept and only marked
    /// deleted and inactive.
    /// </summary>
    public async Task DeleteCategoryAsync(int unitId, int userId, int categoryId)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        EnsureCategoryRight(category, userId, false, p => p.CanManageCategory);
        category.IsDeleted = true;
        category.IsActive = false;
        category.UpdatedAt = OraRomaniei();
        category.UpdatedByUserId = userId;
        await _db.Instance.SaveChangesAsync();
    }

    public async Task<List<ProblemReportCategoryMetadataDto>> SaveMetadataAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryMetadataRequest request)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        EnsureCategoryRight(category, userId, false, p => p.CanManageCategory || p.CanEdit);
        var now = OraRomaniei();

        // Blank-label rows are dropped before Select, so index counts only kept rows. The third
        // kept row with SortOrder 0 gets 3. GroupBy on the cleaned FieldKey keeps the last row per
        // key: two rows both keyed "street" leave only the second.
        var normalized = request.Metadata
            .Where(m => !string.IsNullOrWhiteSpace(m.Label))
            .Select((m, index) => new ProblemReportCategoryMetadataDto
            {
                Id = m.Id,
                Label = m.Label.Trim(),
                FieldKey = SafeFieldKey(m.FieldKey, m.Label),
                FieldType = NormalizeFieldType(m.FieldType),
                Placeholder = Trim(m.Placeholder, 300),
                HelpText = Trim(m.HelpText, 500),
                OptionsJson = Trim(m.OptionsJson, 4000),
                ValidationJson = Trim(m.ValidationJson, 4000),
                IsRequired = m.IsRequired,
                IsPublic = m.IsPublic,
                SortOrder = m.SortOrder > 0 ? m.SortOrder : index + 1
            })
            .GroupBy(m => m.FieldKey)
            .Select(g => g.Last())
            .ToList();

        // Loads every row of the category, soft-deleted ones included, so a request Id naming a
        // deleted row revives it in the update branch.
        var existing = await _db.DmsProblemReportCategoryMetadata
            .Where(m => m.ProblemReportCategoryId == categoryId)
            .ToListAsync();

        // Any stored row whose Id is absent from the cleaned list is soft-deleted. This includes
        // rows the request sent with a blank label or a duplicate key.
        foreach (var item in existing.Where(e => normalized.All(n => n.Id != e.Id)))
        {
            item.IsDeleted = true;
            item.UpdatedAt = now;
            item.UpdatedByUserId = userId;
        }

        foreach (var item in normalized)
        {
            // An Id that matches no row of this category, or no Id at all, leads to a new row
            // being inserted.
            var entity = item.Id.HasValue ? existing.FirstOrDefault(e => e.Id == item.Id.Value) : null;
            if (entity == null)
            {
                _db.DmsProblemReportCategoryMetadata.Add(new DmsProblemReportCategoryMetadatum
                {
                    ProblemReportCategoryId = categoryId,
                    Label = item.Label,
                    FieldKey = item.FieldKey,
                    FieldType = item.FieldType,
                    Placeholder = item.Placeholder,
                    HelpText = item.HelpText,
                    OptionsJson = item.OptionsJson,
                    ValidationJson = item.ValidationJson,
                    IsRequired = item.IsRequired,
                    IsPublic = item.IsPublic,
                    SortOrder = item.SortOrder,
                    CreatedAt = now,
                    CreatedByUserId = userId,
                    IsDeleted = false
                });
            }
            else
            {
                entity.Label = item.Label;
                entity.FieldKey = item.FieldKey;
                entity.FieldType = item.FieldType;
                entity.Placeholder = item.Placeholder;
                entity.HelpText = item.HelpText;
                entity.OptionsJson = item.OptionsJson;
                entity.ValidationJson = item.ValidationJson;
                entity.IsRequired = item.IsRequired;
                entity.IsPublic = item.IsPublic;
                entity.SortOrder = item.SortOrder;
                // Clearing IsDeleted here is what restores a previously removed field that the
                // request names again.
                entity.IsDeleted = false;
                entity.UpdatedAt = now;
                entity.UpdatedByUserId = userId;
            }
        }

        // One save applies the soft deletes, inserts and updates together.
        await _db.Instance.SaveChangesAsync();
        // Returns the category's metadata freshly read after the save.
        return await GetMetadataAsync(categoryId);
    }

    /// <summary>
    /// Alerts are replaced wholesale: all stored rows for the category are deleted and the kept
    /// request rows are inserted, so alert Ids change on every save.
    /// </summary>
    public async Task<List<ProblemReportCategoryAlertDto>> SaveAlertsAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryAlertsRequest request)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        // Same rights rule as for metadata, without an override flag.
        EnsureCategoryRight(category, userId, false, p => p.CanManageCategory || p.CanEdit);

        // RemoveRange enumerates this query and marks each matched row for deletion. Nothing is
        // removed until the save below.
        _db.DmsProblemReportCategoryAlerts.RemoveRange(_db.DmsProblemReportCategoryAlerts.Where(a => a.ProblemReportCategoryId == categoryId));
        var now = OraRomaniei();
        // An entry is kept only if it has a display name and at least one of email or phone. An
        // entry with a name and only a phone is kept, while one with neither is dropped.
        _db.DmsProblemReportCategoryAlerts.AddRange(request.Alerts
            .Where(a => !string.IsNullOrWhiteSpace(a.DisplayName) && (!string.IsNullOrWhiteSpace(a.Email) || !string.IsNullOrWhiteSpace(a.Phone)))
            .Select(a => new DmsProblemReportCategoryAlert
            {
                ProblemReportCategoryId = categoryId,
                DisplayName = a.DisplayName.Trim(),
                Email = Trim(a.Email, 250),
                Phone = Trim(a.Phone, 50),
                AlertChannel = NormalizeAlertChannel(a.AlertChannel),
                IsActive = a.IsActive,
                CreatedAt = now,
                CreatedByUserId = userId
            }));

        // One SaveChanges covers both the removals and the insertions.
        await _db.Instance.SaveChangesAsync();
        return await GetAlertsAsync(categoryId);
    }
}
