/*
 * Serves the citizen-facing and staff-facing sides of problem reports: a public map of located
 * reports, a chat thread per report, and a one-time rating after closure. Public callers are
 * identified by an embed key or a per-report token, while staff calls take unit, user and report
 * ids and must pass a category permission check. Every write is queued on `_db` and persisted
 * through `_db.Instance.SaveChangesAsync`. Opening a chat from one side passes the other side's
 * sender type to the read-marking step.
 */
using static IxroNex.Services.AnnouncementService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;

using SyviTecDB.Models.ContextGeneral;
using SyviTecDB.Models;

namespace IxroNex.Services.ProblemReporting
{
    public partial class ProblemReportingService : IProblemReportingService
    {
        public async Task<List<PublicProblemReportMapItemDto>> GetPublicMapAsync(int unitId, int? monthsBack = null, string? embedKey = null)
        {
            // The embed-key check runs only when a key is given. The key must belong to an active,
            // map-enabled, not-deleted category of this unit, otherwise the call throws. Without a
            // key, this gate is skipped entirely.
            if (!string.IsNullOrWhiteSpace(embedKey))
            {
                var mapEnabled = await _db.DmsProblemReportCategories
                    .AsNoTracking()
                    .AnyAsync(c => c.UnitId == unitId
                        && c.EmbedKey == embedKey
                        && c.IsActive
                        && c.IsPublicMapEnabled
                        && !c.IsDeleted);

                if (!mapEnabled)
                    throw new InvalidOperationException("Harta publică a fost oprită de administrator.");
            }

            var categories = await _db.DmsProblemReportCategories.AsNoTracking()
                .Where(c => c.UnitId == unitId && c.IsActive && c.IsPublicMapEnabled && !c.IsDeleted)
                .ToListAsync();

            // An explicit `monthsBack` wins. Otherwise the window is the largest `PublicMapMonths`
            // among enabled categories, or 12 when there are none. For example, categories set to
            // 3 and 6 give 6. A non-positive result, such as `monthsBack` = 0, falls back to 12.
            var maxMonths = monthsBack ?? (categories.Count == 0 ? 12 : categories.Max(c => c.PublicMapMonths));
            if (maxMonths <= 0) maxMonths = 12;
            // The cutoff is counted back from the time `OraRomaniei` returns. The same cutoff
            // applies to reports of every category, not a per-category window.
            var from = OraRomaniei().AddMonths(-maxMonths);

            // Only reports with both coordinates set, submitted on or after the cutoff, and whose
            // category is still active, map-enabled and not deleted are loaded, newest first.
            var items = await _db.DmsProblemReports.AsNoTracking()
                .Include(r => r.ProblemReportCategory)
                .Include(r => r.DmsProblemReportResolution)
                .Where(r => r.UnitId == unitId && !r.IsDeleted && r.SubmittedAt >= from && r.Latitude != null && r.Longitude != null)
                .Where(r => r.ProblemReportCategory.IsActive && r.ProblemReportCategory.IsPublicMapEnabled && !r.ProblemReportCategory.IsDeleted)
                .OrderByDescending(r => r.SubmittedAt)
                .ToListAsync();

            // A report with no resolution row gets a null `Resolution` rather than an empty
            // object.
            return items.Select(r => new PublicProblemReportMapItemDto
            {
                Id = r.Id,
                Code = r.Code,
                RegistrationNumber = r.RegistrationNumber,
                Title = r.Title,
                Description = r.Description,
                Status = r.Status,
                SubmittedAt = r.SubmittedAt,
                Address = r.Address,
                Latitude = r.Latitude,
                Longitude = r.Longitude,
                Category = MapCategorySummary(r.ProblemReportCategory),
                Resolution = r.DmsProblemReportResolution == null ? null : MapResolution(r.DmsProblemReportResolution)
            }).ToList();
        }

        public Task<string> GetWidgetJavascriptAsync(string apiBaseUrl, string embedKey)
        {
            // The script is built synchronously and wrapped in an already-completed task.
            return Task.FromResult(BuildWidgetJavascript(apiBaseUrl, embedKey));
        }

        public async Task<ProblemReportChatDto> GetPublicChatAsync(string token)
        {
            var report = await GetChatReportByTokenAsync(token);
            // The citizen opening the thread passes "responsible", the sender type staff messages
            // are stored with.
            await MarkChatMessagesReadAsync(report.Id, "responsible");
            return await MapChatAsync(report);
        }

