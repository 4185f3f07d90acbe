/*
 * Checks a batch of imported invoice items against existing documents for duplicates. For each
 * item it first works out an amount, taking the item's Amount and otherwise a pdf_amount key in
 * its TemplateRowJson. It then tests whether the vendor matches the name held in the Lead of the
 * file named by ModernFileId. Finally it passes vendor, invoice number, amount and identifiers to
 * the document management service and copies its verdict into one result per item. Items are
 * checked one after another, and results keep input order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Spreadsheet;
using DocumentFormat.OpenXml.Office.CustomUI;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Http;
using UglyToad.PdfPig;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using System.Text;
using System.Security.Cryptography;
using UglyToad.PdfPig.Content;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using MiriMex.Authenticator.TokenValidation;
using System.Globalization;
using System.Reflection.Metadata;
using UglyToad.PdfPig.Writer;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using Aspose.Words;
using Azure;
using SyviTecDB.Models;
using LandeLor.Services;
using MiriMex.Authenticator.Client;
using MiriMex.Authenticator.Client.Models;
using TimeZoneConverter;

namespace LandeLor.Services
{
    public partial class AIImportService : IAIImportService
    {
        public async Task<List<DuplicateCheckResultDto>> CheckDuplicatesAsync(
      int unitId,
      int userId,
      CheckDuplicatesRequest req)
        {
            var results = new List<DuplicateCheckResultDto>();

            // A null or empty list returns an empty result without touching the database.
            if (req.Items == null || req.Items.Count == 0)
                return results;

            string supAltName = null;
            string supAltCif = null;

            // The file is looked up once for the whole batch. A missing file or blank Lead leaves
            // supAltName and supAltCif null, so no item takes the supAlt path.
            var modernState = await _dmsDB.Files
        .FirstOrDefaultAsync(f => f.UnitId == unitId && f.Id == req.ModernFileId);

            if (!string.IsNullOrWhiteSpace(modernState?.Lead))
            {
                // Lead is split on '|' and each part is trimmed. For example, "Alpha | 123" gives
                // supAltName "Alpha" and supAltCif "123", and any further parts are ignored.
                var leadParts = modernState.Lead.Split('|').Select(s => s.Trim()).ToArray();
                if (leadParts.Length > 0) supAltName = leadParts[0];
                if (leadParts.Length > 1) supAltCif = leadParts[1];
            }

            foreach (var item in req.Items)
            {
                var r = new DuplicateCheckResultDto { ItemId = item.ItemId };

                // An item like this is reported as NEW without calling the duplicate check.
                if (string.IsNullOrWhiteSpace(item.VendorName) || string.IsNullOrWhiteSpace(item.InvoiceNumber))
                {
                    r.Status = "NEW";
                    r.Reason = "VendorName or InvoiceNumber missing — cannot check.";
                    results.Add(r);
                    continue;
                }

                decimal? parsedAmount = null;
                var normalizedAmount = NormalizeInvoiceAmount(item.Amount);
                if (normalizedAmount.HasValue)
                    parsedAmount = normalizedAmount.Value;

                // The JSON is consulted only when Amount did not normalize to a value.
                if (parsedAmount == null && !string.IsNullOrWhiteSpace(item.TemplateRowJson))
                {
                    try
                    {
                        // Malformed JSON, or a pdf_amount that is not a string (GetString throws
                        // for a number), ends in the empty catch and leaves the amount null.
                        var doc = System.Text.Json.JsonDocument.Parse(item.TemplateRowJson);
                        if (doc.RootElement.TryGetProperty("pdf_amount", out var prop))
                        {
                            var raw = prop.GetString();
                            if (!string.IsNullOrWhiteSpace(raw))
                            {
                                // The text is read with dot as the thousands separator and comma
                                // as the decimal mark, then RON and spaces are removed. For
                                // example, "1.234,50 RON" becomes "1234.50" and parses as 1234.50.
                                var normalized = raw.Replace(".", "").Replace(",", ".").Trim();
                                normalized = normalized.Replace("RON", "", StringComparison.OrdinalIgnoreCase)
                                                       .Replace(" ", "").Trim();
                                if (decimal.TryParse(normalized, NumberStyles.Any,
                                        CultureInfo.InvariantCulture, out var fromJson))
                                    parsedAmount = fromJson;
                            }
                        }
                    }
                    catch { }
                }

                // The comparison trims both names and ignores case, so " alpha" matches "Alpha".
                var isSupAlt = !string.IsNullOrWhiteSpace(supAltName) &&
                               !string.IsNullOrWhiteSpace(item.VendorName) &&
                               item.VendorName.Trim().Equals(supAltName.Trim(), StringComparison.OrdinalIgnoreCase);

                // For a supAlt item, an empty string replaces the vendor's own CIF and supAltCif
                // is passed as the last argument. Otherwise VendorCif goes through and the last
                // argument is null.
                var match = await _documentManagementServices.CheckInvoiceDuplicateAsync(
                    unitId,
                    item.VendorName,
                    item.InvoiceNumber,
                    parsedAmount,
                    isSupAlt ? string.Empty : item.VendorCif,
                    isSupAlt ? supAltCif : null);

                r.Status = match.Status;
                r.Reason = match.Reason;
                r.ExistingFileId = match.ExistingFileId;
                // ExistingItemId is set to the checked item's own id, not taken from the match.
                r.ExistingItemId = item.ItemId;
                r.BoxFolderId = match.BoxFolderId;
                r.BoxFolderName = match.BoxFolderName;

                results.Add(r);
            }

            return results;
        }
    }
}
