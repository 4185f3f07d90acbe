/*
 * Applies one named after-payment effect to a completed online payment, inside a database
 * transaction opened before the payment row is read. Each effect (workflow, email, tax, cleanup)
 * is guarded by its own timestamp, so a repeated call for the same order skips work that is
 * already recorded. Every path that gets past the completion check clears the retry fields, saves
 * and commits.
 */
using System.Security.Cryptography;
using DocumentFormat.OpenXml.Packaging;
using LandeLor.Authenticator;
using SendGrid.Helpers.Mail;
using LandeLor.Helpers;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;
using Newtonsoft.Json;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        public async Task ProcessPaidOnlinePaymentEffectsAsync(string orderId, string effect)
        {
            // Clearing the change tracker makes the following read return database values rather
            // than an entity tracked earlier.
            _dmsDB.Instance.ChangeTracker.Clear();
            await using var tx = await _dmsDB.Instance.Database.BeginTransactionAsync();
            // Runs inside the transaction, so any lock it takes is held until commit or rollback.
            await LockOnlinePaymentAsync(orderId);
            var payment = await PaymentRecords.FirstOrDefaultAsync(x => x.OrderId == orderId);
            // An unknown order or an unfinished payment returns here, and disposing the
            // uncommitted transaction rolls it back.
            if (payment?.CompletedAt is null) return;
            // Computed for every effect, but only the email and tax branches use the result.
            var newStatus = await VerifiedPayment(payment, null);
            // An effect string with no matching case changes nothing except the retry fields
            // cleared below.
            switch (effect)
            {
                case "workflow":
                    if (payment.WorkflowProcessedAt == null)
                    {
                        await _workFlowService.ProcessPaidOnlineFormFlowAsync(payment.FlowRootFileFolderId.Value);
                        // Stamped only after the workflow call returns, so an exception leaves the
                        // field null for a later retry.
                        payment.WorkflowProcessedAt = DateTime.UtcNow;
                    }
                    break;
                case "email":
                    if (payment.EmailSentAt == null && !string.IsNullOrWhiteSpace(payment.Email))
                    {
                        var from = _configuration["AppSettings:Email:FromAddress"] ?? "no-reply@dms.local";
                        var documentsLink = DocumentStatusLinks.ForUnit(payment.UnitId, _configuration, _httpContextAccessor);
                        var unitInfoDto = await _authDirectory.GetUnitInfoAsync(payment.UnitId);
                        var unit = unitInfoDto;
                        var category = await _dmsDB.DmsCategories.AsNoTracking().Where(x => x.Id == payment.CategoryId && x.UnitId == payment.UnitId).Select(x => x.Name).FirstOrDefaultAsync();
                        var type = category;
                        var (text, html) = OnlineFormsService.BuildPaymentConfirmationEmail(payment, newStatus, unit?.Name ?? "DMS", type ?? "Formular online", documentsLink);
                        var msg = MailHelper.CreateSingleEmail(new EmailAddress(from, _configuration["AppSettings:Email:FromName"] ?? "Management documente"), new EmailAddress(payment.Email), "Confirmare plată formular online", text, html);
                        // The proof PDF is built from the verified status and attached
                        // base64-encoded.
                        var proof = await CreatePaymentProofAsync(newStatus, payment.UnitId, payment.CategoryId);
                        msg.AddAttachment(proof.fileName, Convert.ToBase64String(proof.content), "application/pdf");
                        await _messagingService.SendEmail(msg);
                        // Set after sending, so a failed send leaves EmailSentAt null.
                        payment.EmailSentAt = DateTime.UtcNow;
                    }
                    break;
                case "tax":
                    if (payment.TaxCode != null && payment.TaxSyncedAt == null)
                    {
                        // TaxSyncedAt is stamped only when Confirm returns true; false leaves it
                        // null so a later call tries again.
                        if (await _onlineFormTaxService.Confirm(payment, newStatus))
                            payment.TaxSyncedAt = DateTime.UtcNow;
                    }
                    break;
                case "cleanup":
                    if (payment.TempCleanedAt == null)
                    {
                        // The cleanup timestamp is set even when there is no positive temporary
                        // folder id.
                        if (payment.TempRootFolderId > 0) await CleanUpAsync(payment.TempRootFolderId.Value);
                        payment.TempCleanedAt = DateTime.UtcNow;
                    }
                    break;
            }
            // Cleared whichever branch ran, including one whose guard skipped all work.
            payment.LastError = null;
            payment.NextAttemptAt = null;
            PaymentRecords.Update(payment);
            await _dmsDB.Instance.SaveChangesAsync();
            await tx.CommitAsync();
        }
    }
}