        public async Task<ProblemReportChatDto> SendPublicChatMessageAsync(string token, SendProblemReportChatMessageRequest request)
        {
            var report = await GetChatReportByTokenAsync(token);
            var now = OraRomaniei();
            // The citizen's message uses the reporter name, or "Cetățean" when that name is blank.
            // The text goes through `ValidateChatMessage` before being queued.
            _db.DmsProblemReportChatMessages.Add(new DmsProblemReportChatMessage
            {
                ProblemReportId = report.Id,
                SenderType = "citizen",
                SenderName = string.IsNullOrWhiteSpace(report.ReporterName) ? "Cetățean" : report.ReporterName,
                Message = ValidateChatMessage(request.Message),
                CreatedAt = now
            });
            // Notifications are built before the single save below, using the same timestamp as
            // the message.
            await AddChatInAppNotificationsAsync(report, now);
            await _db.Instance.SaveChangesAsync();
            return await MapChatAsync(report);
        }

        public async Task<ProblemReportChatDto> GetChatAsync(int unitId, int userId, int reportId, bool canViewAnyCategory = false)
        {
            var report = await GetReportForWriteAsync(unitId, reportId);
            // Any one of view, edit, resolve or manage-category on the report's category is enough
            // to read the chat.
            EnsureCategoryRight(report.ProblemReportCategory, userId, canViewAnyCategory, p => p.CanView || p.CanEdit || p.CanResolve || p.CanManageCategory);

            // The public token is created on first staff access as a 32-character hex GUID ("N"
            // format). It is saved at once so a citizen link can exist from then on.
            if (string.IsNullOrWhiteSpace(report.PublicChatToken))
            {
                report.PublicChatToken = Guid.NewGuid().ToString("N");
                await _db.Instance.SaveChangesAsync();
            }

            // Staff opening the thread passes "citizen", the sender type citizen messages are
            // stored with.
            await MarkChatMessagesReadAsync(report.Id, "citizen");
            return await MapChatAsync(report);
        }

        public async Task<ProblemReportChatDto> SendChatMessageAsync(int unitId, int userId, int reportId, string senderName, SendProblemReportChatMessageRequest request, bool canViewAnyCategory = false)
        {
            var report = await GetReportForWriteAsync(unitId, reportId);
            EnsureCategoryRight(report.ProblemReportCategory, userId, canViewAnyCategory, p => p.CanView || p.CanEdit || p.CanResolve || p.CanManageCategory);
            // A token created here has no save of its own. It is persisted by the save below
            // together with the message.
            if (string.IsNullOrWhiteSpace(report.PublicChatToken)) report.PublicChatToken = Guid.NewGuid().ToString("N");

            _db.DmsProblemReportChatMessages.Add(new DmsProblemReportChatMessage
            {
                ProblemReportId = report.Id,
                SenderType = "responsible",
                SenderUserId = userId,
                SenderName = string.IsNullOrWhiteSpace(senderName) ? "Responsabil" : senderName,
                Message = ValidateChatMessage(request.Message),
                CreatedAt = OraRomaniei()
            });
            // The message is saved before the email step, so it is already stored when
            // `SendChatMessageEmailToCitizenAsync` runs.
            await _db.Instance.SaveChangesAsync();
            await SendChatMessageEmailToCitizenAsync(report);
            return await MapChatAsync(report);
        }

        public async Task<PublicProblemReportFeedbackDto> GetPublicFeedbackAsync(string token)
        {
            var report = await GetFeedbackReportByTokenAsync(token);
            return MapPublicFeedback(report);
        }

        public async Task<PublicProblemReportFeedbackDto> SubmitPublicFeedbackAsync(string token, SubmitProblemReportFeedbackRequest request)
        {
            // Only ratings 1, 2 or 3 are accepted. Values such as 0 or 4 are rejected before any
            // database lookup.
            if (request.Rating is < 1 or > 3)
                throw new ArgumentException("Evaluarea selectată este invalidă.");

            var report = await GetFeedbackReportByTokenAsync(token, true);
            // Each report takes at most one feedback entry; a second submission throws.
            if (report.DmsProblemReportFeedback != null)
                throw new InvalidOperationException("Feedbackul pentru această sesizare a fost deja trimis.");

            // The comment is cut to at most 2000 characters through `Trim`.
            _db.DmsProblemReportFeedbacks.Add(new DmsProblemReportFeedback
            {
                ProblemReportId = report.Id,
                Rating = request.Rating,
                Comment = Trim(request.Comment, 2000),
                SubmittedAt = OraRomaniei()
            });
            await _db.Instance.SaveChangesAsync();
            // The report is re-read by token after the save so the returned DTO includes the
            // feedback just stored.
            return MapPublicFeedback(await GetFeedbackReportByTokenAsync(token));
        }

