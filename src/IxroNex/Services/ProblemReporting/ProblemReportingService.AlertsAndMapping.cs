/*
 * Builds the texts sent when a problem report is validated: a plain-text body, a short SMS and a
 * styled HTML email. It also maps the report and category entities to DTOs and checks a user's
 * rights on a category. FormatMetadataValue supplies the metadata values for both the plain-text
 * and the HTML builders. AllowsEmail and AllowsPhone read an alert's channel string to decide
 * where it may be sent. The mappers and rights checks read navigation collections and references
 * directly, so the caller's query must already have loaded them. A user has a right on a category
 * if they created it or if a "User" permission row for their id grants it.
 */
using System.Linq;
using System.Text.Json;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting
{
    public partial class ProblemReportingService : IProblemReportingService
    {
        /// <summary>
        /// Always writes five header lines: code, registration number, title, a blank line and the
        /// confirmation sentence. Optional lines follow only for non-blank fields, and all lines
        /// are joined with "\n". For example, a report that has only a reporter email yields six
        /// lines. Unlike the HTML builder, a metadata entry whose formatted value is empty still
        /// gets a "- Label: " line.
        /// </summary>
        private static string BuildAlertPlainText(DmsProblemReport report)
        {
            var lines = new List<string>
            {
                $"Sesizare validata {report.Code}",
                $"Numar de inregistrare: {report.RegistrationNumber}",
                $"Titlu: {report.Title}",
                string.Empty,
                $"Sesizarea {report.Code} a fost validata si inregistrata in sistem.",
            };

            // Whitespace-only values count as absent here and in every reporter and address check
            // below.
            if (!string.IsNullOrWhiteSpace(report.Description))
            {
                lines.Add($"Descriere: {report.Description}");
            }

            if (!string.IsNullOrWhiteSpace(report.ReporterName)) lines.Add($"Nume: {report.ReporterName}");
            if (!string.IsNullOrWhiteSpace(report.ReporterEmail)) lines.Add($"Email: {report.ReporterEmail}");
            if (!string.IsNullOrWhiteSpace(report.ReporterPhone)) lines.Add($"Telefon: {report.ReporterPhone}");
            if (!string.IsNullOrWhiteSpace(report.Address)) lines.Add($"Adresa: {report.Address}");
            // The blank separator and the heading are added only when at least one metadata value
            // exists, and each value then adds exactly one line.
            if (report.DmsProblemReportMetadataValues.Any())
            {
                lines.Add(string.Empty);
                lines.Add("Metadate:");
                lines.AddRange(report.DmsProblemReportMetadataValues.Select(item => $"- {item.Label}: {FormatMetadataValue(item)}"));
            }

            // A fixed "\n" is used instead of Environment.NewLine, so the text is the same on
            // every host.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Always four lines, with no optional fields or metadata. It dereferences
        /// ProblemReportCategory, so a null category throws NullReferenceException. A null
        /// RegistrationNumber interpolates as empty text here, while the HTML email shows "-".
        /// </summary>
        private static string BuildAlertSmsText(DmsProblemReport report)
        {
            return $"Sesizare noua:\nCategoria: {report.ProblemReportCategory.Name}\n{report.Code}: {report.Title}\nNumar de inregistrare: {report.RegistrationNumber}";
        }

        /// <summary>
        /// Collects label/value pairs, renders each pair as an inline-styled two-column grid row
        /// and places the rows inside a fixed table layout. Every label and value is HTML-encoded
        /// before it enters the markup.
        /// </summary>
        private string BuildAlertEmailHtml(DmsProblemReport report, DmsProblemReportCategoryAlert alert)
        {
            // These three rows are always present. Only the registration number has a "-"
            // fallback; code and title appear even when empty.
            var detailRows = new List<(string Label, string Value)>
            {
                ("Numar de inregistrare", report.RegistrationNumber?.ToString() ?? "-"),
                ("Cod sesizare", report.Code),
                ("Titlu", report.Title),
            };

            if (!string.IsNullOrWhiteSpace(report.Description)) detailRows.Add(("Descriere", report.Description));
            if (!string.IsNullOrWhiteSpace(report.ReporterName)) detailRows.Add(("Nume", report.ReporterName));
            if (!string.IsNullOrWhiteSpace(report.ReporterEmail)) detailRows.Add(("Email", report.ReporterEmail));
            if (!string.IsNullOrWhiteSpace(report.ReporterPhone)) detailRows.Add(("Telefon", report.ReporterPhone));
            if (!string.IsNullOrWhiteSpace(report.Address)) detailRows.Add(("Adresa", report.Address));

            // Unlike the plain-text body, metadata entries whose formatted value is blank are
            // dropped, so an unfilled optional field produces no row.
            var metadataRows = report.DmsProblemReportMetadataValues
                .Select(item => (item.Label, Value: FormatMetadataValue(item)))
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .ToList();

            // Rows are joined with no separator because each row draws its own top border.
            var detailRowsHtml = string.Join(string.Empty, detailRows.Select(item =>
                $@"<div style=""display:grid;grid-template-columns:150px minmax(0,1fr);gap:12px;padding:10px 0;border-top:1px solid #edf2f7;""><div style=""color:#64748b;font-size:12px;font-weight:800;text-transform:uppercase;letter-spacing:.06em;"">{System.Net.WebUtility.HtmlEncode(item.Label)}</div><div style=""color:#0f172a;font-size:14px;font-weight:700;line-height:1.6;"">{System.Net.WebUtility.HtmlEncode(item.Value)}</div></div>"));

            // If the filter removed every metadata entry, the whole section, heading included, is
            // left out.
            var metadataHtml = metadataRows.Any()
                ? @"<div style=""margin-top:14px;padding-top:12px;border-top:1px solid #dbe3ef;""><div style=""color:#64748b;font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;margin-bottom:8px;"">Metadate</div>" +
                  string.Join(string.Empty, metadataRows.Select(item =>
                    $@"<div style=""display:grid;grid-template-columns:150px minmax(0,1fr);gap:12px;padding:8px 0;border-top:1px solid #f1f5f9;""><div style=""color:#64748b;font-size:12px;font-weight:800;"">{System.Net.WebUtility.HtmlEncode(item.Label)}</div><div style=""color:#0f172a;font-size:14px;font-weight:700;line-height:1.6;"">{System.Net.WebUtility.HtmlEncode(item.Value)}</div></div>")) +
                  "</div>"
                : string.Empty;

            // A missing or whitespace-only display name falls back to the generic greeting
            // "Responsabil".
            var recipientName = string.IsNullOrWhiteSpace(alert.DisplayName) ? "Responsabil" : alert.DisplayName;

            // A verbatim interpolated string, so each doubled quote is a literal quote.
            // detailRowsHtml and metadataHtml are inserted as they are, since their values were
            // encoded when they were built. The greeting and the code are encoded inline. The card
            // is limited to 680px by nested presentation tables.
            return $@"<!doctype html>
<html>
<body style=""margin:0;background:#f4f7fb;padding:24px;font-family:Inter,Arial,sans-serif;color:#172033;"">
    <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""border-collapse:collapse;"">
        <tr>
            <td align=""center"">
                <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""max-width:680px;border-collapse:separate;border-spacing:0;background:#ffffff;border:1px solid #dbe3ef;border-radius:20px;overflow:hidden;box-shadow:0 18px 48px rgba(15,23,42,.12);"">
                    <tr>
                        <td style=""height:6px;background:linear-gradient(90deg,#2563eb,#0ea5e9);""></td>
                    </tr>
                    <tr>
                        <td style=""padding:28px 30px 12px;"">
                            <div style=""display:inline-block;padding:6px 10px;border-radius:999px;background:#eef4ff;color:#1d4ed8;font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;"">Sesizare validata</div>
                            <h1 style=""margin:16px 0 10px;font-size:30px;line-height:1.15;color:#0f172a;"">Ai primit o sesizare noua</h1>
                            <p style=""margin:0;color:#5f6f86;font-size:15px;line-height:1.7;"">{System.Net.WebUtility.HtmlEncode($"{recipientName}, o sesizare a fost validata si este acum inregistrata in sistem.")}</p>
                        </td>
                    </tr>
                    <tr>
                        <td style=""padding:10px 30px 6px;"">
                            <div style=""border:1px solid #dbe3ef;border-radius:18px;background:linear-gradient(180deg,#ffffff,#f8fbff);padding:18px 18px 20px;"">
                                <div style=""color:#64748b;font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase;margin-bottom:8px;"">{System.Net.WebUtility.HtmlEncode($"Sesizare {report.Code}")}</div>
                                <div style=""display:inline-flex;align-items:center;justify-content:center;min-width:160px;padding:14px 20px;border-radius:16px;background:#0f172a;color:#ffffff;font-size:26px;font-weight:900;letter-spacing:.08em;"">{System.Net.WebUtility.HtmlEncode(report.Code)}</div>
                            </div>
                        </td>
                    </tr>
                    <tr>
                        <td style=""padding:6px 30px 0;"">
                            {detailRowsHtml}
                            {metadataHtml}
                        </td>
                    </tr>
                    <tr>
                        <td style=""padding:18px 30px 30px;"">
                            <p style=""margin:0;color:#5f6f86;font-size:13px;line-height:1.65;"">Echipa responsabila poate vedea sesizarea in platforma si o poate prelua pentru analiza.</p>
                        </td>
                    </tr>
                </table>
            </td>
        </tr>
    </table>
</body>
</html>";
        }

        /// <summary>
        /// Trims the value and ignores case, so " email " matches. Only the exact values "Email"
        /// and "Email si telefon" pass. A null channel compares as null and returns false, and a
        /// value such as "Email,Telefon" also returns false.
        /// </summary>
        private static bool AllowsEmail(string? alertChannel)
        {
            return string.Equals(alertChannel?.Trim(), "Email", StringComparison.OrdinalIgnoreCase)
                || string.Equals(alertChannel?.Trim(), "Email si telefon", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Mirrors AllowsEmail. The combined value "Email si telefon" makes both methods return
        /// true.
        /// </summary>
        private static bool AllowsPhone(string? alertChannel)
        {
            return string.Equals(alertChannel?.Trim(), "Telefon", StringComparison.OrdinalIgnoreCase)
                || string.Equals(alertChannel?.Trim(), "Email si telefon", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first populated typed value in a fixed order: text, then number, then date.
        /// Whitespace-only text falls through to the number. Numbers use the invariant culture, so
        /// 3.5 becomes "3.5" on any server. Dates always use the day.month.year pattern with dots.
        /// If nothing is set, it returns an empty string, which the HTML builder then filters out.
        /// </summary>
        private static string FormatMetadataValue(DmsProblemReportMetadataValue item)
        {
            if (!string.IsNullOrWhiteSpace(item.ValueText))
            {
                return item.ValueText;
            }

            if (item.ValueNumber.HasValue)
            {
                return item.ValueNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return item.ValueDate.HasValue ? item.ValueDate.Value.ToString("dd.MM.yyyy") : string.Empty;
        }

        /// <summary>
        /// Trims the configured sender address and falls back to the placeholder only when the key
        /// is missing. A key configured as empty text stays an empty string.
        /// </summary>
        private string GetEmailFromAddress()
        {
            return _configuration["AppSettings:Email:FromAddress"]?.Trim() ?? "no-reply@localhost";
        }

        /// <summary>
        /// The sender display name is a constant and is not read from configuration.
        /// </summary>
        private string GetEmailFromName()
        {
            return "Problem Reporting";
        }

        /// <summary>
        /// Builds the full administrative view of a category for one user, computing the Rights
        /// block from ownership and permission rows rather than reading stored flags.
        /// </summary>
        private static ProblemReportCategoryDto MapCategory(DmsProblemReportCategory category, int userId)
        {
            // The creator receives all four rights whatever the permission rows say.
            var isOwner = category.CreatedByUserId == userId;
            // Only the first "User" row for this id is used. HasCategoryRight instead checks every
            // matching row with Any, so when duplicate rows exist the two can give different
            // answers. Rows of other principal types never grant rights here, but they are still
            // listed in Permissions.
            var permission = category.DmsProblemReportCategoryPermissions.FirstOrDefault(p => p.PrincipalType == "User" && p.PrincipalId == userId);
            // Soft-deleted metadata fields are excluded and the rest are sorted by SortOrder.
            // Alerts are sorted by DisplayName and include inactive ones. Permissions keep their
            // collection order.
            return new ProblemReportCategoryDto
            {
                Id = category.Id,
                UnitId = category.UnitId,
                Name = category.Name,
                Icon = category.Icon,
                Color = category.Color,
                Description = category.Description,
                SortOrder = category.SortOrder,
                IsActive = category.IsActive,
                IsPublicFormEnabled = category.IsPublicFormEnabled,
                IsPublicMapEnabled = category.IsPublicMapEnabled,
                AskLocation = category.AskLocation,
                AllowGpsLocation = category.AllowGpsLocation,
                AllowMapPin = category.AllowMapPin,
                AllowPhotos = category.AllowPhotos,
                PublicMapMonths = category.PublicMapMonths,
                DefaultMapArea = category.DefaultMapArea,
                DefaultMapLatitude = category.DefaultMapLatitude,
                DefaultMapLongitude = category.DefaultMapLongitude,
                DefaultMapZoom = category.DefaultMapZoom,
                EmbedKey = category.EmbedKey,
                CreatedAt = category.CreatedAt,
                CreatedByUserId = category.CreatedByUserId,
                UpdatedAt = category.UpdatedAt,
                UpdatedByUserId = category.UpdatedByUserId,
                Rights = new ProblemReportCategoryRightsDto
                {
                    CanView = isOwner || (permission?.CanView ?? false),
                    CanEdit = isOwner || (permission?.CanEdit ?? false),
                    CanResolve = isOwner || (permission?.CanResolve ?? false),
                    CanManageCategory = isOwner || (permission?.CanManageCategory ?? false)
                },
                Metadata = category.DmsProblemReportCategoryMetadata.Where(m => !m.IsDeleted).OrderBy(m => m.SortOrder).Select(MapMetadata).ToList(),
                Alerts = category.DmsProblemReportCategoryAlerts.OrderBy(a => a.DisplayName).Select(MapAlert).ToList(),
                Permissions = category.DmsProblemReportCategoryPermissions.Select(MapPermission).ToList()
            };
        }

        /// <summary>
        /// The public projection leaves out audit fields, rights, alerts, permissions, the embed
        /// key, the sort and active flags and the public-map settings. Metadata is limited to
        /// fields that are both not deleted and marked public.
        /// </summary>
        private static PublicProblemReportCategoryDto MapPublicCategory(DmsProblemReportCategory category)
        {
            return new PublicProblemReportCategoryDto
            {
                Id = category.Id,
                UnitId = category.UnitId,
                Name = category.Name,
                Icon = category.Icon,
                Color = category.Color,
                Description = category.Description,
                AskLocation = category.AskLocation,
                AllowGpsLocation = category.AllowGpsLocation,
                AllowMapPin = category.AllowMapPin,
                AllowPhotos = category.AllowPhotos,
                DefaultMapArea = category.DefaultMapArea,
                DefaultMapLatitude = category.DefaultMapLatitude,
                DefaultMapLongitude = category.DefaultMapLongitude,
                DefaultMapZoom = category.DefaultMapZoom,
                Metadata = category.DmsProblemReportCategoryMetadata.Where(m => !m.IsDeleted && m.IsPublic).OrderBy(m => m.SortOrder).Select(MapMetadata).ToList()
            };
        }

        /// <summary>
        /// Soft-deleted photos are excluded and the rest are listed newest first. Metadata values
        /// are copied unfiltered in their stored order. Resolution stays null when the report has
        /// none, and the category becomes a summary, so the category reference must be loaded.
        /// </summary>
        private static ProblemReportDto MapReport(DmsProblemReport report)
        {
            return new ProblemReportDto
            {
                Id = report.Id,
                ProblemReportCategoryId = report.ProblemReportCategoryId,
                Code = report.Code,
                RegistrationNumber = report.RegistrationNumber,
                Title = report.Title,
                Description = report.Description,
                ReporterName = report.ReporterName,
                ReporterEmail = report.ReporterEmail,
                ReporterPhone = report.ReporterPhone,
                Address = report.Address,
                Latitude = report.Latitude,
                Longitude = report.Longitude,
                LocationSource = report.LocationSource,
                Status = report.Status,
                SubmittedAt = report.SubmittedAt,
                EmailValidatedAt = report.EmailValidatedAt,
                Category = MapCategorySummary(report.ProblemReportCategory),
                MetadataValues = report.DmsProblemReportMetadataValues.Select(MapMetadataValue).ToList(),
                Photos = report.DmsProblemReportPhotos.Where(p => !p.IsDeleted).OrderByDescending(p => p.CreatedAt).Select(MapPhoto).ToList(),
                Resolution = report.DmsProblemReportResolution == null ? null : MapResolution(report.DmsProblemReportResolution)
            };
        }

        /// <summary>
        /// Carries only the five identity and display fields needed to label a report.
        /// </summary>
        private static ProblemReportCategorySummaryDto MapCategorySummary(DmsProblemReportCategory category)
        {
            return new ProblemReportCategorySummaryDto { Id = category.Id, UnitId = category.UnitId, Name = category.Name, Icon = category.Icon, Color = category.Color };
        }

        /// <summary>
        /// The options and validation JSON are passed through as raw strings, not parsed or
        /// checked.
        /// </summary>
        private static ProblemReportCategoryMetadataDto MapMetadata(DmsProblemReportCategoryMetadatum metadata)
        {
            return new ProblemReportCategoryMetadataDto
            {
                Id = metadata.Id, Label = metadata.Label, FieldKey = metadata.FieldKey, FieldType = metadata.FieldType, Placeholder = metadata.Placeholder,
                HelpText = metadata.HelpText, OptionsJson = metadata.OptionsJson, ValidationJson = metadata.ValidationJson, IsRequired = metadata.IsRequired,
                IsPublic = metadata.IsPublic, SortOrder = metadata.SortOrder
            };
        }

        /// <summary>
        /// The channel string and IsActive are copied unchanged, so filtering by channel or
        /// activity is left to the caller.
        /// </summary>
        private static ProblemReportCategoryAlertDto MapAlert(DmsProblemReportCategoryAlert alert)
        {
            return new ProblemReportCategoryAlertDto { Id = alert.Id, DisplayName = alert.DisplayName, Email = alert.Email, Phone = alert.Phone, AlertChannel = alert.AlertChannel, IsActive = alert.IsActive };
        }

        private static ProblemReportCategoryPermissionDto MapPermission(DmsProblemReportCategoryPermission permission)
        {
            return new ProblemReportCategoryPermissionDto { Id = permission.Id, PrincipalType = permission.PrincipalType, PrincipalId = permission.PrincipalId, CanView = permission.CanView, CanEdit = permission.CanEdit, CanResolve = permission.CanResolve, CanManageCategory = permission.CanManageCategory };
        }

        private static ProblemReportMetadataValueDto MapMetadataValue(DmsProblemReportMetadataValue value)
        {
            return new ProblemReportMetadataValueDto { Id = value.Id, ProblemReportCategoryMetadataId = value.ProblemReportCategoryMetadataId, FieldKey = value.FieldKey, Label = value.Label, FieldType = value.FieldType, ValueText = value.ValueText, ValueNumber = value.ValueNumber, ValueDate = value.ValueDate };
        }

        /// <summary>
        /// IsPublic is copied but not used to filter, so public and private photos are both
        /// returned.
        /// </summary>
        private static ProblemReportPhotoDto MapPhoto(DmsProblemReportPhoto photo)
        {
            return new ProblemReportPhotoDto { Id = photo.Id, FileName = photo.FileName, ContentType = photo.ContentType, FileSize = photo.FileSize, FileUrl = photo.FileUrl, IsPublic = photo.IsPublic, CreatedAt = photo.CreatedAt };
        }

        private static ProblemReportResolutionDto MapResolution(DmsProblemReportResolution resolution)
        {
            return new ProblemReportResolutionDto { Id = resolution.Id, ResolutionText = resolution.ResolutionText, ResolvedByUserId = resolution.ResolvedByUserId, ResolvedByName = resolution.ResolvedByName, ResolvedAt = resolution.ResolvedAt };
        }

        /// <summary>
        /// The creator passes without the predicate being evaluated. Anyone else needs at least one
        /// "User" row with their id for which the predicate, for example p =&gt; p.CanEdit, returns
        /// true.
        /// </summary>
        private static bool HasCategoryRight(DmsProblemReportCategory category, int userId, Func<DmsProblemReportCategoryPermission, bool> predicate)
        {
            return category.CreatedByUserId == userId || category.DmsProblemReportCategoryPermissions.Any(p => p.PrincipalType == "User" && p.PrincipalId == userId && predicate(p));
        }

        /// <summary>
        /// When bypass is true, all checks are skipped. Otherwise it returns silently on success
        /// and throws UnauthorizedAccessException with a fixed message when the user lacks the
        /// right.
        /// </summary>
        private static void EnsureCategoryRight(DmsProblemReportCategory category, int userId, bool bypass, Func<DmsProblemReportCategoryPermission, bool> predicate)
        {
            if (bypass || HasCategoryRight(category, userId, predicate)) return;
            throw new UnauthorizedAccessException("Nu aveti drepturi pentru aceasta categorie de sesizari.");
        }
    }
}
