/*
 * Builds the notifications, emails, public links and feedback statistics for problem reports, as
 * one part of the partial ProblemReportingService. When a report is filed or a citizen writes in
 * its chat, in-app notifications go to the category's permitted users who are active in the
 * report's unit. Messages from staff go out to the citizen by SendGrid with a chat link. Public
 * chat and feedback pages load the report through its tokens, and rating lists are folded into
 * dashboard counts. Several helpers only add entities to the shared _db context, so they are
 * stored only when a caller later saves.
 */
using static IxroNex.Services.AnnouncementService;
using System.Net;
using Microsoft.EntityFrameworkCore;
using SendGrid.Helpers.Mail;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService
{
    /// <summary>
    /// Adds one unread notification per recipient to the context without saving it. Recipients are
    /// user-type principals holding any category right, plus the category creator, narrowed to
    /// active users of the report's unit. The caller must have loaded the category's permissions.
    /// </summary>
    private async Task AddInAppNotificationsAsync(DmsProblemReport report, DmsProblemReportCategory category, DateTime now)
    {
        // Only "User" rows with at least one of the four flags count. Other principal types and
        // rows with every flag false are ignored here.
        var configuredPermissions = category.DmsProblemReportCategoryPermissions
            .Where(permission => permission.PrincipalType == "User"
                && (permission.CanView || permission.CanEdit || permission.CanResolve || permission.CanManageCategory))
            .ToList();

        // The creator is appended so they are notified even with no permission row. Distinct stops
        // a creator who also has a permission row from being counted twice.
        var configuredUserIds = configuredPermissions.Select(permission => permission.PrincipalId)
            .Append(category.CreatedByUserId)
            .Distinct()
            .ToList();

        // This is where unit and activity are checked. A configured user who is inactive, lacks an
        // Id or belongs to another unit gets nothing. An empty result adds no notifications.
        var userIds = await _db.UsersViews.AsNoTracking()
            .Where(user => user.UnitId == report.UnitId
                && user.Id.HasValue
                && user.IsActive == true
                && configuredUserIds.Contains(user.Id.Value))
            .Select(user => user.Id!.Value)
            .Distinct()
            .ToListAsync();

        // Each notification carries the report id in the "PR:{id}|" title prefix, followed by the
        // category, code, registration number and title in the message body.
        _db.DmsNotifications.AddRange(userIds.Select(userId => new DmsNotification
        {
            UnitId = report.UnitId,
            UserId = userId,
            Title = $"PR:{report.Id}|Sesizare noua",
            Message = $"Categorie: {category.Name}\nCod sesizare: {report.Code}\n" +
                      $"Numar de inregistrare: {report.RegistrationNumber}\nTitlu: {report.Title}",
            CreatedAt = now,
            IsRead = false
        }));
    }

    /// <summary>
    /// Resolves a public chat token to a tracked report, loading the category and its permissions
    /// that AddChatInAppNotificationsAsync and MapChatAsync read. Soft-deleted reports and unknown
    /// tokens throw KeyNotFoundException.
    /// </summary>
    private async Task<DmsProblemReport> GetChatReportByTokenAsync(string token)
    {
        return await _db.DmsProblemReports
            .Include(r => r.ProblemReportCategory)
            .ThenInclude(c => c.DmsProblemReportCategoryPermissions)
            .FirstOrDefaultAsync(r => r.PublicChatToken == token && !r.IsDeleted)
            ?? throw new KeyNotFoundException("Conversația nu a fost găsită.");
    }

    /// <summary>
    /// Resolves a feedback token, but only for reports whose status is "done" or "rejected". An
    /// open report throws KeyNotFoundException just like an unknown token.
    /// </summary>
    private async Task<DmsProblemReport> GetFeedbackReportByTokenAsync(string token, bool tracked = false)
    {
        var query = _db.DmsProblemReports
            .Include(r => r.ProblemReportCategory)
            .Include(r => r.DmsProblemReportFeedback)
            .Where(r => r.FeedbackToken == token && !r.IsDeleted
                && (r.Status == "done" || r.Status == "rejected"));
        // Read-only callers get an untracked entity by default. Passing tracked = true lets the
        // caller change the loaded report or its feedback and save it.
        if (!tracked) query = query.AsNoTracking();
        return await query.FirstOrDefaultAsync() ?? throw new KeyNotFoundException("Formularul de feedback nu a fost găsit.");
    }

    /// <summary>
    /// Builds the public feedback view. While no feedback row exists, Rating, Comment and
    /// SubmittedAt are null. The category must be loaded, as GetFeedbackReportByTokenAsync does.
    /// </summary>
    private static IxroNex.Models.ProblemReporting.PublicProblemReportFeedbackDto MapPublicFeedback(DmsProblemReport report)
        => new()
        {
            Code = report.Code,
            RegistrationNumber = report.RegistrationNumber,
            Title = report.Title,
            CategoryName = report.ProblemReportCategory.Name,
            Rating = report.DmsProblemReportFeedback?.Rating,
            Comment = report.DmsProblemReportFeedback?.Comment,
            SubmittedAt = report.DmsProblemReportFeedback?.SubmittedAt
        };

    /// <summary>
    /// Each entry in ratings stands for one eligible report, and null means it has no answer.
    /// Ratings 1, 2 and 3 are counted as bad, neutral and good. Example: [3, 1, null, 3] gives 4
    /// eligible, 3 responses, 1 missing, 1 bad, 2 good, a 75 rate and an average of 2.33.
    /// </summary>
    private static IxroNex.Models.ProblemReporting.ProblemReportFeedbackCategorySummaryDto BuildFeedbackCategorySummary(
        int categoryId, string name, string? color, List<int?> ratings)
    {
        // Null entries are dropped here but still count toward EligibleCount. Values other than
        // 1–3 raise the response count and average without falling into any bucket.
        var validRatings = ratings.Where(rating => rating.HasValue).Select(rating => rating!.Value).ToList();
        return new IxroNex.Models.ProblemReporting.ProblemReportFeedbackCategorySummaryDto
        {
            CategoryId = categoryId,
            CategoryName = name,
            CategoryColor = color,
            EligibleCount = ratings.Count,
            ResponseCount = validRatings.Count,
            MissingCount = ratings.Count - validRatings.Count,
            BadCount = validRatings.Count(rating => rating == 1),
            NeutralCount = validRatings.Count(rating => rating == 2),
            GoodCount = validRatings.Count(rating => rating == 3),
            ResponseRate = ratings.Count == 0 ? 0 : (int)Math.Round(validRatings.Count * 100m / ratings.Count),
            AverageRating = validRatings.Count == 0 ? 0 : Math.Round((decimal)validRatings.Average(), 2)
        };
    }

    /// <summary>
    /// Applies the same counting as BuildFeedbackCategorySummary to the whole dashboard, writing
    /// into the passed result rather than returning a new object.
    /// </summary>
    private static void ApplyFeedbackTotals(
        IxroNex.Models.ProblemReporting.ProblemReportFeedbackDashboardDto result,
        List<int?> ratings)
    {
        var validRatings = ratings.Where(rating => rating.HasValue).Select(rating => rating!.Value).ToList();
        result.EligibleCount = ratings.Count;
        result.ResponseCount = validRatings.Count;
        result.MissingCount = ratings.Count - validRatings.Count;
        result.BadCount = validRatings.Count(rating => rating == 1);
        result.NeutralCount = validRatings.Count(rating => rating == 2);
        result.GoodCount = validRatings.Count(rating => rating == 3);
        // The decimal Math.Round defaults to rounding half to even. So 1 response out of 8 (12.5)
        // gives 12, and 3 out of 8 (37.5) gives 38. An empty list gives 0 instead of dividing by
        // zero.
        result.ResponseRate = ratings.Count == 0 ? 0 : (int)Math.Round(validRatings.Count * 100m / ratings.Count);
        // A guard is needed because Average throws on an empty sequence. With no responses the
        // average is reported as 0, not left empty.
        result.AverageRating = validRatings.Count == 0 ? 0 : Math.Round((decimal)validRatings.Average(), 2);
    }

    /// <summary>
    /// Reads the report's messages untracked and sorted oldest first, so the chat shows them in the
    /// order they were sent. Only the listed fields are sent to the client.
    /// </summary>
    private async Task<IxroNex.Models.ProblemReporting.ProblemReportChatDto> MapChatAsync(DmsProblemReport report)
    {
        var messages = await _db.DmsProblemReportChatMessages.AsNoTracking()
            .Where(m => m.ProblemReportId == report.Id)
            .OrderBy(m => m.CreatedAt)
            .Select(m => new IxroNex.Models.ProblemReporting.ProblemReportChatMessageDto
            {
                Id = m.Id,
                SenderType = m.SenderType,
                SenderName = m.SenderName,
                Message = m.Message,
                CreatedAt = m.CreatedAt
            })
            .ToListAsync();

        return new IxroNex.Models.ProblemReporting.ProblemReportChatDto
        {
            ReportId = report.Id,
            Code = report.Code,
            RegistrationNumber = report.RegistrationNumber,
            Title = report.Title,
            CategoryName = report.ProblemReportCategory.Name,
            Status = report.Status,
            Messages = messages
        };
    }

    /// <summary>
    /// Stamps ReadAt on every unread message from the given sender type. The caller passes the
    /// other party's type so that opening the chat marks what it has received.
    /// </summary>
    private async Task MarkChatMessagesReadAsync(int reportId, string senderType)
    {
        var unread = await _db.DmsProblemReportChatMessages
            .Where(m => m.ProblemReportId == reportId && m.SenderType == senderType && m.ReadAt == null)
            .ToListAsync();
        // Returning early skips a pointless save when nothing is unread.
        if (unread.Count == 0) return;
        var now = OraRomaniei();
        unread.ForEach(message => message.ReadAt = now);
        // Unlike the notification helpers, this method saves at once, so other pending changes in
        // the same context are stored too.
        await _db.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Uses the same recipient rule as AddInAppNotificationsAsync, with the category taken from the
    /// report's navigation property, so it must be loaded, as GetChatReportByTokenAsync ensures. It
    /// only adds the notifications to the context and does not save.
    /// </summary>
    private async Task AddChatInAppNotificationsAsync(DmsProblemReport report, DateTime now)
    {
        var category = report.ProblemReportCategory;
        var configuredUserIds = category.DmsProblemReportCategoryPermissions
            .Where(p => p.PrincipalType == "User" && (p.CanView || p.CanEdit || p.CanResolve || p.CanManageCategory))
            .Select(p => p.PrincipalId)
            .Append(category.CreatedByUserId)
            .Distinct()
            .ToList();
        var userIds = await _db.UsersViews.AsNoTracking()
            .Where(u => u.UnitId == report.UnitId && u.Id.HasValue && u.IsActive == true && configuredUserIds.Contains(u.Id.Value))
            .Select(u => u.Id!.Value)
            .Distinct()
            .ToListAsync();
        _db.DmsNotifications.AddRange(userIds.Select(userId => new DmsNotification
        {
            UnitId = report.UnitId,
            UserId = userId,
            Title = $"PR:{report.Id}|Mesaj nou de la cetățean",
            Message = $"Cod sesizare: {report.Code}\nNumăr de înregistrare: {report.RegistrationNumber}\nDeschide conversația pentru a răspunde.",
            CreatedAt = now,
            IsRead = false
        }));
    }

    /// <summary>
    /// Sends the citizen a plain-text and an HTML email with a button to the public chat. A report
    /// with a blank reporter email is skipped quietly.
    /// </summary>
    private async Task SendChatMessageEmailToCitizenAsync(DmsProblemReport report)
    {
        if (string.IsNullOrWhiteSpace(report.ReporterEmail)) return;
        var chatUrl = BuildPublicChatUrl(report.PublicChatToken);
        var email = new SendGridMessage
        {
            From = new EmailAddress(GetEmailFromAddress(), GetEmailFromName()),
            Subject = "Mesaj nou pentru sesizarea " + report.Code,
            PlainTextContent = $"Ai primit un mesaj nou pentru sesizarea {report.Code}. Număr de înregistrare: {report.RegistrationNumber}. Răspunde aici: {chatUrl}",
            HtmlContent = AddChatButton(BuildStyledEmailHtml(
                "Mesaj nou • " + report.Code,
                "Ai primit un mesaj nou",
                "Responsabilul sesizării ți-a trimis un mesaj.",
                "Cod sesizare",
                report.Code,
                "Deschide conversația pentru a vedea mesajul și pentru a răspunde.",
                report.RegistrationNumber), chatUrl)
        };
        email.AddTo(new EmailAddress(report.ReporterEmail, report.ReporterName));
        await _messagingService.SendEmail(email);
    }

    /// <summary>
    /// Appends the URL-escaped token to the hash route of the public chat page. A null token
    /// becomes an empty path segment.
    /// </summary>
    private string BuildPublicChatUrl(string token)
    {
        var baseUrl = ResolveProblemReportingPublicBaseUrl();
        return $"{baseUrl}/#/public/problem-report-chat/{Uri.EscapeDataString(token ?? string.Empty)}";
    }

    private string BuildPublicFeedbackUrl(string token)
        => $"{ResolveProblemReportingPublicBaseUrl()}/#/public/problem-report-feedback/{Uri.EscapeDataString(token ?? string.Empty)}";

    /// <summary>
    /// Adds three rating links before the closing body tag, carrying rating=1, 2 or 3 after the
    /// encoded feedback URL. If the HTML has no closing body tag it comes back unchanged.
    /// </summary>
    private static string AddFeedbackPanel(string html, string feedbackUrl)
    {
        // Emotic-urile sunt linkuri simple, fără JavaScript, ca să funcționeze în clienții de mail obișnuiți.
        var safeUrl = WebUtility.HtmlEncode(feedbackUrl);
        var panel = $@"<div style=""max-width:620px;margin:4px auto 28px;padding:22px;border:1px solid #dbe5f0;border-radius:18px;background:#f8fbff;text-align:center;font-family:Inter,Arial,sans-serif;"">
  <div style=""font-size:18px;font-weight:800;color:#0f172a;margin-bottom:5px;"">Cum a fost experiența ta?</div>
  <div style=""font-size:13px;color:#64748b;margin-bottom:18px;"">Feedbackul tău ne ajută să îmbunătățim modul în care soluționăm sesizările.</div>
  <table role=""presentation"" width=""330"" cellspacing=""0"" cellpadding=""0"" style=""width:330px;margin:0 auto;table-layout:fixed;""><tr>
    <td width=""110"" align=""center"" valign=""top"" style=""width:110px;padding:0 5px;text-align:center;""><a href=""{safeUrl}?rating=1"" style=""display:block;width:100px;padding:13px 0;border-radius:14px;background:#fff1f2;color:#be123c;text-align:center;text-decoration:none;font-weight:800;font-size:13px;""><span style=""display:block;width:100%;margin:0 0 4px;text-align:center;font-size:30px;line-height:1;"">☹️</span>Rău</a></td>
    <td width=""110"" align=""center"" valign=""top"" style=""width:110px;padding:0 5px;text-align:center;""><a href=""{safeUrl}?rating=2"" style=""display:block;width:100px;padding:13px 0;border-radius:14px;background:#fffbeb;color:#a16207;text-align:center;text-decoration:none;font-weight:800;font-size:13px;""><span style=""display:block;width:100%;margin:0 0 4px;text-align:center;font-size:30px;line-height:1;"">😐</span>Mediu</a></td>
    <td width=""110"" align=""center"" valign=""top"" style=""width:110px;padding:0 5px;text-align:center;""><a href=""{safeUrl}?rating=3"" style=""display:block;width:100px;padding:13px 0;border-radius:14px;background:#ecfdf5;color:#15803d;text-align:center;text-decoration:none;font-weight:800;font-size:13px;""><span style=""display:block;width:100%;margin:0 0 4px;text-align:center;font-size:30px;line-height:1;"">😊</span>Bun</a></td>
  </tr></table>
</div>";
        // Replace inserts the panel before each closing body tag, so the input is expected to
        // contain exactly one.
        return html.Replace("</body>", panel + "</body>");
    }

    /// <summary>
    /// Chooses the public front-end base from the current request host. A local host maps to the
    /// local development front end, and a few known hosts map to fixed bases, checked in order by
    /// substring.
    /// </summary>
    private string ResolveProblemReportingPublicBaseUrl()
    {
        var currentOrigin = _httpContextAccessor.HttpContext?.Request;
        var currentHost = currentOrigin?.Host.Host?.ToLowerInvariant() ?? string.Empty;

        if (currentHost.Contains("localhost")) return "http://localhost:4200";
        if (currentHost.Contains("dev.documents-portal.example")) return "https://dev.documents-portal.example/problem-reporting";
        if (currentHost.Contains("main.documents-portal.example")) return "https://main.documents-portal.example/problem-reporting";
        if (currentHost.Contains("app.records-portal.example")) return "https://app.records-portal.example/problem-reporting";

        // Any other host reuses the request's scheme and host, including its port, under
        // /problem-reporting. With no request the scheme falls back to https.
        var scheme = currentOrigin?.Scheme ?? "https";
        return $"{scheme}://{currentOrigin?.Host.Value}/problem-reporting";
    }

    /// <summary>
    /// HTML-encodes the URL so that characters such as &amp; cannot break the href attribute. Like
    /// AddFeedbackPanel, it adds the button before the closing body tag.
    /// </summary>
    private static string AddChatButton(string html, string url)
    {
        var safeUrl = WebUtility.HtmlEncode(url);
        var button = "<div style=\"text-align:center;margin:8px 0 28px\"><a href=\"" + safeUrl + "\" style=\"display:inline-block;padding:13px 22px;border-radius:12px;background:#2563eb;color:#fff;text-decoration:none;font-weight:800\">Deschide conversația</a></div>";
        return html.Replace("</body>", button + "</body>");
    }

    /// <summary>
    /// Returns the trimmed text. Null, blank or whitespace-only messages throw, and so does any
    /// message over 4000 characters after trimming.
    /// </summary>
    private static string ValidateChatMessage(string message)
    {
        var clean = message?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(clean)) throw new ArgumentException("Mesajul este obligatoriu.");
        if (clean.Length > 4000) throw new ArgumentException("Mesajul poate avea cel mult 4000 de caractere.");
        return clean;
    }

    /// <summary>
    /// Adds log rows to the report's collection instead of sending anything. Each active alert adds
    /// up to two "pending" rows, one for email and one for phone, and a reporter email adds a
    /// confirmation row. The rows are stored when the report is saved.
    /// </summary>
    private static void AddNotificationLogs(DmsProblemReport report, DmsProblemReportCategory category, DateTime now)
    {
        foreach (var alert in category.DmsProblemReportCategoryAlerts.Where(a => a.IsActive))
        {
            if (!string.IsNullOrWhiteSpace(alert.Email))
                report.DmsProblemReportNotificationLogs.Add(new DmsProblemReportNotificationLog
                {
                    ProblemReportCategoryAlertId = alert.Id,
                    NotificationType = "category-alert-email-pending",
                    Recipient = alert.Email,
                    Subject = "Sesizare noua " + report.Code,
                    CreatedAt = now
                });
            if (!string.IsNullOrWhiteSpace(alert.Phone))
                report.DmsProblemReportNotificationLogs.Add(new DmsProblemReportNotificationLog
                {
                    ProblemReportCategoryAlertId = alert.Id,
                    NotificationType = "category-alert-phone-pending",
                    Recipient = alert.Phone,
                    Subject = "Sesizare noua " + report.Code,
                    CreatedAt = now
                });
        }
        if (!string.IsNullOrWhiteSpace(report.ReporterEmail))
        {
            // The confirmation timestamp is set here, at the time the pending log row is added.
            report.ConfirmationEmailSentAt = now;
            report.DmsProblemReportNotificationLogs.Add(new DmsProblemReportNotificationLog
            {
                NotificationType = "confirmation-email-pending",
                Recipient = report.ReporterEmail,
                Subject = "Confirmare sesizare " + report.Code,
                CreatedAt = now
            });
        }
    }
}
