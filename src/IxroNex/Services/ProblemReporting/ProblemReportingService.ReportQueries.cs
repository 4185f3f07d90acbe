/*
 * Loads problem reports and their categories for one unit, always leaving out soft-deleted rows.
 * Read paths use untracked queries that feed the mappers, and write paths return tracked entities
 * so that changes can be saved through the same context. BuildReportsQuery turns a filter request
 * into a composable query, merging the single and list forms of the category and status filters.
 * Lookups scoped to a unit throw ArgumentException when nothing matches, while the public lookup
 * uses neither a unit nor a deletion filter.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting
{
    public partial class ProblemReportingService : IProblemReportingService
    {
        /// <summary>
        /// Returns an unexecuted query that callers can still order, page or count; each filter
        /// that is present narrows the result further, so all filters combine as AND. Only
        /// non-deleted photos are included, along with the category permissions, the resolution and
        /// the metadata values.
        /// </summary>
        private IQueryable<DmsProblemReport> BuildReportsQuery(int unitId, ProblemReportFilterRequest filter)
        {
            IQueryable<DmsProblemReport> query = _db.DmsProblemReports
                .AsNoTracking()
                .Where(r => r.UnitId == unitId && !r.IsDeleted)
                .Include(r => r.ProblemReportCategory)
                    .ThenInclude(c => c.DmsProblemReportCategoryPermissions)
                .Include(r => r.DmsProblemReportPhotos.Where(p => !p.IsDeleted))
                .Include(r => r.DmsProblemReportResolution)
                .Include(r => r.DmsProblemReportMetadataValues);

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                // The search term is trimmed and lowered once, and each column is lowered before
                // comparison, so matching ignores case; null reporter names and addresses are
                // checked first and never match.
                string search = filter.Search.Trim().ToLowerInvariant();
                query = query.Where(r =>
                    r.Title.ToLower().Contains(search)
                    || r.Code.ToLower().Contains(search)
                    || (r.ReporterName != null && r.ReporterName.ToLower().Contains(search))
                    || (r.Address != null && r.Address.ToLower().Contains(search)));
            }

            // Merges the list and the single category id without duplicates; for example,
            // CategoryIds [3, 5] with CategoryId 5 gives [3, 5]. If the result is empty, no
            // category filter is applied.
            int[] categoryIds = filter.CategoryIds
                .Concat(filter.CategoryId.HasValue ? new[] { filter.CategoryId.Value } : Array.Empty<int>())
                .Distinct()
                .ToArray();
            if (categoryIds.Length > 0)
                query = query.Where(r => categoryIds.Contains(r.ProblemReportCategoryId));

            // The single Status may be null or blank, so blank entries are dropped before
            // NormalizeStatus runs; the normalized values must match the stored Status strings
            // exactly.
            string[] statuses = filter.Statuses
                .Concat(new[] { filter.Status })
                .Where(status => !string.IsNullOrWhiteSpace(status))
                .Select(NormalizeStatus)
                .Distinct()
                .ToArray();
            if (statuses.Length > 0)
                query = query.Where(r => statuses.Contains(r.Status));

            (DateTime? from, DateTime? toExclusive) = ProblemReportQueryPolicy.DateBounds(filter.From, filter.To);
            // DateBounds yields an inclusive lower bound and an exclusive upper bound, and either
            // one is applied only when it has a value.
            if (from.HasValue)
                query = query.Where(r => r.SubmittedAt >= from.Value);
            if (toExclusive.HasValue)
                query = query.Where(r => r.SubmittedAt < toExclusive.Value);

            return query;
        }

        /// <summary>
        /// Metadata is loaded through a filtered include that skips deleted entries; userId is
        /// passed to MapCategory along with the loaded permissions.
        /// </summary>
        private async Task<ProblemReportCategoryDto> GetCategoryDtoAsync(int unitId, int userId, int categoryId)
        {
            DmsProblemReportCategory? category = await _db.DmsProblemReportCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Id == categoryId && !c.IsDeleted)
                .Include(c => c.DmsProblemReportCategoryMetadata.Where(m => !m.IsDeleted))
                .Include(c => c.DmsProblemReportCategoryAlerts)
                .Include(c => c.DmsProblemReportCategoryPermissions)
                .FirstOrDefaultAsync();

            if (category == null)
                throw new ArgumentException("Categoria nu a fost gasita.");

            return MapCategory(category, userId);
        }

        /// <summary>
        /// Tracked, so edits to the returned category and its permissions are saved by the context;
        /// only the permissions are loaded.
        /// </summary>
        private async Task<DmsProblemReportCategory> GetCategoryForWriteAsync(int unitId, int categoryId)
        {
            DmsProblemReportCategory? category = await _db.DmsProblemReportCategories
                .Include(c => c.DmsProblemReportCategoryPermissions)
                .FirstOrDefaultAsync(c => c.UnitId == unitId && c.Id == categoryId && !c.IsDeleted);
            return category ?? throw new ArgumentException("Categoria nu a fost gasita.");
        }

        /// <summary>
        /// Loads the same related data as BuildReportsQuery, so MapReport gets equivalent input for
        /// a single report and for a list.
        /// </summary>
        private async Task<DmsProblemReport> GetReportForReadAsync(int unitId, int reportId)
        {
            DmsProblemReport? report = await _db.DmsProblemReports
                .AsNoTracking()
                .Where(r => r.UnitId == unitId && r.Id == reportId && !r.IsDeleted)
                .Include(r => r.ProblemReportCategory)
                    .ThenInclude(c => c.DmsProblemReportCategoryPermissions)
                .Include(r => r.DmsProblemReportPhotos.Where(p => !p.IsDeleted))
                .Include(r => r.DmsProblemReportResolution)
                .Include(r => r.DmsProblemReportMetadataValues)
                .FirstOrDefaultAsync();

            return report ?? throw new ArgumentException("Sesizarea nu a fost gasita.");
        }

        /// <summary>
        /// Tracked, and it loads only the category and its permissions, so the photos, resolution
        /// and metadata collections stay unloaded.
        /// </summary>
        private async Task<DmsProblemReport> GetReportForWriteAsync(int unitId, int reportId)
        {
            DmsProblemReport? report = await _db.DmsProblemReports
                .Include(r => r.ProblemReportCategory)
                    .ThenInclude(c => c.DmsProblemReportCategoryPermissions)
                .FirstOrDefaultAsync(r => r.UnitId == unitId && r.Id == reportId && !r.IsDeleted);

            return report ?? throw new ArgumentException("Sesizarea nu a fost gasita.");
        }

        /// <summary>
        /// Matches on Id alone, so the report is found even if it is deleted or belongs to another
        /// unit; FirstAsync throws InvalidOperationException when no row exists.
        /// </summary>
        private async Task<ProblemReportDto> GetPublicReportDtoAsync(int reportId)
        {
            DmsProblemReport report = await _db.DmsProblemReports
                .AsNoTracking()
                .Include(r => r.ProblemReportCategory)
                .Include(r => r.DmsProblemReportPhotos.Where(p => !p.IsDeleted))
                .Include(r => r.DmsProblemReportResolution)
                .Include(r => r.DmsProblemReportMetadataValues)
                .FirstAsync(r => r.Id == reportId);

            return MapReport(report);
        }

        /// <summary>
        /// Returns the category's non-deleted metadata ordered by SortOrder.
        /// </summary>
        private async Task<List<ProblemReportCategoryMetadataDto>> GetMetadataAsync(int categoryId)
            => await _db.DmsProblemReportCategoryMetadata
                .AsNoTracking()
                .Where(m => m.ProblemReportCategoryId == categoryId && !m.IsDeleted)
                .OrderBy(m => m.SortOrder)
                .Select(m => MapMetadata(m))
                .ToListAsync();

        /// <summary>
        /// Returns the category's alerts ordered by DisplayName.
        /// </summary>
        private async Task<List<ProblemReportCategoryAlertDto>> GetAlertsAsync(int categoryId)
            => await _db.DmsProblemReportCategoryAlerts
                .AsNoTracking()
                .Where(a => a.ProblemReportCategoryId == categoryId)
                .OrderBy(a => a.DisplayName)
                .Select(a => MapAlert(a))
                .ToListAsync();
    }
}
