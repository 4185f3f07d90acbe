/*
 * Runs a cleanup for one unit at most once per day, deletes unpaid online forms that expired
 * without being submitted, and then emails a resume link for each open, unexpired form. A run
 * record is saved in its own transaction first, and if that save fails the whole method stops. The
 * deletion pass and the email pass use the same `now`, so no form falls into both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using DevExpress.XtraRichEdit;
using DevExtreme.AspNet.Data;
using SyviTecDB.Models;
using LandeLor.Interfaces;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SkiaSharp;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Models.Common;
using ZXing;

namespace LandeLor.Services;

public partial class OnlineFormsService : IOnlineFormsService
{
    public async Task CleanupExpiredFormsAsync(int unitId, string clientBaseUrl)
    {
        var today = DateOnly.FromDateTime(OraRomaniei());

        // The run row for this unit and date is committed before any deletion. If saving it throws
        // `DbUpdateException`, the method rolls back and returns without cleaning or emailing.
        using (var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync())
        {
            try
            {
                _dmsDB.DmsOnlineFormsCleanupRuns.Add(new DmsOnlineFormsCleanupRun
                {
                    UnitId = unitId,
                    RunDate = today,
                    CreatedAt = OraRomaniei()
                });

                await _dmsDB.Instance.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (DbUpdateException)
            {
                await transaction.RollbackAsync();
                return;
            }
        }

        var now = OraRomaniei();

        // Forms with an `OrderId` in `PaymentRecords` are excluded here. A form whose `ExpiresAt`
        // equals `now` counts as expired.
        var expired = await _dmsDB.DmsOnlineFormPendings
            .Include(x => x.DmsOnlineFormPendingAttachments)
            .Where(x => x.UnitId == unitId
                        && x.SubmittedAt == null
                        && x.ExpiresAt.HasValue
                        && x.ExpiresAt.Value <= now
                        && !PaymentRecords.Any(payment => payment.OrderId == x.OrderId))
            .ToListAsync();

        var payments = await _authDirectory.GetNetopiaPaymentsAsync(unitId);

        // Only payments flagged `IsPayed` with a non-null `OrderId` protect a form from deletion
        // below.
        var confirmedOrderIds = payments
            .Where(x => x.IsPayed == true && x.OrderId != null)
            .Select(x => x.OrderId)
            .ToHashSet();

        foreach (var pending in expired)
        {
            if (confirmedOrderIds.Contains(pending.OrderId))
                continue;

            // The folder id is read before the row is removed and the tracker is cleared, so
            // `CleanUpAsync` still gets it afterwards.
            var tempRootFolderId = pending.TempRootFolderId;

            if (pending.DmsOnlineFormPendingAttachments?.Count > 0)
                _dmsDB.DmsOnlineFormPendingAttachments.RemoveRange(
                    pending.DmsOnlineFormPendingAttachments);

            _dmsDB.DmsOnlineFormPendings.Remove(pending);

            // Each form is saved and the tracker cleared one at a time. A failure partway through
            // leaves the earlier deletions committed.
            await _dmsDB.Instance.SaveChangesAsync();
            _dmsDB.Instance.ChangeTracker.Clear();

            await CleanUpAsync(tempRootFolderId);
        }

        await _dmsDB.Instance.SaveChangesAsync();

        // `ExpiresAt > now` keeps out every expired form, including any paid one skipped above.
        var pendingWithResumeEmails = await _dmsDB.DmsOnlineFormPendings
            .AsNoTracking()
            .Where(x => x.UnitId == unitId
                        && x.SubmittedAt == null
                        && (!x.ExpiresAt.HasValue || x.ExpiresAt.Value > now)
                        && x.PetentEmail != null
                        && x.PetentEmail != "")
            .ToListAsync();

        foreach (var pending in pendingWithResumeEmails)
        {
            var toEmail = (pending.PetentEmail ?? "").Trim();
            if (string.IsNullOrWhiteSpace(toEmail))
                continue;

            // A stored `ResumeUrl` takes precedence. A new one is built only when none is stored.
            var resumeUrl = !string.IsNullOrWhiteSpace(pending.ResumeUrl)
                ? pending.ResumeUrl!
                : BuildResumeUrl(pending.CategoryId, pending.OrderId, clientBaseUrl);

            await SendResumeEmailAsync(toEmail, resumeUrl);
        }
    }
}
