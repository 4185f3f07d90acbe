/*
 * Validates category and public report input, completes the email-code check, generates report and
 * validation codes, and sends the reporter and alert messages for each stage of a report. A
 * validation code is made by GenerateEmailValidationCodeAsync and mailed by a
 * SendValidationEmailAsync overload. Before a public submission is accepted,
 * EnsurePublicValidationCompleted must find and consume a matching validated entry in the static
 * PendingPublicValidations dictionary. After validation, SendValidatedReportEmailsAsync sends a
 * one-time confirmation and then category alerts. The status emails for in-progress, finalized and
 * rejected reports follow, and the confirmation and finalization paths stamp sent times on the
 * report and save through _db.
 */
using static IxroNex.Services.AnnouncementService;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    /// <summary>
    /// Reads without change tracking, sorted by principal type and then principal id so the order
    /// is stable; a category with no permissions yields an empty list.
    /// </summary>
    private async Task<List<ProblemReportCategoryPermissionDto>> GetPermissionsAsync(int categoryId)
    {
        return await _db.DmsProblemReportCategoryPermissions.AsNoTracking()
            .Where(p => p.ProblemReportCategoryId == categoryId)
            .OrderBy(p => p.PrincipalType)
            .ThenBy(p => p.PrincipalId)
            .Select(p => MapPermission(p))
            .ToListAsync();
    }

    /// <summary>
    /// Soft-deleted photos are left out, and the newest upload comes first.
    /// </summary>
    private async Task<List<ProblemReportPhotoDto>> GetPhotosAsync(int reportId)
    {
        return await _db.DmsProblemReportPhotos.AsNoTracking()
            .Where(p => p.ProblemReportId == reportId && !p.IsDeleted)
            .OrderByDescending(p => p.CreatedAt)
            .Select(p => MapPhoto(p))
            .ToListAsync();
    }

    /// <summary>
    /// Builds the prefix from the submission day and appends a per-unit daily sequence. For
    /// example, if the unit already has three reports submitted on the same calendar day as now,
    /// the count is 3 + 1 = 4 and the code ends in "-0004". The "0000" format only pads to four
    /// digits, so a 10000th report would get five.
    /// </summary>
    private async Task<string> GenerateReportCodeAsync(int unitId, DateTime now)
    {
        var prefix = $"SES-{now:yyyyMMdd}-";
        // The count is filtered by unit, so two units can hand out the same code string on the
        // same day.
        var count = await _db.DmsProblemReports.CountAsync(r => r.UnitId == unitId && r.SubmittedAt.Date == now.Date) + 1;
        return $"{prefix}{count:0000}";
    }

    private static void ValidateCategory(SaveProblemReportCategoryRequest request)
    {
        // Only the name is checked here; every other category field is accepted as sent.
        if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("Denumirea categoriei este obligatorie.");
    }

    private static void ValidatePublicReport(DmsProblemReportCategory category, SubmitProblemReportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Descrierea scurta a problemei este obligatorie.");
        // When the category asks for a location, either a non-blank address or both coordinates
        // satisfy it. A latitude without a longitude, and no address, still fails.
        if (category.AskLocation && string.IsNullOrWhiteSpace(request.Address) && (!request.Latitude.HasValue || !request.Longitude.HasValue))
            throw new ArgumentException("Locatia sesizarii este obligatorie.");

        // Only fields that are required, public and not deleted are enforced, so a required
        // non-public field is never demanded from the public form.
        foreach (var metadata in category.DmsProblemReportCategoryMetadata.Where(m => m.IsRequired && m.IsPublic && !m.IsDeleted))
        {
            // A submitted value matches by metadata id or by field key, and the first match wins.
            var value = request.MetadataValues.FirstOrDefault(v => v.ProblemReportCategoryMetadataId == metadata.Id || v.FieldKey == metadata.FieldKey);
            // Any one of text, number or date counts as filled. Text made only of whitespace does
            // not.
            var hasValue = value is not null && (!string.IsNullOrWhiteSpace(value.ValueText) || value.ValueNumber.HasValue || value.ValueDate.HasValue);
            if (!hasValue) throw new ArgumentException($"Campul '{metadata.Label}' este obligatoriu.");
        }
    }

    /// <summary>
    /// Precondition for a public submission: the reporter's email code must already have been
    /// confirmed and stored as a validated pending entry. On success the entry is consumed.
    /// </summary>
    private static void EnsurePublicValidationCompleted(int unitId, SubmitProblemReportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ReporterEmail))
            throw new ArgumentException("Adresa de email este obligatorie pentru validare.");

        // Trimming lets a code pasted with spaces around it still match the dictionary key.
        var token = request.EmailValidationCode?.Trim();
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Valideaza codul primit pe email inainte de trimiterea sesizarii.");

        // Expired entries are purged before the lookup, so a stale code can no longer be matched.
        CleanupExpiredPublicValidations();

        // Every condition must hold. The entry must exist and be marked validated, and it must
        // have been issued for the same unit and the same category. Its stored email must also
        // equal the normalized request email, ignoring case.
        if (!PendingPublicValidations.TryGetValue(token, out var pending) || !pending.Validated ||
            pending.UnitId != unitId || pending.ProblemReportCategoryId != request.ProblemReportCategoryId ||
            !string.Equals(pending.ReporterEmail, NormalizeEmail(request.ReporterEmail), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Codul de validare nu este valid pentru aceasta sesizare.");
        }

        // Removing the entry after a successful check makes the code single-use, so a second
        // submission with the same code fails the lookup above.
        PendingPublicValidations.TryRemove(token, out _);
    }

    /// <summary>
    /// Seeds four public fields with sort order 1 to 4: reporter name and address are required,
    /// while phone and email are optional.
    /// </summary>
    private static List<DmsProblemReportCategoryMetadatum> DefaultMetadata(int categoryId, int userId, DateTime now) => new()
    {
        NewDefaultMetadata(categoryId, userId, now, "Cine a facut sesizarea", "reporterName", "text", true, 1),
        NewDefaultMetadata(categoryId, userId, now, "Adresa", "address", "text", true, 2),
        NewDefaultMetadata(categoryId, userId, now, "Telefon", "phone", "phone", false, 3),
        NewDefaultMetadata(categoryId, userId, now, "Email", "email", "email", false, 4)
    };

    /// <summary>
    /// Every seeded field is public and not deleted, and it carries the creating user and the
    /// timestamp that were passed in.
    /// </summary>
    private static DmsProblemReportCategoryMetadatum NewDefaultMetadata(int categoryId, int userId, DateTime now, string label, string key, string type, bool required, int sortOrder) => new()
    {
        ProblemReportCategoryId = categoryId,
        Label = label,
        FieldKey = key,
        FieldType = type,
        IsRequired = required,
        IsPublic = true,
        SortOrder = sortOrder,
        CreatedAt = now,
        CreatedByUserId = userId,
        IsDeleted = false
    };

    /// <summary>
    /// Variant tied to a stored report. It puts the report code in the subject and body, and it
    /// returns silently when the report has no email or no token.
    /// </summary>
    private async Task SendValidationEmailAsync(DmsProblemReport report)
    {
        if (string.IsNullOrWhiteSpace(report.ReporterEmail) || string.IsNullOrWhiteSpace(report.EmailValidationToken)) return;

        var fromAddress = GetEmailFromAddress();
        var fromName = GetEmailFromName();
        var subject = $"Cod de validare pentru sesizarea {report.Code}";
        var plainContent = $"Buna{(string.IsNullOrWhiteSpace(report.ReporterName) ? string.Empty : ", " + report.ReporterName)},\n\n" +
                           $"Am primit sesizarea {report.Code}. Codul tau de validare este: {report.EmailValidationToken}\n\n" +
                           "Introdu codul in pagina publica pentru a inregistra sesizarea.";
        var htmlContent = BuildStyledEmailHtml(
            "Cod de validare • " + report.Code,
            "Verifica si confirma sesizarea",
            "Am pregatit codul de validare pentru sesizarea ta. Introdu-l in pagina publica pentru a inregistra definitiv raportarea.",
            "Cod de validare",
            report.EmailValidationToken!,
            "Dupa confirmare, vei primi un al doilea email cu inregistrarea sesizarii.");

        var message = new SendGrid.Helpers.Mail.SendGridMessage
        {
            From = new SendGrid.Helpers.Mail.EmailAddress(fromAddress, fromName),
            Subject = subject
        };
        message.AddTo(new SendGrid.Helpers.Mail.EmailAddress(report.ReporterEmail!, report.ReporterName));
        message.PlainTextContent = plainContent;
        message.HtmlContent = htmlContent;

        await _messagingService.SendEmail(message);
    }

    /// <summary>
    /// Variant that takes the address and token directly, so it needs no report row or report code.
    /// Blank email or token means no message.
    /// </summary>
    private async Task SendValidationEmailAsync(string reporterEmail, string? reporterName, string token)
    {
        if (string.IsNullOrWhiteSpace(reporterEmail) || string.IsNullOrWhiteSpace(token)) return;

        var fromAddress = GetEmailFromAddress();
        var fromName = GetEmailFromName();
        var subject = "Cod de validare pentru sesizare";
        var plainContent = $"Buna{(string.IsNullOrWhiteSpace(reporterName) ? string.Empty : ", " + reporterName)},\n\n" +
                           $"Codul tau de validare este: {token}\n\n" +
                           "Introdu codul in pagina publica pentru a trimite sesizarea.";
        var htmlContent = BuildStyledEmailHtml(
            "Cod de validare",
            "Verifica adresa de email",
            "Am generat codul de validare pentru adresa ta de email. Introdu-l in pagina publica pentru a trimite sesizarea.",
            "Cod de validare",
            token,
            "Sesizarea va fi inregistrata doar dupa confirmarea codului.");

        var message = new SendGrid.Helpers.Mail.SendGridMessage
        {
            From = new SendGrid.Helpers.Mail.EmailAddress(fromAddress, fromName),
            Subject = subject
        };
        message.AddTo(new SendGrid.Helpers.Mail.EmailAddress(reporterEmail, reporterName));
        message.PlainTextContent = plainContent;
        message.HtmlContent = htmlContent;

        await _messagingService.SendEmail(message);
    }

    /// <summary>
    /// Runs in two phases: the reporter confirmation, guarded so it goes out once, and then alerts
    /// to every active category contact.
    /// </summary>
    private async Task SendValidatedReportEmailsAsync(DmsProblemReport report)
    {
        // The ConfirmationEmailSentAt check keeps a repeated call from sending the confirmation
        // again; it then goes straight to the alerts.
        if (!string.IsNullOrWhiteSpace(report.ReporterEmail) && !report.ConfirmationEmailSentAt.HasValue)
        {
            var confirmationFromAddress = GetEmailFromAddress();
            var confirmationFromName = GetEmailFromName();
            var confirmationMessage = new SendGrid.Helpers.Mail.SendGridMessage
            {
                From = new SendGrid.Helpers.Mail.EmailAddress(confirmationFromAddress, confirmationFromName),
                Subject = $"Sesizarea {report.Code} a fost inregistrata"
            };
            confirmationMessage.AddTo(new SendGrid.Helpers.Mail.EmailAddress(report.ReporterEmail!, report.ReporterName));
            confirmationMessage.PlainTextContent =
                $"Buna{(string.IsNullOrWhiteSpace(report.ReporterName) ? string.Empty : ", " + report.ReporterName)},\n\n" +
                $"Sesizarea {report.Code} a fost validata si inregistrata. Numar de inregistrare: {report.RegistrationNumber}. Echipa responsabila o va analiza in cel mai scurt timp.";
            confirmationMessage.HtmlContent = BuildStyledEmailHtml(
                "Sesizare inregistrata • " + report.Code,
                "Am inregistrat sesizarea ta",
                "Codul introdus a fost validat cu succes, iar sesizarea a fost inregistrata in sistem.",
                "Cod sesizare",
                report.Code,
                "Echipa responsabila va analiza sesizarea si iti va transmite rezolutia pe email.",
                report.RegistrationNumber);
            // The chat link is added to both bodies, as a button in HTML and as a plain URL in
            // text.
            confirmationMessage.HtmlContent = AddChatButton(confirmationMessage.HtmlContent, BuildPublicChatUrl(report.PublicChatToken));
            confirmationMessage.PlainTextContent += $"\n\nPoți discuta cu responsabilul aici: {BuildPublicChatUrl(report.PublicChatToken)}";

            await _messagingService.SendEmail(confirmationMessage);

            // The timestamp is set only after SendEmail returns. If sending throws, nothing is
            // stamped or saved, and a later call will try the confirmation again.
            report.ConfirmationEmailSentAt = OraRomaniei();
            await _db.Instance.SaveChangesAsync();
        }

        // An alert qualifies only if it is active and has at least one channel that is both
        // allowed and filled in.
        var activeAlerts = report.ProblemReportCategory.DmsProblemReportCategoryAlerts.Where(alert => alert.IsActive
            && ((AllowsEmail(alert.AlertChannel) && !string.IsNullOrWhiteSpace(alert.Email))
                || (AllowsPhone(alert.AlertChannel) && !string.IsNullOrWhiteSpace(alert.Phone)))).ToList();
        if (!activeAlerts.Any()) return;

        foreach (var alert in activeAlerts)
        {
            // The channels are checked separately, so an alert that allows both gets an email and
            // an SMS.
            if (AllowsEmail(alert.AlertChannel) && !string.IsNullOrWhiteSpace(alert.Email))
            {
                var message = new SendGrid.Helpers.Mail.SendGridMessage();
                message.From = new SendGrid.Helpers.Mail.EmailAddress(GetEmailFromAddress(), GetEmailFromName());
                message.AddTo(new SendGrid.Helpers.Mail.EmailAddress(alert.Email!, alert.DisplayName));
                message.Subject = $"Sesizare validata {report.Code}";
                message.PlainTextContent = BuildAlertPlainText(report);
                message.HtmlContent = BuildAlertEmailHtml(report, alert);

                await _messagingService.SendEmail(message);
            }

            if (AllowsPhone(alert.AlertChannel) && !string.IsNullOrWhiteSpace(alert.Phone))
            {
                // SMS failures are swallowed, so one bad number does not stop the remaining
                // alerts. An email failure above is not caught and ends the loop.
                try
                {
                    await _messagingService.SendSMSOptivoice(alert.Phone!, BuildAlertSmsText(report));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Records no sent timestamp, so each call sends the in-progress email again. It returns early
    /// when the reporter left no email.
    /// </summary>
    private async Task SendProblemReportInProgressEmailAsync(DmsProblemReport report)
    {
        if (string.IsNullOrWhiteSpace(report.ReporterEmail)) return;

        var message = new SendGrid.Helpers.Mail.SendGridMessage
        {
            From = new SendGrid.Helpers.Mail.EmailAddress(GetEmailFromAddress(), GetEmailFromName()),
            Subject = $"Sesizarea {report.Code} este in lucru"
        };
        message.AddTo(new SendGrid.Helpers.Mail.EmailAddress(report.ReporterEmail!, report.ReporterName));
        message.PlainTextContent =
            $"Buna{(string.IsNullOrWhiteSpace(report.ReporterName) ? string.Empty : ", " + report.ReporterName)},\n\n" +
            $"Sesizarea {report.Code} a fost preluata si este in lucru. Numar de inregistrare: {report.RegistrationNumber}. Echipa responsabila o analizeaza, iar rezolutia iti va fi transmisa pe email.";

        message.HtmlContent = BuildStyledEmailHtml(
            "Sesizare in lucru " + report.Code,
            "Sesizarea ta este in lucru",
            "Sesizarea a fost preluata de echipa responsabila si se afla in etapa de analiza/solutionare.",
            "Cod sesizare",
            report.Code,
            "Vei primi un email nou dupa finalizarea sau respingerea sesizarii.",
            report.RegistrationNumber);
        // The chat URL is built once and reused for the HTML button and the plain-text line.
        var chatUrl = BuildPublicChatUrl(report.PublicChatToken);
        message.HtmlContent = AddChatButton(message.HtmlContent, chatUrl);
        message.PlainTextContent += $"\n\nPoți discuta cu responsabilul aici: {chatUrl}";

        await _messagingService.SendEmail(message);
    }

    /// <summary>
    /// When finalized is true the email uses "finalized" wording and green accents; when it is
    /// false it uses "rejected" wording, red accents and a rejection-reason heading. The details
    /// text fills the resolution or reason section.
    /// </summary>
    private async Task SendProblemReportFinalizationEmailAsync(DmsProblemReport report, bool finalized, string? detailsText)
    {
        if (string.IsNullOrWhiteSpace(report.ReporterEmail)) return;

        var statusLabel = finalized ? "finalizata" : "respinsa";
        var subject = finalized ? $"Sesizarea {report.Code} a fost finalizata" : $"Sesizarea {report.Code} a fost respinsa";
        var plainText = new List<string>
        {
            $"Buna{(string.IsNullOrWhiteSpace(report.ReporterName) ? string.Empty : ", " + report.ReporterName)},",
            string.Empty,
            $"Sesizarea {report.Code} a fost {statusLabel}.",
            $"Numar de inregistrare: {report.RegistrationNumber}"
        };

        // The details block and its heading appear in the plain text only when text was supplied.
        if (!string.IsNullOrWhiteSpace(detailsText))
        {
            plainText.Add(string.Empty);
            plainText.Add(finalized ? "Rezolutie:" : "Motiv respingere:");
            plainText.Add(detailsText);
        }

        plainText.Add(string.Empty);
        plainText.Add("Poti reveni in platforma pentru a verifica starea sesizarii.");

        // Details are HTML-encoded before they are inserted, and newlines become line breaks.
        // Blank details show a fixed placeholder instead.
        var htmlDetails = string.IsNullOrWhiteSpace(detailsText)
            ? "Nu a fost introdus niciun text suplimentar."
            : System.Net.WebUtility.HtmlEncode(detailsText).Replace("\n", "<br />");

        // The template switches its accent gradient, badge colours, badge label, heading and intro
        // sentence on the same finalized flag. The report code is HTML-encoded here.
        var html = $@"<!doctype html>
<html>
<body style=""margin:0;background:#f4f7fb;padding:24px;font-family:Inter,Arial,sans-serif;color:#172033;"">
    <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""border-collapse:collapse;"">
        <tr>
            <td align=""center"">
                <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""max-width:680px;border-collapse:separate;border-spacing:0;background:#ffffff;border:1px solid #dbe3ef;border-radius:20px;overflow:hidden;box-shadow:0 18px 48px rgba(15,23,42,.12);"">
                    <tr>
                        <td style=""height:6px;background:linear-gradient(90deg,{(finalized ? "#16a34a" : "#ef4444")},#0ea5e9);""></td>
                    </tr>
                    <tr>
                        <td style=""padding:28px 30px 12px;"">
                            <div style=""display:inline-block;padding:6px 10px;border-radius:999px;background:{(finalized ? "#ecfdf5" : "#fef2f2")};color:{(finalized ? "#166534" : "#b91c1c")};font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;"">{(finalized ? "Sesizare finalizata" : "Sesizare respinsa")}</div>
                            <h1 style=""margin:16px 0 10px;font-size:30px;line-height:1.15;color:#0f172a;"">Sesizarea {System.Net.WebUtility.HtmlEncode(report.Code)} a fost {(finalized ? "finalizata" : "respinsa")}</h1>
                            <p style=""margin:0;color:#5f6f86;font-size:15px;line-height:1.7;"">{(finalized ? "Rezolvarea a fost completata si sesizarea a fost inchisa." : "Sesizarea a fost respinsa si nu a fost marcata ca finalizata.")}</p>
                            <p style=""margin:10px 0 0;color:#0f172a;font-size:15px;font-weight:800;"">Numar de inregistrare: {report.RegistrationNumber}</p>
                        </td>
                    </tr>
                    <tr>
                        <td style=""padding:10px 30px 6px;"">
                            <div style=""border:1px solid #dbe3ef;border-radius:18px;background:linear-gradient(180deg,#ffffff,#f8fbff);padding:18px 18px 20px;"">
                                <div style=""color:#64748b;font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;margin-bottom:8px;"">{(finalized ? "Rezolutie" : "Motiv respingere")}</div>
                                <div style=""color:#0f172a;font-size:15px;font-weight:600;line-height:1.75;white-space:pre-line;"">{htmlDetails}</div>
                            </div>
                        </td>
                    </tr>
                    <tr>
                        <td style=""padding:18px 30px 30px;"">
                            <p style=""margin:0;color:#5f6f86;font-size:13px;line-height:1.65;"">Daca ai nevoie de detalii suplimentare, poti reveni in platforma pentru a verifica statusul sesizarii.</p>
                        </td>
                    </tr>
                </table>
            </td>
        </tr>
    </table>
</body>
</html>";

        var message = new SendGrid.Helpers.Mail.SendGridMessage
        {
            From = new SendGrid.Helpers.Mail.EmailAddress(GetEmailFromAddress(), GetEmailFromName()),
            Subject = subject
        };
        message.AddTo(new SendGrid.Helpers.Mail.EmailAddress(report.ReporterEmail!, report.ReporterName));
        message.PlainTextContent = string.Join("\n", plainText);
        message.HtmlContent = html;
        // The feedback link is added for both outcomes, as a panel in HTML and as a URL in text.
        var feedbackUrl = BuildPublicFeedbackUrl(report.FeedbackToken);
        message.HtmlContent = AddFeedbackPanel(message.HtmlContent, feedbackUrl);
        message.PlainTextContent += $"\n\nSpune-ne cum a fost experiența ta: {feedbackUrl}";

        await _messagingService.SendEmail(message);

        // Only a finalization records ResolutionEmailSentAt. A rejection email is sent without any
        // stamp.
        if (finalized)
        {
            report.ResolutionEmailSentAt = OraRomaniei();
            await _db.Instance.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Tries up to 8 random six-digit codes. The upper bound is exclusive, so each code falls
    /// between 100000 and 999999. A code is rejected if a non-deleted report already holds it or if
    /// it is still pending in memory.
    /// </summary>
    private async Task<string> GenerateEmailValidationCodeAsync()
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            var exists = await _db.DmsProblemReports.AsNoTracking()
                .AnyAsync(r => r.EmailValidationToken == code && !r.IsDeleted);

            if (!exists && !PendingPublicValidations.ContainsKey(code))
                return code;
        }

        // After 8 collisions it falls back to the first 8 hex characters of a new GUID in upper
        // case. That code is not six digits and skips the collision checks.
        return Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    }
}
