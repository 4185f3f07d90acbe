/*
 * Supports saved but not yet submitted online-form drafts, here called pending forms, and the DMS
 * files linked to them. A draft is found by unit, category and order id, and is served only while
 * it is not submitted and not expired. Its signed main file and its attachments are read back from
 * blob storage through their DMS file-folder rows. Cloning a file-folder reads the source blob
 * into memory, then re-uploads it through the public upload path into a target folder. Emails go
 * out as SendGrid messages through the messaging service: one with a resume link, one confirming
 * registration. Smaller helpers cover business-day dates, resume URLs, file matching and a config
 * lookup, and all of them share _dmsDB, _azureBlobService and _configuration.
 */
using LandeLor.Models.DocumentManageement;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        /// <summary>Copies a DMS file folder into the target folder (and unit) and returns the NEW FileFolderId.</summary>
        private async Task<int> CloneFileFolderToTargetFolderAsync(int sourceFileFolderId, int targetFolderId, int categoryId)
        {
            // Reads the target folder without tracking only to learn its unit. A missing folder
            // and a folder with UnitId 0 both end in the same exception, before any blob is read.
            var targetFolder = await _dmsDB.DmsFilesFolders.AsNoTracking().FirstOrDefaultAsync(f => f.Id == targetFolderId);
            var unitId = targetFolder?.UnitId ?? 0;
            if (unitId == 0) throw new Exception("Target folder unit invalid.");

            // Passes the unit of the target folder, not of the source, so the copy is stored under
            // the target folder's unit.
            return await CloneOneFileFolderAsync(sourceFileFolderId, targetFolderId, unitId, categoryId);
        }

        private async Task<int> CloneOneFileFolderAsync(int sourceFileFolderId, int targetFolderId, int unitId, int categoryId)
        {
            // Loads the File navigation so that Url, Name and Type are available for the checks
            // and the download below.
            var source = await _dmsDB.DmsFilesFolders.Include(ff => ff.File).FirstOrDefaultAsync(ff => ff.Id == sourceFileFolderId);
            // Each failed precondition throws its own message code, so a caller can tell a missing
            // row, a missing file and a blank URL apart.
            if (source == null) throw new Exception("SOURCE_FILEFOLDER_NOT_FOUND");
            if (source.File == null) throw new Exception("SOURCE_FILE_NOT_FOUND");
            if (string.IsNullOrWhiteSpace(source.File.Url)) throw new Exception("SOURCE_FILE_URL_MISSING");

            // Reads the whole blob into memory; the clone is a byte copy, not a link to the source
            // blob.
            var bytes = await _azureBlobService.ReadBlobInByteArray(source.File.Url);

            // Wraps the bytes in a DTO that behaves like an uploaded file, so the public upload
            // routine can be reused. A null type becomes a generic binary type, a null name
            // becomes "file", and null bytes give Length 0.
            var dto = new FormFileLikeDTO
            {
                FileBytes = bytes,
                ContentType = source.File.Type ?? "application/octet-stream",
                FileName = source.File.Name ?? "file",
                Name = source.File.Name ?? "file",
                Length = bytes?.Length ?? 0,
                Exists = true,
            };

            // Uploads exactly one file. Item2 of the result is read as the new FileFolderId, and a
            // null there is treated as a failed upload and raised as an exception. The source row
            // is left unchanged.
            var result = await _publicDocumentManagementService.UploadFilesToAzureForPublicAsync(targetFolderId, unitId, new List<FormFileLikeDTO> { dto }, categoryId, null);
            int? newFileFolderId = result.Item2;
            if (newFileFolderId == null) throw new Exception("CLONE_UPLOAD_FAILED");
            return newFileFolderId.Value;
        }

        /// <summary>
        /// Matches files by size and trimmed name, ignoring case; content is not compared. For
        /// example, an incoming "Cerere.PDF " of 1024 bytes matches a stored "cerere.pdf" with Size
        /// 1024. A null Size counts as 0, and a null argument never matches.
        /// </summary>
        private static bool SameFile(IFormFile incoming, DmsFile existingFile)
        {
            if (incoming == null || existingFile == null) return false;
            var incomingName = (incoming.FileName ?? "").Trim();
            var existingName = (existingFile.Name ?? "").Trim();
            return incoming.Length == (existingFile.Size ?? 0) && incomingName.Equals(existingName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tracked query that includes the File; returns null when no row has that id.
        /// </summary>
        private async Task<DmsFilesFolder> LoadFileFolderWithFile(int fileFolderId)
            => await _dmsDB.DmsFilesFolders.Include(ff => ff.File).FirstOrDefaultAsync(ff => ff.Id == fileFolderId);

        /// <summary>
        /// Steps forward one calendar day at a time and counts only Monday to Friday, so the start
        /// day itself is never counted. Friday plus 1 gives Monday, and Friday plus 3 gives
        /// Wednesday. Zero or a negative count returns start unchanged. The time of day is kept,
        /// and holidays are not skipped.
        /// </summary>
        private static DateTime AddBusinessDays(DateTime start, int businessDays)
        {
            if (businessDays <= 0) return start;
            var result = start;
            var added = 0;
            while (added < businessDays)
            {
                result = result.AddDays(1);
                if (result.DayOfWeek != DayOfWeek.Saturday && result.DayOfWeek != DayOfWeek.Sunday) added++;
            }
            return result;
        }

        private string BuildResumeUrl(int categoryId, string orderId, string clientBaseUrl)
        {
            // Chooses the base URL in this order: the argument, then configuration, then a fixed
            // fallback. Trailing slashes are trimmed so the path never gets a double slash.
            var baseUrl = (clientBaseUrl ?? "").Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                baseUrl = (_configuration["AppSettings:ClientPublicBaseUrl"] ?? "").Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                baseUrl = "https://client.example.ro";
            return $"{baseUrl}/#/template?categoryId={categoryId}&orderId={Uri.EscapeDataString(orderId)}&resume=1";
        }

        // --- Hangfire support ---

        [Hangfire.AutomaticRetryAttribute(Attempts = 3)]
        public async Task SendRegistrationConfirmationAsync(string recipientEmail, string registrationNumber, string statusUrl)
        {
            // The number and link are HTML-encoded only for the HTML body; the subject and
            // plain-text body use the raw values.
            var safeNumber = WebUtility.HtmlEncode(registrationNumber);
            var safeLink = WebUtility.HtmlEncode(statusUrl);
            
            var msg = new SendGridMessage();
            // The sender address and display name come from configuration, with fixed fallbacks
            // when a key is absent.
            msg.SetFrom(new EmailAddress(_configuration["AppSettings:Email:FromAddress"] ?? "noreply@docs.example", _configuration["AppSettings:Email:FromName"] ?? "Management documente"));
            msg.AddTo(recipientEmail);
            msg.SetSubject("Confirmare înregistrare document – " + registrationNumber);
            // The plain-text part is for mail clients that do not render the HTML alternative
            // added next.
            msg.AddContent(SendGrid.MimeType.Text, $"Documentul dumneavoastră a fost înregistrat cu numărul {registrationNumber}.\n\nVerificați statusul documentului: {statusUrl}\nIntroduceți numărul de înregistrare și CNP-ul petentului.");
            msg.AddContent(SendGrid.MimeType.Html, $@"<html><body style='margin:0;background:#f5f4fa;font-family:Segoe UI,Arial,sans-serif;padding:24px'>
                <div style='max-width:580px;margin:auto;background:#fff;border:1px solid #e9e5f1;border-radius:18px;overflow:hidden'>
                  <div style='padding:24px;background:#faf7ff;border-bottom:1px solid #eee8f6'><h2 style='margin:0;color:#273248;font-size:21px'>Document înregistrat cu succes</h2></div>
                  <div style='padding:24px;color:#596276;font-size:14px;line-height:1.7'>
                    <p style='margin-top:0'>Am primit documentul dumneavoastră și l-am înregistrat în registratură.</p>
                    <div style='padding:18px;background:#f7f4fc;border-radius:12px;text-align:center'>Număr de înregistrare<br><strong style='font-size:20px;color:#7956b5'>{safeNumber}</strong></div>
                    <p>Puteți verifica starea documentului folosind numărul de înregistrare și CNP-ul petentului.</p>
                    <a href='{safeLink}' style='display:inline-block;background:#7956b5;color:#fff;text-decoration:none;padding:12px 18px;border-radius:10px;font-weight:600'>Verifică statusul documentului</a>
                  </div>
                  <div style='padding:16px 24px;border-top:1px solid #eee8f6;font-size:12px;color:#8a8fa0'>Acest email a fost generat automat. Vă rugăm să nu răspundeți.</div>
                </div></body></html>");
            // Any exception is left to propagate, which lets the Hangfire retry attribute (3
            // attempts) run the whole method again.
            await _messagingService.SendEmail(msg);
        }

        /// <summary>
        /// Sends the resume link as a plain-text and HTML pair. The HTML uses nested tables with
        /// inline styles, and the link is HTML-encoded wherever it appears in markup. Failures
        /// propagate to the caller; this method carries no retry attribute.
        /// </summary>
        private async Task SendResumeEmailAsync(string toEmail, string resumeUrl)
        {
            var fromEmail = _configuration["AppSettings:Email:FromAddress"] ?? "no-reply@dms.local";
            var fromName = _configuration["AppSettings:Email:FromName"] ?? "Management documente";
            var subject = "Continuați completarea formularului online";
            var textBody = $"Aveți în lucru completarea unui formular online.\nPuteți continua de unde ați rămas accesând linkul:\n{resumeUrl}\n";
            var htmlBody = $@"
            <!DOCTYPE html>
            <html>
            <head>
              <meta charset='UTF-8'>
              <meta name='viewport' content='width=device-width, initial-scale=1.0'>
            </head>
            <body style='margin:0; padding:0; background-color:#f4f6f8; font-family:Segoe UI, Roboto, Arial, sans-serif;'>
              <table width='100%' cellpadding='0' cellspacing='0' style='background-color:#f4f6f8; padding:24px 0;'>
                <tr>
                  <td align='center'>
                    <table width='100%' cellpadding='0' cellspacing='0' style='max-width:560px; background-color:#ffffff; border-radius:8px; box-shadow:0 4px 12px rgba(0,0,0,0.08);'>

                      <!-- Header -->
                      <tr>
                        <td style='padding:20px 24px; border-bottom:1px solid #e6e8eb;'>
                          <h2 style='margin:0; font-size:20px; color:#1f2937;'>
                            Management documente
                          </h2>
                        </td>
                      </tr>

                      <!-- Content -->
                      <tr>
                        <td style='padding:24px; color:#374151; font-size:15px; line-height:1.6;'>
                          <p style='margin-top:0;'>
                            Aveți în lucru completarea unui formular online.
                          </p>

                          <p>
                            Puteți continua exact de unde ați rămas apăsând butonul de mai jos:
                          </p>

                          <!-- Button -->
                          <table cellpadding='0' cellspacing='0' style='margin:24px 0;'>
                            <tr>
                              <td align='center'>
                                <a href='{WebUtility.HtmlEncode(resumeUrl)}'
                                   style='display:inline-block;
                                          padding:12px 24px;
                                          background-color:#2563eb;
                                          color:#ffffff;
                                          text-decoration:none;
                                          border-radius:6px;
                                          font-weight:600;
                                          font-size:15px;'>
                                  Continuă completarea formularului
                                </a>
                              </td>
                            </tr>
                          </table>

                          <p style='font-size:13px; color:#6b7280;'>
                            Dacă butonul nu funcționează, copiați și deschideți manual acest link:
                            <br>
                            <a href='{WebUtility.HtmlEncode(resumeUrl)}' style='color:#2563eb; word-break:break-all;'>
                              {WebUtility.HtmlEncode(resumeUrl)}
                            </a>
                          </p>
                        </td>
                      </tr>

                      <!-- Footer -->
                      <tr>
                        <td style='padding:16px 24px; background-color:#f9fafb; border-top:1px solid #e6e8eb; font-size:12px; color:#6b7280;'>
                          Acest email a fost generat automat. Vă rugăm să nu răspundeți.
                        </td>
                      </tr>

                    </table>
                  </td>
                </tr>
              </table>
            </body>
            </html>";

            // Both content parts are added to one message, so recipients receive a single email
            // with text and HTML alternatives.
            var msg = new SendGridMessage();
            msg.SetFrom(new EmailAddress(fromEmail, fromName));
            msg.AddTo(toEmail);
            msg.SetSubject(subject);
            msg.AddContent(SendGrid.MimeType.Text, textBody);
            msg.AddContent(SendGrid.MimeType.Html, htmlBody);

            await _messagingService.SendEmail(msg);
        }

        /// <summary>
        /// Returns null when the trimmed orderId is blank, when no draft matches, when it is
        /// already submitted, or when it has expired. A null ExpiresAt means the draft never
        /// expires.
        /// </summary>
        public async Task<OnlineFormPendingDto> GetPendingAsync(int categoryId, int unitId, string orderId)
        {
            orderId = (orderId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(orderId)) return null;

            // The current time comes from OraRomaniei, so ExpiresAt has to be stored in the same
            // time base for the expiry test to hold.
            var now = OraRomaniei();
            var p = await _dmsDB.DmsOnlineFormPendings
                .Include(x => x.DmsOnlineFormPendingAttachments)
                .FirstOrDefaultAsync(x => x.UnitId == unitId && x.CategoryId == categoryId && x.OrderId == orderId);
            if (p == null) return null;
            if (p.SubmittedAt != null) return null;
            // An ExpiresAt exactly equal to now already counts as expired.
            if (p.ExpiresAt.HasValue && p.ExpiresAt.Value <= now) return null;

            // A null ValuesJson is returned as "{}" so callers always get a JSON object.
            // HasSignedFile is true only when TempMainFileFolderId is greater than 0.
            var dto = new OnlineFormPendingDto
            {
                CategoryId = p.CategoryId, OrderId = p.OrderId, FilledHtml = p.FilledHtml,
                ValuesJson = p.ValuesJson ?? "{}", VerificationMethod = p.VerificationMethod, VerificationTarget = p.VerificationTarget,
                PetentFullName = p.PetentFullName, PetentEmail = p.PetentEmail, PetentPhone = p.PetentPhone,
                PetentContactCnp = p.PetentContactCnp, ResumeUrl = p.ResumeUrl,
                HasSignedFile = (p.TempMainFileFolderId ?? 0) > 0
            };
            // Runs one file-folder query per attachment. If the row or its file is gone, the
            // attachment is still listed, with a null FileName.
            foreach (var a in (p.DmsOnlineFormPendingAttachments ?? new List<DmsOnlineFormPendingAttachment>()))
            {
                var ff = await _dmsDB.DmsFilesFolders.Include(z => z.File).FirstOrDefaultAsync(z => z.Id == a.TempFileFolderId);
                dto.Attachments.Add(new PendingAttachmentInfo { CategoryId = a.CategoryId, TempFileFolderId = a.TempFileFolderId, FileName = ff?.File?.Name });
            }
            return dto;
        }

        /// <summary>
        /// Applies the same draft checks as GetPendingAsync and also needs a positive
        /// TempMainFileFolderId. Every failure returns a null tuple rather than throwing.
        /// </summary>
        public async Task<(byte[] Bytes, string FileName, string ContentType)?> DownloadPendingSignedAsync(int categoryId, int unitId, string orderId)
        {
            orderId = (orderId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(orderId)) return null;

            var now = OraRomaniei();
            var p = await _dmsDB.DmsOnlineFormPendings.AsNoTracking()
                .FirstOrDefaultAsync(x => x.UnitId == unitId && x.CategoryId == categoryId && x.OrderId == orderId);
            if (p == null) return null;
            if (p.SubmittedAt != null) return null;
            if (p.ExpiresAt.HasValue && p.ExpiresAt.Value <= now) return null;
            if (!p.TempMainFileFolderId.HasValue || p.TempMainFileFolderId.Value <= 0) return null;

            var ff = await _dmsDB.DmsFilesFolders.AsNoTracking().Include(z => z.File).FirstOrDefaultAsync(z => z.Id == p.TempMainFileFolderId.Value);
            // Returns null when the file-folder row or its file is missing, or its URL is blank;
            // the blob is read only after these checks.
            if (ff?.File == null || string.IsNullOrWhiteSpace(ff.File.Url)) return null;
            var bytes = await _azureBlobService.ReadBlobInByteArray(ff.File.Url);
            // A null stored name falls back to a fixed PDF file name, and a null type falls back
            // to a generic binary content type.
            var name = ff.File.Name ?? ("formular-semnat.pdf");
            var ct = ff.File.Type ?? "application/octet-stream";
            return (bytes, name, ct);
        }

        /// <summary>
        /// Rejects a non-positive tempFileFolderId before touching the database, then applies the
        /// usual draft checks.
        /// </summary>
        public async Task<(byte[] Bytes, string FileName, string ContentType)?> DownloadPendingAttachmentAsync(int categoryId, int unitId, string orderId, int tempFileFolderId)
        {
            orderId = (orderId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(orderId) || tempFileFolderId <= 0) return null;

            var now = OraRomaniei();
            var p = await _dmsDB.DmsOnlineFormPendings.AsNoTracking().Include(x => x.DmsOnlineFormPendingAttachments)
                .FirstOrDefaultAsync(x => x.UnitId == unitId && x.CategoryId == categoryId && x.OrderId == orderId);
            if (p == null) return null;
            if (p.SubmittedAt != null) return null;
            if (p.ExpiresAt.HasValue && p.ExpiresAt.Value <= now) return null;

            // The requested id must belong to this draft's own attachment list. An id linked to
            // another draft, or to none, returns null even if the file exists.
            bool ok = (p.DmsOnlineFormPendingAttachments ?? new List<DmsOnlineFormPendingAttachment>()).Any(a => a.TempFileFolderId == tempFileFolderId);
            if (!ok) return null;

            var ff = await _dmsDB.DmsFilesFolders.AsNoTracking().Include(z => z.File).FirstOrDefaultAsync(z => z.Id == tempFileFolderId);
            if (ff?.File == null || string.IsNullOrWhiteSpace(ff.File.Url)) return null;
            var bytes = await _azureBlobService.ReadBlobInByteArray(ff.File.Url);
            var name = ff.File.Name ?? "attachment";
            var ct = ff.File.Type ?? "application/octet-stream";
            return (bytes, name, ct);
        }

        /// <summary>
        /// Looks for a unit-specific key first, for example
        /// AppSettings:OnlineForms:Units:7:PaymentProofCategoryId for unit 7, then falls back to
        /// the global key. A missing or non-numeric value yields 0.
        /// </summary>
        private int PaymentProofCategoryId(int unitId)
        {
            var s = _configuration[$"AppSettings:OnlineForms:Units:{unitId}:PaymentProofCategoryId"]
                    ?? _configuration["AppSettings:OnlineForms:PaymentProofCategoryId"];
            return int.TryParse(s, out var cid) ? cid : 0;
        }
    }
}
