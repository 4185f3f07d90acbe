/*
 * Finds paid online forms whose follow-up work is unfinished and pushes them forward in two
 * passes. First it takes payment-requiring pendings that have a temporary main folder but no
 * payment record, asks the directory service for each unit's payments, and submits those reported
 * paid. Then it loads due payment records with any open step, submitting uncompleted ones and
 * running payment processing on each. Each item's failure is caught and handled on its own, and
 * the shared context's change tracker is cleared after every item.
 */
using DocumentFormat.OpenXml.Drawing.Diagrams;
using DocumentFormat.OpenXml.EMMA;
using DocumentFormat.OpenXml.Office2013.Word;
using DocumentFormat.OpenXml.Office2016.Drawing.ChartDrawing;
using DocumentFormat.OpenXml.Office2019.Presentation;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using SendGrid;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using UglyToad.PdfPig.Graphics.Operations.TextPositioning;
using SyviTecDB;
using OnlineFormPendingSnapshot = System.Collections.Generic.Dictionary<string, object?>;

namespace LandeLor.Services;

public partial class OnlineFormsService : IOnlineFormsService
{
    public async Task ReconcilePaidOrphanPendingsAsync()
    {
        var pendings = await _dmsDB.DmsOnlineFormPendings
            .AsNoTracking()
            .Where(x => x.TempMainFileFolderId != null
                && x.Category.OnlineFormRequiresPayment == true
                && !PaymentRecords.Any(p => p.OrderId == x.OrderId))
            .Select(x => new { x.OrderId, x.CategoryId, x.UnitId })
            .ToListAsync();

        // Grouping by unit costs one payment lookup per unit rather than one per pending.
        foreach (var unit in pendings.GroupBy(x => x.UnitId))
        {
            var payments = await _authDirectory.GetNetopiaPaymentsAsync(unit.Key);
            // Pendings whose order id is not in this paid set are left for a later run.
            HashSet<string> confirmed = payments.Where(x => x.IsPayed == true).Select(x => x.OrderId).ToHashSet(StringComparer.Ordinal);

            foreach (var pending in unit.Where(x => confirmed.Contains(x.OrderId)))
            {
                try
                {
                    await SubmitPaidOnlineFormAsync(pending.CategoryId, pending.OrderId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not adopt legacy online form payment {OrderId}", pending.OrderId);
                }
                finally
                {
                    // Clearing after each submit keeps entities from one order out of the next
                    // order's save.
                    _dmsDB.Instance.ChangeTracker.Clear();
                }
            }
        }

        DateTime now = DateTime.UtcNow;
        var records = await PaymentRecords
            .AsNoTracking()
            .Where(x => (x.CompletedAt == null
                    || (x.EmailSentAt == null && x.Email != null && x.Email != "")
                    || x.TempCleanedAt == null
                    || x.WorkflowProcessedAt == null
                    || (x.TaxCode != null && x.TaxSyncedAt == null
                        && _dmsDB.DmsConfigs.Any(c => c.UnitId == x.UnitId && c.IsTaxModuleIntegrationEnabled == true)))
                && (x.NextAttemptAt == null || x.NextAttemptAt <= now))
            .OrderBy(x => x.NextAttemptAt ?? x.CreatedAt)
            .Take(100)
            .Select(x => new { x.OrderId, x.CategoryId, x.CompletedAt })
            .ToListAsync();

        foreach (var record in records)
        {
            try
            {
                // Completed records skip submission and only rerun the remaining steps.
                if (!record.CompletedAt.HasValue)
                    await SubmitPaidOnlineFormAsync(record.CategoryId, record.OrderId);
                await ProcessOnlineFormPaymentAsync(record.OrderId);
            }
            catch (Exception ex)
            {
                // Changes tracked by the failed attempt are dropped before reloading, so only the
                // retry fields below are saved.
                _dmsDB.Instance.ChangeTracker.Clear();
                var payment = await PaymentRecords.FirstAsync(x => x.OrderId == record.OrderId);
                payment.Attempts++;
                // An existing error starting with PAYMENT_START_ is kept when the new failure is
                // PAYMENT_NOT_CONFIRMED; otherwise the root cause replaces it.
                if (ex.Message != "PAYMENT_NOT_CONFIRMED" || payment.LastError?.StartsWith("PAYMENT_START_", StringComparison.Ordinal) != true)
                    payment.LastError = ex.GetBaseException().Message;
                // The delay grows a minute per attempt, capped at an hour: when Attempts becomes
                // 3, the next try is 4 minutes away.
                payment.NextAttemptAt = DateTime.UtcNow.AddMinutes(Math.Min(60, 1 + payment.Attempts));
                await _dmsDB.Instance.SaveChangesAsync();
                if (ex.Message != "PAYMENT_NOT_CONFIRMED") _logger.LogError(ex, "Online form payment {OrderId} requires another reconciliation attempt", record.OrderId);
            }
            finally
            {
                _dmsDB.Instance.ChangeTracker.Clear();
            }
        }
    }
}
