/*
 * Sends the due-date alerts queued for a unit at most once per UTC day, then deletes them and
 * records the run. ProcessDailyAlertsAsync checks the daily operation log, loads the unit's alerts
 * dated today or earlier, resolves each alert's file, owner user and person, and sends an e-mail,
 * SMS or in-app notification for each channel the alert lists. BuildMyDocumentsSearchUrl supplies
 * the link used in the messages, and BuildModernEmailHtml wraps the e-mail body. The alert
 * removals and the new log row are written by the single SaveChangesAsync call at the end.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
using DmsExtraField = SyviTecDB.Models.ContextGeneral.DmsExtraField;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Returns true both when the day's run already happened and after a run completes; send
        /// failures are caught per channel, while database errors are not caught and propagate to
        /// the caller.
        /// </summary>
        public async Task<bool> ProcessDailyAlertsAsync(int unitId)
        {
            // UTC date, used both for the once-a-day check and as the upper bound for alert dates.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);

            // A log row for this unit, operation and date means today's alerts were already
            // handled, so a second call on the same day sends nothing.
            var alreadyRan = await _dmsDB.DmsDmsDailyOperationLogs
                .AnyAsync(x => x.UnitId == unitId
                            && x.OperationType == "ProcessDailyAlerts"
                            && x.RunDate == today);
            if (alreadyRan)
                return true;

            // The Include loads ExtraField for its Name and AlertDaysBefore. The date filter also
            // picks up alerts from earlier days, so alerts left over from a day without a run are
            // sent on the next run.
            var pendingAlerts = await _dmsDB.DmsExtraFieldPendingAlerts
                .Include(a => a.ExtraField)
                .Where(a => a.UnitId == unitId && DateOnly.FromDateTime(a.AlertDate) <= today)
                .ToListAsync();

            foreach (var alert in pendingAlerts)
            {
                // Channels are comma-separated and case-insensitive, so "Email, SMS" gives
                // ["email", "sms"]; a null value gives an empty list, which sends nothing but
                // still lets the alert be removed below.
                var channels = (alert.Channels ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim().ToLower())
                    .ToList();

                var fieldName = alert.ExtraField?.Name ?? "câmp dată";
                // Adds AlertDaysBefore back to the alert date to get the date shown to users: an
                // alert on day 10 with AlertDaysBefore 5 shows day 15.
                var dueDate = alert.AlertDate
                    .AddDays(alert.ExtraField?.AlertDaysBefore ?? 0)
                    .ToString("dd.MM.yyyy");

                // With no matching file the name falls back to a placeholder and the owner id is
                // null, so no user or person is looked up and none of the three channels can send.
                var file = await _dmsDB.DmsFilesFolders
                    .FirstOrDefaultAsync(f => f.Id == alert.FileFolderId);
                var fileName = file?.Name ?? "document necunoscut";
                var fileOwnerId = file?.UserId;
                var folderSearchUrl = BuildMyDocumentsSearchUrl(fileName);

                DirectoryUser? authUser = null;
                if (fileOwnerId.HasValue)
                {
                    // The unit's user list is fetched again for every alert that has an owner.
                    var users = await _authDirectory.GetUsersAsync(unitId);
                    authUser = users.FirstOrDefault(u => u.Id == fileOwnerId.Value);
                }

                DirectoryPerson? authPerson = null;
                // The person supplies the e-mail address and phone number; it stays null when the
                // owner is not in the directory or has no PersonId.
                if (authUser?.PersonId != null)
                {
                    var persons = await _authDirectory.GetPersonsAsync(unitId);
                    authPerson = persons.FirstOrDefault(p => p.Id == authUser.PersonId.Value);
                }

                // email
                if (channels.Contains("email") && !string.IsNullOrWhiteSpace(authPerson?.EmailAddress))
                {
                    // Each channel has its own try, so one failure only writes to the console and
                    // the other channels and alerts still run; the alert is removed anyway, so a
                    // failed send is not retried.
                    try
                    {
                        // Configured sender address and name, with fixed defaults when the keys
                        // are missing.
                        var fromAddress = _configuration["AppSettings:Email:FromAddress"] ?? "noreply@dms.local";
                        var fromName = _configuration["AppSettings:Email:FromName"] ?? "Document Management System";

                        var email = new SendGrid.Helpers.Mail.SendGridMessage();
                        email.SetFrom(new SendGrid.Helpers.Mail.EmailAddress(fromAddress, fromName));
                        email.AddTo(new SendGrid.Helpers.Mail.EmailAddress(authPerson.EmailAddress));
                        email.SetSubject($"Alertă scadență: {fieldName} — {fileName}");

                        // Plain-text alternative; the link line is added only when a client base
                        // URL is configured.
                        var plainTextContent =
                                $"Alertă scadență document\r\n\r\n" +
                                $"Fișier: {fileName}\r\n" +
                                $"Câmp: {fieldName}\r\n" +
                                $"Dată scadență: {dueDate}\r\n\r\n" +
                                $"Vă rugăm să luați măsurile necesare.\r\n" +
                                (!string.IsNullOrWhiteSpace(folderSearchUrl)
                                    ? $"Deschide documentul: {folderSearchUrl}"
                                    : string.Empty);

                        // File and field names are HTML-encoded because they are placed inside
                        // markup.
                        var innerHtml = $@"
                            <p>
                                Vă informăm că fișierul 
                                <strong>{WebUtility.HtmlEncode(fileName)}</strong>
                                conține un câmp cu scadență apropiată:
                            </p>

                            <table style=""width:100%; border-collapse:collapse; margin:18px 0; font-size:14px;"">
                                <tr>
                                    <td style=""padding:10px 12px; font-weight:700; background:#f9fafb; border:1px solid #e5e7eb; width:35%;"">
                                        Fișier
                                    </td>
                                    <td style=""padding:10px 12px; border:1px solid #e5e7eb;"">
                                        {WebUtility.HtmlEncode(fileName)}
                                    </td>
                                </tr>

                                <tr>
                                    <td style=""padding:10px 12px; font-weight:700; background:#f9fafb; border:1px solid #e5e7eb;"">
                                        Câmp
                                    </td>
                                    <td style=""padding:10px 12px; border:1px solid #e5e7eb;"">
                                        {WebUtility.HtmlEncode(fieldName)}
                                    </td>
                                </tr>

                                <tr>
                                    <td style=""padding:10px 12px; font-weight:700; background:#f9fafb; border:1px solid #e5e7eb;"">
                                        Dată scadență
                                    </td>
                                    <td style=""padding:10px 12px; border:1px solid #e5e7eb; color:#dc2626;"">
                                        <strong>{WebUtility.HtmlEncode(dueDate.ToString())}</strong>
                                    </td>
                                </tr>
                            </table>

                            <p style=""margin-top:16px;"">
                                Vă rugăm să luați măsurile necesare.
                            </p>
                        ";

                        // With a null URL the wrapper leaves out the action button.
                        var htmlContent = BuildModernEmailHtml(
                            title: "⏰ Alertă scadență document",
                            contentHtml: innerHtml,
                            actionText: "Deschide documentul",
                            actionUrl: folderSearchUrl
                        );

                        // The message carries both a text part and an HTML part.
                        email.AddContent(SendGrid.MimeType.Text, plainTextContent);
                        email.AddContent(SendGrid.MimeType.Html, htmlContent);
                        await _messagingService.SendEmail(email);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Eroare trimitere email alertă: {ex.Message}");
                    }
                }

                // SMS
                if (channels.Contains("sms") && !string.IsNullOrWhiteSpace(authPerson?.PhoneNumber))
                {
                    try
                    {
                        // The SMS text uses Romanian without diacritics, unlike the e-mail.
                        var message =
                            $"Alerta DMS\n" +
                            $"Fisier: {fileName}\n" +
                            $"Campul '{fieldName}' ajunge la scadenta pe {dueDate}.\n" +
                            $"Va rugam sa luati masurile necesare.\n" +
                            (!string.IsNullOrWhiteSpace(folderSearchUrl) ? $"{folderSearchUrl}" : string.Empty);

                        await _messagingService.SendSMSOptivoice(authPerson.PhoneNumber, message);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Eroare trimitere SMS alertă: {ex.Message}");
                    }
                }

                // in-app
                if (channels.Contains("notification") && fileOwnerId.HasValue)
                {
                    try
                    {
                        // The in-app notification needs only the owner id, not a directory person,
                        // and links back to the file through FileFolderId.
                        await _notificationService.AddAsync(
                            unitId: unitId,
                            userId: fileOwnerId.Value,
                            title: $"Alertă scadență: {fieldName} — {fileName}",
                            message: $"Fișierul '{fileName}': câmpul '{fieldName}' ajunge la scadență pe {dueDate}.",
                            fileFolderId: alert.FileFolderId
                        );
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Eroare trimitere notificare alertă: {ex.Message}");
                    }
                }
            }

            // Every loaded alert is removed, whether or not any of its sends succeeded.
            if (pendingAlerts.Any())
                _dmsDB.DmsExtraFieldPendingAlerts.RemoveRange(pendingAlerts);

            // This row is what makes later calls for the same unit and day return early.
            _dmsDB.DmsDmsDailyOperationLogs.Add(new DmsDmsDailyOperationLog
            {
                UnitId = unitId,
                OperationType = "ProcessDailyAlerts",
                RunDate = today
            });

            // If this save fails, neither the removals nor the log row are stored, so the next
            // call sends the same alerts again.
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }
        /// <summary>The client's My Documents search for the item; null when no client address is set.</summary>
        private string? BuildMyDocumentsSearchUrl(string itemName)
        {
            // ClientBaseUrl is used first and ClientPublicBaseUrl only when the first key is
            // missing; trailing slashes are trimmed, so base "B/" and item "a b.pdf" give
            // "B/#/my-documents?search=a%20b.pdf". A whitespace-only base gives null.
            var baseUrl = (_configuration["AppSettings:ClientBaseUrl"] ?? _configuration["AppSettings:ClientPublicBaseUrl"] ?? string.Empty).Trim().TrimEnd('/');
            return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl + "/#/my-documents?search=" + Uri.EscapeDataString(itemName);
        }

        /// <summary>The alert e-mail: a title, the given HTML and, with a URL, a button to it.</summary>
        private static string BuildModernEmailHtml(string title, string contentHtml, string actionText, string? actionUrl)
        {
            // The URL and button text are HTML-encoded, but contentHtml is inserted as given, so
            // callers must encode any values they put into it.
            var button = string.IsNullOrWhiteSpace(actionUrl) ? string.Empty
                : $@"<p style=""text-align:center;margin:24px 0;""><a href=""{WebUtility.HtmlEncode(actionUrl)}"" style=""background:#4c1d95;color:#ffffff;padding:12px 24px;text-decoration:none;border-radius:9px;font-weight:700;"">{WebUtility.HtmlEncode(actionText)}</a></p>";
            return $@"<!DOCTYPE html><html><head><meta charset=""UTF-8"" /><title>{WebUtility.HtmlEncode(title)}</title></head>
<body style=""margin:0;padding:24px;background:#f4f6f8;font-family:Arial,Helvetica,sans-serif;""><div style=""max-width:600px;margin:0 auto;background:#ffffff;border-radius:14px;padding:30px;color:#172033;"">
<h2 style=""margin:0 0 16px;"">{WebUtility.HtmlEncode(title)}</h2>{contentHtml}{button}</div></body></html>";
        }
    }
}
