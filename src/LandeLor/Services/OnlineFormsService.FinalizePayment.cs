/*
 * Saves or refreshes a pending online-form submission, keyed by unit, category and order id,
 * before payment starts. It stores the form values, the petitioner's details and any uploaded
 * files in a per-order temporary folder. Everything runs in one database transaction: the order id
 * is passed to LockOnlinePaymentAsync, then an existing payment record for it makes the call fail,
 * and an existing pending row with its attachment rows is reused. Files identical to stored ones
 * are kept, while changed ones are marked deleted and uploaded again. Any exception rolls the
 * transaction back and is rethrown.
 */
using LandeLor.Models.DocumentManageement;
using Azure.Core;
using DevExtreme.AspNet.Data;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Security.Claims;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using System.Linq;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        /// <summary>
        /// Preconditions are a non-null request, a non-blank OrderId and ValuesJson, and an
        /// existing category. The unit check comes after the early return, so a category with no
        /// unit still returns quietly when it needs no payment and no email is given.
        /// </summary>
        public async Task FinalizePaymentAsync(int categoryId, FinalizeOnlinePaymentRequest req, int? userId)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));

            var orderId = (req.OrderId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(orderId)) throw new Exception("OrderId lipsă.");

            var resumeUrl = (req.ResumeUrl ?? "").Trim();

            if (string.IsNullOrWhiteSpace(req.ValuesJson)) throw new Exception("ValuesJson lipsă.");

            var category = await _dmsDB.DmsCategories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == categoryId);
            if (category == null) throw new Exception("Categoria nu există.");

            // UnitId null becomes 0 here, and 0 is rejected further down, after the early return.
            int unitId = category.UnitId ?? 0;
            var ts = OraRomaniei();
            int draftRetentionDays = category.OnlineFormDraftRetentionDays ?? 0;

            // With positive retention days the draft expires that many business days after ts (3
            // days gives AddBusinessDays(ts, 3)); with 0, null or negative days it expires 12
            // hours after ts.
            DateTime? expiresAt = (draftRetentionDays > 0)
                ? AddBusinessDays(ts, draftRetentionDays)
                : ts.AddHours(12);

            var requiresPayment = category.OnlineFormRequiresPayment ?? false;
            var petentEmail = (req.PetentEmail ?? "").Trim();

            // Returns without writing anything when the form is free and no email was given.
            if (!requiresPayment && string.IsNullOrWhiteSpace(petentEmail)) return;

            var hasMainFile = req.SignedFile != null && req.SignedFile.Length > 0;

            // Null entries and zero-length files do not count, so a list of only empty files
            // leaves hasAttachments false.
            var hasAttachments = req.Attachments?.Any(a => a != null && a.Length > 0) == true;

            bool needsTempFile = hasMainFile | hasAttachments;

            if (unitId == 0) throw new Exception("Categoria nu are unitate asociată.");

            int petentId = userId ?? 0;

            // The pending row, attachment rows and soft-deletes below all commit or roll back
            // together.
            await using var tx = await _dmsDB.Instance.Database.BeginTransactionAsync();

            try
            {
                // The lock is taken before the payment and pending lookups, so both reads run
                // after it inside the transaction.
                await LockOnlinePaymentAsync(orderId);

                var payment = await PaymentRecords.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.OrderId == orderId);

                // Any existing payment for this order id stops the call. A payment for another
                // unit or category gets "OrderId invalid."; a matching one gets
                // PAYMENT_ALREADY_STARTED.
                if (payment != null)
                {
                    if (payment.UnitId != unitId || payment.CategoryId != categoryId)
                        throw new InvalidOperationException("OrderId invalid.");

                    throw new InvalidOperationException("PAYMENT_ALREADY_STARTED");
                }

                // Tracked, unlike the payment query, so the field changes made below are saved by
                // SaveChangesAsync. Attachments are included so uploads can be compared per
                // category.
                var pending = await _dmsDB.DmsOnlineFormPendings
                    .Include(x => x.DmsOnlineFormPendingAttachments)
                    .FirstOrDefaultAsync(x =>
                        x.UnitId == unitId &&
                        x.CategoryId == categoryId &&
                        x.OrderId == orderId);

                // A locked pending row refuses any change; an unlocked one is reset to unlocked
                // further down.
                if (pending?.IsLocked == true) throw new Exception("PENDING_LOCKED");

                bool isNew = (pending == null);
                int mainTempRootId = pending?.TempRootFolderId ?? 0;
                int? mainTempFileFolderId = pending?.TempMainFileFolderId;
                var extraFilesToLink = new List<(int tempFileFolderId, int catId)>();

                // The folder chain System / OnlineFormsPending / orderId is built even with no
                // files when the pending row is new, because TEMP_ROOT_REQUIRED below needs a root
                // id for every new row.
                if (needsTempFile || isNew)
                {
                    var pendingRoot = await _publicDocumentManagementService
                        .GetOrCreateFolderForPublicAsync(unitId, "System", null);

                    var pendingContainer = await _publicDocumentManagementService
                        .GetOrCreateFolderForPublicAsync(unitId, "OnlineFormsPending", pendingRoot.Id);

                    var pendingOrder = await _publicDocumentManagementService
                        .GetOrCreateFolderForPublicAsync(unitId, orderId, pendingContainer.Id);

                    var mainTemp = pendingOrder;
                    if (mainTemp == null || mainTemp.Id <= 0) throw new Exception("TEMP_FOLDER_CREATE_FAILED");

                    mainTempRootId = mainTemp.Id;

                    if (hasMainFile)
                    {
                        // Reuses the stored main file when SameFile says the upload matches.
                        // Otherwise the old file-folder entry is soft-deleted and saved before the
                        // new file is uploaded through the public service.
                        if (pending?.TempMainFileFolderId != null && pending.TempMainFileFolderId > 0)
                        {
                            var existingMainFfResult = await LoadFileFolderWithFile(pending.TempMainFileFolderId.Value);
                            var existingMainFf = existingMainFfResult;

                            if (existingMainFf?.File != null && SameFile(req.SignedFile, existingMainFf.File))
                            {
                                mainTempFileFolderId = pending.TempMainFileFolderId.Value;
                            }
                            else
                            {
                                if (existingMainFf != null)
                                {
                                    existingMainFf.DeletedDate = OraRomaniei();

                                    await _dmsDB.Instance.SaveChangesAsync();
                                }

                                var newMainFfId = await _publicDocumentManagementService
                                    .UploadSingleFileToFolderPublicAsync(mainTemp.Id, unitId, req.SignedFile, categoryId);

                                mainTempFileFolderId = newMainFfId;
                            }
                        }
                        else
                        {
                            var mainFfId = await UploadSingleFileToFolder(
                                mainTemp.Id, unitId, req.SignedFile, categoryId);

                            mainTempFileFolderId = mainFfId;
                        }
                    }

                    if (req.Attachments?.Count > 0)
                    {
                        // Attachments and AttachmentCategoryIds are paired by index, so their
                        // counts must match even when some files are empty.
                        if (req.AttachmentCategoryIds == null || req.AttachmentCategoryIds.Count != req.Attachments.Count)
                            throw new Exception("Attachments și AttachmentCategoryIds nu corespund.");

                        // Keeps one file per category, the last non-empty one. Example: [a→5, b→7,
                        // c→5] becomes [c (cat 5), b (cat 7)], in order of each category's first
                        // appearance.
                        var attRows = req.Attachments
                            .Select((f, i) => new { f, catId = req.AttachmentCategoryIds[i] })
                            .Where(x => x.f != null && x.f.Length > 0)
                            .GroupBy(x => x.catId)
                            .Select(g => g.Last())
                            .ToList();

                        foreach (var row in attRows)
                        {
                            var file = row.f;
                            int catId = row.catId;

                            // Matched by category only, so a new upload for a category replaces
                            // whatever was stored for it.
                            var existingOfsAttach = pending?.DmsOnlineFormPendingAttachments?.FirstOrDefault(a => a.CategoryId == catId);

                            if (existingOfsAttach != null)
                            {
                                var existingFf = await LoadFileFolderWithFile(existingOfsAttach.TempFileFolderId);
                                if (existingFf?.File != null && SameFile(file, existingFf.File))
                                {
                                    continue;
                                }

                                if (existingFf != null) existingFf.DeletedDate = OraRomaniei();
                                // The old attachment row is removed and saved at once. The
                                // replacement row is added only after the pending row has an Id.
                                _dmsDB.DmsOnlineFormPendingAttachments.Remove(existingOfsAttach);
                                await _dmsDB.Instance.SaveChangesAsync();
                            }

                            var ffId = await UploadSingleFileToFolder(mainTemp.Id, unitId, file, catId);
                            extraFilesToLink.Add((ffId, catId));
                        }
                    }
                }

                // Guards against a pending row whose temp root would be 0. Root 0 is only possible
                // for an existing row whose stored root is 0 when no files were sent.
                if (mainTempRootId <= 0) throw new Exception("TEMP_ROOT_REQUIRED");

                // New row: blank email and resume URL are stored as null.
                if (pending == null)
                {
                    pending = new DmsOnlineFormPending
                    {
                        UnitId = unitId,
                        CategoryId = categoryId,
                        OrderId = orderId,
                        CreatedAt = ts,
                        IsLocked = false,
                        TempRootFolderId = mainTempRootId,
                        TempMainFileFolderId = mainTempFileFolderId,

                        ValuesJson = req.ValuesJson,
                        FilledHtml = req.FilledHtml,

                        VerificationMethod = req.VerificationMethod,
                        VerificationTarget = req.VerificationTarget,

                        PetentFullName = req.PetentFullName,
                        PetentEmail = string.IsNullOrWhiteSpace(petentEmail) ? null : petentEmail,
                        PetentPhone = req.PetentPhone,
                        PetentContactCnp = req.PetentContactCnp,

                        ResumeUrl = string.IsNullOrWhiteSpace(resumeUrl) ? null : resumeUrl,
                        ExpiresAt = expiresAt
                    };

                    _dmsDB.DmsOnlineFormPendings.Add(pending);
                    await _dmsDB.Instance.SaveChangesAsync();
                }
                else
                {
                    // Folder ids change only when files were sent, and the main file id only when
                    // it is positive, so an update without files keeps the earlier temp file
                    // references.
                    if (needsTempFile)
                    {
                        pending.TempRootFolderId = mainTempRootId;
                        if (mainTempFileFolderId != null && mainTempFileFolderId > 0)
                            pending.TempMainFileFolderId = mainTempFileFolderId;
                    }

                    // Values, HTML, verification and most contact fields are overwritten even with
                    // null. Email and ResumeUrl keep their old values when the new ones are blank.
                    pending.ValuesJson = req.ValuesJson;
                    pending.FilledHtml = req.FilledHtml;

                    pending.VerificationMethod = req.VerificationMethod;
                    pending.VerificationTarget = req.VerificationTarget;

                    pending.PetentFullName = req.PetentFullName;

                    if (!string.IsNullOrWhiteSpace(petentEmail))
                        pending.PetentEmail = petentEmail;

                    pending.PetentPhone = req.PetentPhone;
                    pending.PetentContactCnp = req.PetentContactCnp;

                    if (!string.IsNullOrWhiteSpace(resumeUrl))
                        pending.ResumeUrl = resumeUrl;

                    // Each refresh restarts the draft window: CreatedAt becomes now and ExpiresAt
                    // is recomputed from the category's retention days.
                    pending.IsLocked = false;
                    pending.CreatedAt = ts;
                    pending.ExpiresAt = expiresAt;

                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // pending.Id is valid here because a new row was saved above before this point.
                if (extraFilesToLink.Count > 0)
                {
                    foreach (var (tempFileFolderId, catId) in extraFilesToLink)
                    {
                        _dmsDB.DmsOnlineFormPendingAttachments.Add(new DmsOnlineFormPendingAttachment
                        {
                            PendingId = pending.Id,
                            TempFileFolderId = tempFileFolderId,
                            CategoryId = catId
                        });
                    }
                }

                // Persists the queued attachment rows, then commits everything written in the
                // transaction.
                await _dmsDB.Instance.SaveChangesAsync();
                await tx.CommitAsync();
            }
            catch (Exception)
            {
                // Undoes the database writes of this call and rethrows the original exception
                // unchanged.
                await tx.RollbackAsync();
                throw;
            }
        }
    }

}
