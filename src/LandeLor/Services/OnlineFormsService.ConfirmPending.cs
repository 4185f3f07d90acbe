/*
 * Confirms a paid online form order: it looks up and verifies the order's payment record, claims
 * the matching pending submission by setting its lock flag, then registers the signed main
 * document and starts its workflow inside a database transaction. Attachments and a generated
 * payment-proof document are cloned into the flow's root folder. The pending rows are deleted and
 * the payment record is marked completed in the same commit. One background job per payment effect
 * is enqueued after the commit. A pending already marked submitted returns success without
 * repeating the work.
 */
using LandeLor.Models.DocumentManageement;
using Hangfire;
using Microsoft.AspNetCore.DataProtection; 
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        public async Task<OnlineFormSubmitResultDto> ConfirmPendingAsync(
            int categoryId,
            string orderId,
            int? userId)
        {
            // Null becomes empty and surrounding whitespace is stripped, so " 123 " and "123" find
            // the same payment and pending rows.
            orderId = (orderId ?? "").Trim();
            if (string.IsNullOrEmpty(orderId)) throw new Exception("OrderId lipsă.");

            var cat = await _dmsDB.DmsCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == categoryId);

            if (cat == null) throw new Exception("Categoria nu există.");

            // A category with no unit maps to 0, which is refused just below, so every later
            // lookup is scoped by a real unit.
            int unitId = cat.UnitId ?? 0;
            if (unitId == 0) throw new Exception("Unit invalid.");

            DmsOnlineFormPending? pending = null;
            var releaseLockOnError = false;

            try
            {
                // The payment must match order, unit and category together; an order id recorded
                // under another category ends in PAYMENT_NOT_FOUND.
                var netopiaDb = await PaymentRecords.FirstOrDefaultAsync(x =>
                    x.OrderId == orderId && x.UnitId == unitId && x.CategoryId == categoryId)
                    ?? throw new InvalidOperationException("PAYMENT_NOT_FOUND");

                // Verification runs before the pending is touched, so a failure here leaves
                // releaseLockOnError false and the catch changes nothing; the verified result
                // feeds the payment proof later.
                var netopia = await VerifiedPayment(netopiaDb);


                pending = await _dmsDB.DmsOnlineFormPendings
                    .Include(x => x.DmsOnlineFormPendingAttachments)
                    .FirstOrDefaultAsync(x => x.UnitId == unitId && x.CategoryId == categoryId && x.OrderId == orderId);

                if (pending == null) throw new Exception("PENDING_NOT_FOUND");
                // This early success carries no folder id or registration number.
                if (pending.SubmittedAt != null)
                    return new OnlineFormSubmitResultDto { Success = true };

                // The lock is saved on its own, before the transaction begins, so a later call
                // that reads the saved flag is refused; releaseLockOnError turns true only after
                // that save succeeds.
                if (pending.IsLocked) throw new Exception("PENDING_LOCKED");

                var now = OraRomaniei();
                pending.IsLocked = true;
                await _dmsDB.Instance.SaveChangesAsync();
                releaseLockOnError = true;

                // The registration and the payment's record of it commit together. Inside this
                // transaction the flow start leaves its post-commit job to the payment's
                // "workflow" effect, queued below with the other effects after the commit.
                await using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();

                // A null userId registers the flow with owner 0.
                var ownerUserId = userId ?? 0; 

                var tempMainFolderId = pending.TempMainFileFolderId;
                // A missing or non-positive main folder id is refused before anything is written;
                // the catch then releases the lock.
                if (tempMainFolderId == null || tempMainFolderId.Value <= 0)
                    throw new Exception("PENDING_NOT_SIGNED_YET");

                var valuesIn = JsonSerializer.Deserialize<Dictionary<string, string>>(pending.ValuesJson)
                               ?? new Dictionary<string, string>();

                // Keys are trimmed and matched case-insensitively, blank keys are dropped and null
                // values become empty; for "Name" and " name" the one enumerated later wins.
                var normalizedIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in valuesIn)
                {
                    var k = (kv.Key ?? "").Trim();
                    if (string.IsNullOrEmpty(k)) continue;
                    normalizedIn[k] = kv.Value ?? "";
                }

                // Fields defined for this unit and fields with no unit both apply.
                var fields = await _dmsDB.DmsExtraFields
                    .Where(f => f.CategoryId == categoryId && (f.UnitId == unitId || f.UnitId == null))
                    .ToListAsync();

                await SaveOnlineFormExtraFieldsAsync(
                    fileFolderId: tempMainFolderId.Value,
                    unitId: unitId,
                    categoryId: categoryId,
                    fields: fields,
                    valuesByNormalizedKey: normalizedIn);

                var (petentId, petentRepresentativeId) = await ResolvePetentAsync(
                     categoryId, unitId, normalizedIn, pending.PetentFullName,
                     pending.PetentEmail, pending.PetentPhone, pending.PetentContactCnp);


                // With several active templates the lowest Id is used; an IsDeleted of null counts
                // as not deleted.
                var flowTemplateId = await _dmsDB.DmsFlowTamplates
                   .Where(t => t.CategoryId == categoryId && !t.IsArchived && t.IsDeleted != true)
                   .OrderBy(t => t.Id) 
                   .Select(t => (int?)t.Id)
                   .FirstOrDefaultAsync();

                if (flowTemplateId == null)
                    throw new Exception("Nu există un flux definit pentru categorie.");

                // The petent type is "company" when a representative was resolved, "person" when
                // only a petent id was, and null when there is no petent.
                var flowResult = await _workFlowService.RegisterAndStartFlowAsync(
                    tempMainFolderId.Value,
                    flowTemplateId.Value,
                    ownerUserId,
                    new PetentDataDTO
                    {
                        PetentId = petentId,
                        PetentType = petentId is not null ? (petentRepresentativeId is not null ? "company" : "person") : null,
                        PetentRepresentativeId = petentRepresentativeId
                    }
                );

                var flowRootFolderId = flowResult.FlowRootFileFolderId;

                // Each attachment is copied into the flow root under its own category; a null
                // collection is treated as empty.
                foreach (var a in pending.DmsOnlineFormPendingAttachments ?? new List<DmsOnlineFormPendingAttachment>())
                {
                    await CloneFileFolderToTargetFolderAsync(
                        a.TempFileFolderId,
                        (int)flowRootFolderId,
                        a.CategoryId
                    );
                }

                // The proof category falls back to the form's category when the configured id is
                // non-positive or not a category of this unit, e.g. 0 or another unit's category
                // both give categoryId.
                var proofCatId = PaymentProofCategoryId(unitId);
                if (proofCatId <= 0) proofCatId = categoryId;

                var catExists = await _dmsDB.DmsCategories.AnyAsync(x => x.Id == proofCatId && x.UnitId == unitId);
                if (!catExists) proofCatId = categoryId;

                if (proofCatId > 0)
                {
                    // The proof is created under the pending's temporary root and then cloned into
                    // the flow root under the proof category.
                    var tempProofFolderId = await UploadPaymentProofToFolderAsync(
                        pending.TempRootFolderId,
                        netopia,
                        unitId,
                        categoryId,
                        proofCatId);

                    await CloneFileFolderToTargetFolderAsync(
                        tempProofFolderId,
                        (int)flowRootFolderId,
                        proofCatId
                    );
                }
                else
                {
                    _logger.LogWarning(
                        "PaymentProofCategoryId missing. Payment proof will not be attached for orderId={OrderId}",
                        orderId);
                }

                // Read before the pending is removed so the payment record can keep it.
                var tempRootFolderId = pending.TempRootFolderId;

                // Attachment rows are removed explicitly together with their pending.
                if (pending.DmsOnlineFormPendingAttachments?.Count > 0)
                    _dmsDB.DmsOnlineFormPendingAttachments.RemoveRange(pending.DmsOnlineFormPendingAttachments);

               _dmsDB.DmsOnlineFormPendings.Remove(pending);

                // What the payment's effects read: the order is completed, its flow and the
                // temporary folder they clean up.
                netopiaDb.CompletedAt = DateTime.UtcNow;
                netopiaDb.FlowRootFileFolderId = (int)flowRootFolderId;
                netopiaDb.TempRootFolderId = tempRootFolderId;

                // The deletions and the completed payment record are written in this save and
                // become visible together at the commit.
                await _dmsDB.Instance.SaveChangesAsync();
                await transaction.CommitAsync();

                // Jobs are enqueued only after the commit, one per effect, each given the order id
                // to reload what it needs.
                foreach (var effect in PaymentEffects)
                    BackgroundJob.Enqueue<OnlineFormsService>(service => service.ProcessPaidOnlinePaymentEffectsAsync(orderId, effect));

                // Drops every tracked entity so later use of the same context starts without the
                // entities touched here.
                _dmsDB.Instance.ChangeTracker.Clear();

                return new OnlineFormSubmitResultDto
                {
                    Success = true,
                    FlowRootFileFolderId = (int)flowRootFolderId,
                    RegistrationNumber = flowResult.MainRegisterNumber
                };

            }
            catch (Exception)
            {
                // A failure after this call locked the record releases the lock (the transaction
                // has undone the registration), so the order can be confirmed again. A call that
                // did not take the lock, such as one refused with PENDING_LOCKED, releases nothing.
                if (pending != null && releaseLockOnError)
                {
                    // The flag is cleared on the tracked pending and saved; the original exception
                    // is then rethrown unchanged.
                    pending.IsLocked = false;
                    await _dmsDB.Instance.SaveChangesAsync();
                }
                throw;
            }

        }


    }
}
