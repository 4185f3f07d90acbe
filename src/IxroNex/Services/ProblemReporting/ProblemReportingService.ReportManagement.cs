/*
 * Manages problem reports grouped into categories: it replaces a category's permission rows,
 * builds an embed script snippet around a key created on first use, lists and reads reports under
 * category view checks, and moves reports through the status flow new → inProgress → done or
 * rejected. Each write method loads a tracked entity through a GetXForWriteAsync helper and checks
 * a category right with a delegate over permission rows. It then changes the entity, appends a
 * status history row, saves once, sends any email after the save, and reads the report back
 * through GetReportAsync. The unpaged lists load every matching row and filter by permission in
 * memory; the paged list filters in the database.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using static IxroNex.Services.AnnouncementService;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    /// <summary>
    /// Replaces the category's whole permission set with the request's entries. Passing false as
    /// the override means only the caller's own CanManageCategory right (via EnsureCategoryRight)
    /// admits the change.
    /// </summary>
    public async Task<List<ProblemReportCategoryPermissionDto>> SavePermissionsAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryPermissionsRequest request)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        EnsureCategoryRight(category, userId, false, static p => p.CanManageCategory);

        // Removal and insertion are committed by the single SaveChangesAsync below, so the set is
        // swapped in one save. An empty Permissions list leaves the category with no permission
        // rows.
        _db.DmsProblemReportCategoryPermissions.RemoveRange(_db.DmsProblemReportCategoryPermissions.Where(p => p.ProblemReportCategoryId == categoryId));
        var now = OraRomaniei();
        // Entries with PrincipalId <= 0 are dropped, and duplicates keep the last one. For
        // example, (User, 5, CanView) followed by (user, 5, CanEdit) stores only the CanEdit row
        // if both types normalize alike. The type is normalized again for storage so that the
        // saved value equals the grouping key.
        _db.DmsProblemReportCategoryPermissions.AddRange(request.Permissions
            .Where(p => p.PrincipalId > 0)
            .GroupBy(p => new { Type = NormalizePrincipalType(p.PrincipalType), p.PrincipalId })
            .Select(g => g.Last())
            .Select(p => new DmsProblemReportCategoryPermission
            {
                ProblemReportCategoryId = categoryId,
                PrincipalType = NormalizePrincipalType(p.PrincipalType),
                PrincipalId = p.PrincipalId,
                CanView = p.CanView,
                CanEdit = p.CanEdit,
                CanResolve = p.CanResolve,
                CanManageCategory = p.CanManageCategory,
                CreatedAt = now,
                CreatedByUserId = userId
            }));
        await _db.Instance.SaveChangesAsync();
        // The result is re-read from the database rather than echoed from the request, so it
        // reflects the stored, deduplicated rows.
        return await GetPermissionsAsync(categoryId);
    }

    /// <summary>
    /// Only CanView is needed to get the snippet. The embed key is created on the first call and
    /// reused afterwards, so repeated calls return the same key and only apiBaseUrl changes the
    /// script.
    /// </summary>
    public async Task<GenerateProblemReportJsResult> GenerateJsAsync(int unitId, int userId, int categoryId, string apiBaseUrl, bool canGenerateForAnyCategory = false)
    {
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        EnsureCategoryRight(category, userId, canGenerateForAnyCategory, static p => p.CanView);
        // A whitespace-only key counts as missing and is replaced by a 32-hex-digit Guid, the "N"
        // format with no dashes.
        if (string.IsNullOrWhiteSpace(category.EmbedKey))
        {
            category.EmbedKey = Guid.NewGuid().ToString("N");
            category.UpdatedAt = OraRomaniei();
            category.UpdatedByUserId = userId;
            await _db.Instance.SaveChangesAsync();
        }
        return new GenerateProblemReportJsResult { EmbedKey = category.EmbedKey, Js = BuildEmbedSnippet(apiBaseUrl, category.EmbedKey) };
    }

    public async Task<List<ProblemReportDto>> GetReportsAsync(int unitId, int userId, ProblemReportFilterRequest filter, bool canViewAnyCategory = false)
    {
        // Ordering happens in the database before the in-memory permission filter, and Where keeps
        // that order.
        var reports = await BuildReportsQuery(unitId, filter).OrderByDescending(r => r.SubmittedAt).ToListAsync();
        return reports
            .Where(r => canViewAnyCategory || HasCategoryRight(r.ProblemReportCategory, userId, static p => p.CanView))
            .Select(MapReport)
            .ToList();
    }

    public async Task<ProblemReportPagedResult> GetReportsPagedAsync(int unitId, int userId, ProblemReportFilterRequest filter, int page = 1, int pageSize = 20, bool canViewAnyCategory = false)
    {
        // The page and pageSize values passed in are echoed back in the result as given, whatever
        // offset PageOffset computes from them.
        var skip = ProblemReportQueryPolicy.PageOffset(page, pageSize) ;
        var query = BuildReportsQuery(unitId, filter);

        // Filtrare pe drept de acces la nivel de DB
        if (!canViewAnyCategory)
        {
            // This filter runs in the database so that Count, Skip and Take see only permitted
            // rows. It admits the category creator and "User" permission rows with CanView, the same
            // rule as the in-memory HasCategoryRight check used by the unpaged methods.
            query = query.Where(r =>
                r.ProblemReportCategory.CreatedByUserId == userId ||
                r.ProblemReportCategory.DmsProblemReportCategoryPermissions.Any(p =>
                    p.PrincipalType == "User" && p.PrincipalId == userId && p.CanView));
        }

        // Counted after the permission filter and before Skip/Take, so TotalCount covers all pages
        // of permitted rows.
        var totalCount = await query.CountAsync();

        // Id breaks ties between equal SubmittedAt values so the order is stable and consecutive
        // pages neither repeat nor skip rows. AsSplitQuery makes EF Core load related collections
        // with separate SQL statements instead of one joined result.
        var reports = await query
            .OrderByDescending(r => r.SubmittedAt)
            .ThenByDescending(r => r.Id)
            .Skip(skip)
            .Take(pageSize)
            .AsSplitQuery()
            .ToListAsync();

        // No in-memory permission check here, because the database filter above already applied
        // it.
        var items = reports.Select(MapReport).ToList();

        return new ProblemReportPagedResult
        {
            Items = items,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize
        };
    }

    public async Task<List<ProblemReportDto>> GetMapReportsAsync(int unitId, int userId, ProblemReportFilterRequest filter, bool canViewAnyCategory = false)
    {
        // Without a From date, only the last year is shown. The default is written into the
        // caller's filter object, so the caller sees the changed From afterwards. Reports lacking
        // either coordinate are excluded.
        filter.From ??= OraRomaniei().AddYears(-1);
        var reports = await BuildReportsQuery(unitId, filter)
            .Where(r => r.Latitude != null && r.Longitude != null)
            .OrderByDescending(r => r.SubmittedAt).ToListAsync();
        return reports
            .Where(r => canViewAnyCategory || HasCategoryRight(r.ProblemReportCategory, userId, static p => p.CanView))
            .Select(MapReport)
            .ToList();
    }

    public async Task<ProblemReportDto> GetReportAsync(int unitId, int userId, int reportId, bool canViewAnyCategory = false)
    {
        var report = await GetReportForReadAsync(unitId, reportId);
        // View rights are checked after loading, so a report outside the unit or not found is
        // handled by GetReportForReadAsync before this check.
        if (!canViewAnyCategory && !HasCategoryRight(report.ProblemReportCategory, userId, static p => p.CanView)) throw new UnauthorizedAccessException("Nu aveti drept de vizualizare pentru aceasta categorie.");
        return MapReport(report);
    }

    /// <summary>
    /// Transition rules: inProgress only from new, and done or rejected only from inProgress. For
    /// example, new → done throws InvalidOperationException. Rejecting also needs a non-blank
    /// comment. Any other normalized status passes without these checks.
    /// </summary>
    public async Task<ProblemReportDto> UpdateStatusAsync(int unitId, int userId, int reportId, UpdateProblemReportStatusRequest request, bool canEditAnyCategory = false)
    {
        var report = await GetReportForWriteAsync(unitId, reportId);
        // Either CanEdit or CanResolve admits a status change, while ResolveReportAsync and
        // RejectReportAsync demand CanResolve.
        EnsureCategoryRight(report.ProblemReportCategory, userId, canEditAnyCategory, static p => p.CanEdit || p.CanResolve);
        var newStatus = NormalizeStatus(request.Status);
        var oldStatus = report.Status;
        if (newStatus == "inProgress" && oldStatus != "new") throw new InvalidOperationException("Doar sesizarile noi pot fi puse in lucru.");
        if ((newStatus == "done" || newStatus == "rejected") && oldStatus != "inProgress") throw new InvalidOperationException("Sesizarea trebuie pusa in lucru inainte de finalizare sau respingere.");
        if (newStatus == "rejected" && string.IsNullOrWhiteSpace(request.Comment)) throw new ArgumentException("Motivul respingerii este obligatoriu.");

        var now = OraRomaniei();
        report.Status = newStatus;

        // Coerenta cu ResolveReportAsync: orice stare finala (done/rejected) primeste FeedbackToken
        // daca nu are deja unul.
        if (newStatus is "done" or "rejected") report.FeedbackToken ??= Guid.NewGuid().ToString("N");

        // UpdatedAt and the history's ChangedAt each read the clock again rather than reusing now,
        // so they can differ slightly from the resolution timestamps.
        report.UpdatedAt = OraRomaniei();
        report.UpdatedByUserId = userId;

        // A rejection stores its reason as the report's single resolution row, created or
        // overwritten. ResolvedByName is set to null here, whereas RejectReportAsync records the
        // resolver's name.
        if (newStatus == "rejected")
        {
            var rejectionReason = request.Comment!.Trim();
            var resolution = await _db.DmsProblemReportResolutions.FirstOrDefaultAsync(r => r.ProblemReportId == reportId);
            if (resolution is null)
            {
                _db.DmsProblemReportResolutions.Add(new DmsProblemReportResolution
                {
                    ProblemReportId = reportId, ResolutionText = rejectionReason, ResolvedByUserId = userId, ResolvedByName = null, ResolvedAt = now, CreatedAt = now
                });
            }
            else
            {
                resolution.ResolutionText = rejectionReason;
                resolution.ResolvedByUserId = userId;
                resolution.ResolvedByName = null;
                resolution.ResolvedAt = now;
                resolution.UpdatedAt = now;
            }
        }

        // The history comment goes through Trim with a 1000 limit, while the rejection email below
        // uses 4000 and the resolution row stores the untruncated trimmed text.
        _db.DmsProblemReportStatusHistories.Add(new DmsProblemReportStatusHistory
        {
            ProblemReportId = report.Id, OldStatus = oldStatus, NewStatus = newStatus,
            Comment = Trim(request.Comment, 1000), ChangedAt = OraRomaniei(), ChangedByUserId = userId
        });
        // Saving before emailing means a failing email leaves the status change persisted,
        // although the method then throws instead of returning the DTO.
        await _db.Instance.SaveChangesAsync();

        // In progress → email catre reclamant.
        if (newStatus == "inProgress")
        {
            // Moving to done through this method sends no email; only inProgress and rejected
            // notify the reporter here.
            await SendProblemReportInProgressEmailAsync(report);
        }
        else if (newStatus == "rejected") // rejected (respingere explicită cu comment obligatoriu)
        {
            // Rejected trimite email de "finalizare" (ca si done)
            await SendProblemReportFinalizationEmailAsync(report, false, Trim(request.Comment, 4000));
        }
        // Passing true skips the view check, so a user admitted only by CanEdit or CanResolve
        // still receives the updated report.
        return await GetReportAsync(unitId, userId, reportId, true);
    }

    public async Task<ProblemReportDto> ResolveReportAsync(int unitId, int userId, int reportId, ResolveProblemReportRequest request, string resolvedByName, bool canResolveAnyCategory = false)
    {
        // Input is validated before any database work. Resolving is allowed only from inProgress,
        // and a second resolve of a done report throws.
        if (string.IsNullOrWhiteSpace(request.ResolutionText)) throw new ArgumentException("Rezolutia este obligatorie.");
        var report = await GetReportForWriteAsync(unitId, reportId);
        EnsureCategoryRight(report.ProblemReportCategory, userId, canResolveAnyCategory, static p => p.CanResolve);
        if (report.Status != "inProgress") throw new InvalidOperationException("Sesizarea trebuie pusa in lucru inainte de finalizare.");
        var now = OraRomaniei();
        var resolution = await _db.DmsProblemReportResolutions.FirstOrDefaultAsync(r => r.ProblemReportId == reportId);
        if (resolution is null)
        {
            _db.DmsProblemReportResolutions.Add(new DmsProblemReportResolution
            {
                ProblemReportId = reportId, ResolutionText = request.ResolutionText.Trim(), ResolvedByUserId = userId,
                ResolvedByName = Trim(resolvedByName, 250), ResolvedAt = now, CreatedAt = now
            });
        }
        else
        {
            resolution.ResolutionText = request.ResolutionText.Trim();
            resolution.ResolvedByUserId = userId;
            resolution.ResolvedByName = Trim(resolvedByName, 250);
            resolution.ResolvedAt = now;
            resolution.UpdatedAt = now;
        }

        var oldStatus = report.Status;
        report.Status = "done";
        report.FeedbackToken ??= Guid.NewGuid().ToString("N");
        report.UpdatedAt = now;
        report.UpdatedByUserId = userId;

        // ResolutionEmailSentAt is stamped when the pending log row is queued, so a report with
        // the stamp already set gets no further log row. Reports without a reporter email get none
        // at all.
        if (!string.IsNullOrWhiteSpace(report.ReporterEmail) && report.ResolutionEmailSentAt == null)
        {
            report.ResolutionEmailSentAt = now;
            _db.DmsProblemReportNotificationLogs.Add(new DmsProblemReportNotificationLog
            {
                ProblemReportId = report.Id, NotificationType = "resolution-email-pending", Recipient = report.ReporterEmail,
                Subject = $"Sesizarea {report.Code} a fost solutionata", CreatedAt = now
            });
        }

        _db.DmsProblemReportStatusHistories.Add(new DmsProblemReportStatusHistory
        {
            ProblemReportId = report.Id, OldStatus = oldStatus, NewStatus = "done",
            Comment = request.ResolutionText.Trim(), ChangedAt = now, ChangedByUserId = userId
        });
        await _db.Instance.SaveChangesAsync();

        // true marks the email as a resolution; RejectReportAsync passes false for the same email
        // method.
        await SendProblemReportFinalizationEmailAsync(report, true, request.ResolutionText.Trim());
        return await GetReportAsync(unitId, userId, reportId , true);
    }

    /// <summary>
    /// Mirrors ResolveReportAsync with the status set to rejected. It reuses ResolutionText as the
    /// rejection reason, keeps the resolver's name, and writes no notification log row.
    /// </summary>
    public async Task<ProblemReportDto> RejectReportAsync(int unitId, int userId, int reportId, ResolveProblemReportRequest request, string resolvedByName, bool canResolveAnyCategory = false)
    {
        if (string.IsNullOrWhiteSpace(request.ResolutionText)) throw new ArgumentException("Motivul respingerii este obligatoriu.");
        var report = await GetReportForWriteAsync(unitId, reportId);
        EnsureCategoryRight(report.ProblemReportCategory, userId, canResolveAnyCategory, static p => p.CanResolve);
        if (report.Status != "inProgress") throw new InvalidOperationException("Sesizarea trebuie pusa in lucru inainte de respingere.");
        var now = OraRomaniei();
        var rejectionReason = request.ResolutionText.Trim();
        var resolution = await _db.DmsProblemReportResolutions.FirstOrDefaultAsync(r => r.ProblemReportId == reportId);
        if (resolution is null)
        {
            _db.DmsProblemReportResolutions.Add(new DmsProblemReportResolution
            {
                ProblemReportId = reportId, ResolutionText = rejectionReason, ResolvedByUserId = userId,
                ResolvedByName = Trim(resolvedByName, 250), ResolvedAt = now, CreatedAt = now
            });
        }
        else
        {
            resolution.ResolutionText = rejectionReason;
            resolution.ResolvedByUserId = userId;
            resolution.ResolvedByName = Trim(resolvedByName, 250);
            resolution.ResolvedAt = now;
            resolution.UpdatedAt = now;
        }

        var oldStatus = report.Status;
        report.Status = "rejected";
        // Like every final state, a rejected report gets a feedback token unless it already has
        // one.
        report.FeedbackToken ??= Guid.NewGuid().ToString("N");
        report.UpdatedAt = now;
        report.UpdatedByUserId = userId;

        _db.DmsProblemReportStatusHistories.Add(new DmsProblemReportStatusHistory
        {
            ProblemReportId = report.Id, OldStatus = oldStatus, NewStatus = "rejected",
            Comment = rejectionReason, ChangedAt = now, ChangedByUserId = userId
        });
        await _db.Instance.SaveChangesAsync();

        // The email goes out only after the save, with the same trimmed reason that was stored in
        // the resolution and history rows.
        await SendProblemReportFinalizationEmailAsync(report, false, rejectionReason);
        return await GetReportAsync(unitId, userId, reportId, true);
    }
}