        public async Task<ProblemReportFeedbackDashboardDto> GetFeedbackDashboardAsync(int unitId, int userId, int? categoryId = null, bool canViewAnyCategory = false)
        {
            // Only closed reports (status "done" or "rejected") are loaded, optionally limited to
            // one category. They are ordered by resolution time, falling back to `UpdatedAt` when
            // no resolution exists. Category permissions are included because the rights filter
            // below runs in memory.
            var reports = await _db.DmsProblemReports.AsNoTracking()
                .Include(r => r.ProblemReportCategory)
                    .ThenInclude(c => c.DmsProblemReportCategoryPermissions)
                .Include(r => r.DmsProblemReportResolution)
                .Include(r => r.DmsProblemReportFeedback)
                .Where(r => r.UnitId == unitId && !r.IsDeleted && (r.Status == "done" || r.Status == "rejected") && (!categoryId.HasValue || r.ProblemReportCategoryId == categoryId.Value))
                .OrderByDescending(r => r.DmsProblemReportResolution != null ? r.DmsProblemReportResolution.ResolvedAt : r.UpdatedAt)
                .ToListAsync();

            // `HasCategoryRight` is ordinary C# and cannot be translated to SQL, so this filter
            // runs after loading. When `canViewAnyCategory` is true, every loaded report is kept.
            reports = reports.Where(r => canViewAnyCategory || HasCategoryRight(r.ProblemReportCategory, userId, p => p.CanView || p.CanEdit || p.CanResolve || p.CanManageCategory)).ToList();

            // `SentAt` and `SubmittedAt` each fall back to the other, so both are filled whenever
            // feedback exists. `EmailSent` is true only when `SentAt` itself is set. Reports
            // without feedback yield null rating, comment and dates.
            var items = reports.Select(r => new ProblemReportFeedbackItemDto
            {
                ReportId = r.Id,
                Code = r.Code,
                RegistrationNumber = r.RegistrationNumber,
                Title = r.Title,
                AddressSummary = BuildFeedbackAddressSummary(r.Address),
                Category = MapCategorySummary(r.ProblemReportCategory),
                ResolvedAt = r.DmsProblemReportResolution?.ResolvedAt,
                SentAt = r.DmsProblemReportFeedback?.SentAt ?? r.DmsProblemReportFeedback?.SubmittedAt,
                SubmittedAt = r.DmsProblemReportFeedback?.SubmittedAt ?? r.DmsProblemReportFeedback?.SentAt,
                EmailSent = r.DmsProblemReportFeedback?.SentAt != null,
                FeedbackSubmitted = r.DmsProblemReportFeedback != null,
                Rating = r.DmsProblemReportFeedback?.Rating,
                Comment = r.DmsProblemReportFeedback?.Comment
            }).ToList();

            // Reports are grouped by category id, name and color. Each group passes one rating per
            // report, with null for reports lacking feedback, to `BuildFeedbackCategorySummary`.
            // Groups are then ordered by `EligibleCount`, largest first.
            var categorySummaries = reports
                .GroupBy(r => new { r.ProblemReportCategoryId, r.ProblemReportCategory.Name, r.ProblemReportCategory.Color })
                .Select(group => BuildFeedbackCategorySummary(
                    group.Key.ProblemReportCategoryId,
                    group.Key.Name,
                    group.Key.Color,
                    group.Select(r => r.DmsProblemReportFeedback?.Rating).ToList()))
                .OrderByDescending(summary => summary.EligibleCount)
                .ToList();

            var result = new ProblemReportFeedbackDashboardDto
            {
                Categories = categorySummaries,
                Items = items
            };
            // Totals are computed from every item's rating, including the nulls of reports without
            // feedback, after the category list is already set on the result.
            ApplyFeedbackTotals(result, items.Select(item => item.Rating).ToList());
            return result;
        }
    }
}
