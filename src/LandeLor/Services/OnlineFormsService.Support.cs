/*
 * Holds the injected services and the shared helpers of the online-forms service: payment lookups,
 * the Bucharest clock, name splitting, metadata saving, and the payment confirmation e-mail and
 * PDF receipt. Payments are keyed by order id. Work on one order is serialized with a PostgreSQL
 * transaction-scoped advisory lock, which has to be taken inside an open transaction. A paid draft
 * is confirmed by first making sure a local payment record exists, built from the draft and the
 * processor's record, and then calling ConfirmPendingAsync. The effects of a paid order run in a
 * fixed sequence through ProcessPaidOnlinePaymentEffectsAsync.
 */
using LandeLor.Models.DocumentManageement;
using System.Globalization;
using System.Net;
using IxroNex.Models.DocumentManageement;
using Microsoft.EntityFrameworkCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>The constructor, and the helpers the other pieces call (payments, names, time).</summary>
    public partial class OnlineFormsService : IOnlineFormsService
    {
        private readonly IApplicationDbContext _dmsDB;
        private readonly IDmsAuthDirectory _authDirectory;
        private readonly IAzureBlobService _azureBlobService;
        private readonly IConfiguration _configuration;
        private readonly IDocumentManagementServices _documentManagementServices;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<OnlineFormsService> _logger;
        private readonly IMessagingService _messagingService;
        private readonly OnlineFormTaxService _onlineFormTaxService;
        private readonly IPublicDocumentManagementService _publicDocumentManagementService;
        private readonly IWorkFlowService _workFlowService;

        public OnlineFormsService(IApplicationDbContext dmsDB, IDmsAuthDirectory authDirectory, IAzureBlobService azureBlobService,
            IConfiguration configuration, IDocumentManagementServices documentManagementServices, IHttpClientFactory httpClientFactory,
            IHttpContextAccessor httpContextAccessor, ILogger<OnlineFormsService> logger, IMessagingService messagingService,
            OnlineFormTaxService onlineFormTaxService, IPublicDocumentManagementService publicDocumentManagementService,
            IWorkFlowService workFlowService)
        {
            _dmsDB = dmsDB;
            _authDirectory = authDirectory;
            _azureBlobService = azureBlobService;
            _configuration = configuration;
            _documentManagementServices = documentManagementServices;
            _httpClientFactory = httpClientFactory;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _messagingService = messagingService;
            _onlineFormTaxService = onlineFormTaxService;
            _publicDocumentManagementService = publicDocumentManagementService;
            _workFlowService = workFlowService;
        }

        private DbSet<DmsOnlineFormPayment> PaymentRecords => _dmsDB.DmsOnlineFormPayments;

        private DateTime OraRomaniei()
        {
            // TimeZoneConverter resolves the IANA zone id whether the host uses IANA or Windows
            // zone ids, and the result follows Romanian daylight saving.
            var timeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
        }

        /// <summary>Serializes the work on one payment order until the current transaction ends.</summary>
        private Task LockOnlinePaymentAsync(string orderId) =>
            _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({"dms-online-payment:" + orderId}, 0))");
    
        /// <summary>
        /// A NETOPIA setting of the unit: AppSettings:OnlineForms:Units:{unit}:Netopia:{key}, else
        /// AppSettings:OnlineForms:Netopia:{key}, else the environment-style key, else the default.
        /// </summary>
        private string? PaymentSetting(int unitId, string key, string environmentKey, string? defaultValue) =>
            new[] { _configuration[$"AppSettings:OnlineForms:Units:{unitId}:Netopia:{key}"],
                _configuration[$"AppSettings:OnlineForms:Netopia:{key}"], _configuration[environmentKey] }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? defaultValue;

        /// <summary>The payer's CNP/CUI for the tax module: the contact CNP given on the form, digits only.</summary>
        private Task<string?> ResolveOnlinePaymentPayerCodeAsync(DmsOnlineFormPending pending)
        {
            // Keeps only ASCII digits, so spaces and dashes drop out; a null, blank or digit-free
            // value gives null rather than an empty code.
            var code = new string((pending.PetentContactCnp ?? "").Where(char.IsAsciiDigit).ToArray());
            return Task.FromResult<string?>(code.Length == 0 ? null : code);
        }

        /// <summary>
        /// The processor's record of the order, which must be paid for the recorded amount and
        /// currency; marks the form payment paid. Throws PAYMENT_NOT_CONFIRMED otherwise.
        /// </summary>
        private async Task<DirectoryNetopiaPayment> VerifiedPayment(DmsOnlineFormPayment payment, DirectoryNetopiaPayment? known = null)
        {
            // A processor record passed in by the caller is used as given; otherwise the unit's
            // processor payments are fetched and the first paid entry with this order id is taken.
            var netopia = known ?? (await _authDirectory.GetNetopiaPaymentsAsync(payment.UnitId))
                .FirstOrDefault(x => x.OrderId == payment.OrderId && x.IsPayed == true);
            // Throws for a missing or unpaid record, an amount differing from the stored one, a
            // null processor amount, or a different currency compared case-insensitively; a
            // processor record without a currency counts as matching. For example, a stored 50.00
            // RON passes against 50.00 "ron" and fails against 49.99.
            if (netopia?.IsPayed != true || netopia.Value != payment.Amount
                || !string.Equals(netopia.Currency ?? payment.Currency, payment.Currency, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("PAYMENT_NOT_CONFIRMED");
            // PaidAt is filled only while empty, so an earlier paid time is kept; the change is
            // not saved here.
            payment.PaidAt ??= netopia.Date;
            return netopia;
        }

        /// <summary>
        /// Confirms a paid draft. A draft paid at the processor with no payment record here first
        /// gets one, under the order's lock, from the draft and the processor's record.
        /// </summary>
        private async Task<OnlineFormSubmitResultDto> SubmitPaidOnlineFormAsync(int categoryId, string orderId)
        {
            // The check-then-insert runs inside a transaction holding the order's advisory lock,
            // so two concurrent confirmations of one order cannot both add a payment record; the
            // lock is released at commit.
            await using (var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync())
            {
                await LockOnlinePaymentAsync(orderId);
                if (!await PaymentRecords.AnyAsync(x => x.OrderId == orderId))
                {
                    // First throws if no draft matches this order and category, and the processor
                    // lookup below throws if the order is not paid there; in both cases the
                    // transaction is disposed without a commit.
                    var pending = await _dmsDB.DmsOnlineFormPendings.AsNoTracking().FirstAsync(x => x.OrderId == orderId && x.CategoryId == categoryId);
                    var netopia = (await _authDirectory.GetNetopiaPaymentsAsync(pending.UnitId)).First(x => x.OrderId == orderId && x.IsPayed == true);
                    // The amount comes from the processor, with a missing value taken as zero, and
                    // the currency defaults to RON.
                    PaymentRecords.Add(new DmsOnlineFormPayment { OrderId = orderId, CategoryId = categoryId, UnitId = pending.UnitId,
                        Amount = netopia.Value.GetValueOrDefault(), Currency = netopia.Currency ?? "RON", Email = pending.PetentEmail?.Trim(),
                        FullName = pending.PetentFullName, Phone = pending.PetentPhone, PayerCode = await ResolveOnlinePaymentPayerCodeAsync(pending),
                        PaidAt = netopia.Date, CreatedAt = DateTime.UtcNow });
                    await _dmsDB.Instance.SaveChangesAsync();
                }
                await transaction.CommitAsync();
            }
            // Confirmation runs after the commit, so the order's lock is no longer held during it.
            return await ConfirmPendingAsync(categoryId, orderId, null);
        }

        /// <summary>
        /// Effects run in this array's order, with one awaited call per name, so an exception in
        /// one stops the ones after it.
        /// </summary>
        private static readonly string[] PaymentEffects = { "workflow", "email", "tax", "cleanup" };

        /// <summary>Runs every effect of a paid order that has not run yet.</summary>
        private async Task ProcessOnlineFormPaymentAsync(string orderId)
        {
            foreach (var effect in PaymentEffects)
                await ProcessPaidOnlinePaymentEffectsAsync(orderId, effect);
        }

        private static (string FirstName, string LastName) SplitName(string fullName)
        {
            // Splits at the first space only: "A B C" gives "A" and "B C", and a single word gives
            // itself and an empty last name.
            var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2 ? (parts[0], parts[1]) : (fullName.Trim(), "");
        }

        /// <summary>Stores the form's values as the folder's metadata, one value per named field.</summary>
        private async Task SaveOnlineFormExtraFieldsAsync(int fileFolderId, int unitId, int categoryId,
            List<DmsExtraField> fields, Dictionary<string, string?> valuesByNormalizedKey)
        {
            // Fields without a name are skipped.
            foreach (var field in fields.Where(f => !string.IsNullOrWhiteSpace(f.Name)))
            {
                // A field's name is matched after removing asterisks and trimming, so a field
                // named "Nume *" takes the value under the key "Nume"; fields with no value are
                // left untouched.
                if (!valuesByNormalizedKey.TryGetValue(field.Name!.Replace("*", "").Trim(), out var value)) continue;
                // Extended field types get their value normalized against the field's data source
                // and required flag before storage.
                if (ExtendedMetadata.IsExtended(field.TypeCode))
                    value = ExtendedMetadata.Normalize(field.TypeCode!.Value, value, field.DataSourceProperties, field.Required ?? false);
                // An existing value row for this folder and field is overwritten; otherwise a new
                // one is added.
                var row = await _dmsDB.DmsExtraFieldValues.FirstOrDefaultAsync(v => v.FileFolderId == fileFolderId && v.ExtraFieldId == field.Id);
                if (row == null) _dmsDB.DmsExtraFieldValues.Add(row = new DmsExtraFieldValue { UnitId = unitId, FileFolderId = fileFolderId, ExtraFieldId = field.Id });
                row.StringValue = value;
                row.UpdatedAt = DateTime.UtcNow;
            }
            // One save after the loop writes all value rows together, along with anything else
            // pending on the shared context.
            await _dmsDB.Instance.SaveChangesAsync();
        }

        internal static (string Text, string Html) BuildPaymentConfirmationEmail(DmsOnlineFormPayment payment,
            DirectoryNetopiaPayment netopia, string unitName, string formName, string? documentsLink)
        {
            // The amount uses invariant culture, so 150.5 in RON gives "150.50 RON".
            var amount = payment.Amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + payment.Currency;
            var text = $"Plata pentru \"{formName}\" ({unitName}) a fost confirmată.\nComanda: {payment.OrderId}\nSuma: {amount}\n"
                + $"Tranzacția NETOPIA: {netopia.TranzactionId}\n" + (documentsLink != null ? $"Documentele dumneavoastră: {documentsLink}\n" : "");
            // The HTML body is the plain text HTML-encoded, so characters in form or unit names
            // show as text, with newlines turned into line-break tags.
            var html = "<p>" + WebUtility.HtmlEncode(text).Replace("\n", "<br/>") + "</p>";
            return (text, html);
        }

        /// <summary>A one-page PDF receipt of the payment.</summary>
        private async Task<(string fileName, byte[] content)> CreatePaymentProofAsync(DirectoryNetopiaPayment netopia, int unitId, int categoryId)
        {
            // First throws if no stored payment matches the order and unit, so the payment record
            // must be saved before a receipt is made.
            var payment = await PaymentRecords.AsNoTracking().FirstAsync(x => x.OrderId == netopia.OrderId && x.UnitId == unitId);
            var category = await _dmsDB.DmsCategories.AsNoTracking().Where(c => c.Id == categoryId).Select(c => c.Name).FirstOrDefaultAsync();
            // The document is saved to memory only after the graphics block is disposed, so all
            // drawing is on the page first.
            using var document = new PdfDocument();
            using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
            {
                var font = new XFont("DejaVu Sans", 11);
                var lines = new[] { "Dovadă de plată", $"Formular: {category}", $"Comanda: {payment.OrderId}",
                    $"Suma: {payment.Amount.ToString("0.00", CultureInfo.InvariantCulture)} {payment.Currency}",
                    $"Tranzacția NETOPIA: {netopia.TranzactionId}", $"Data: {netopia.Date:dd.MM.yyyy HH:mm}", $"Plătitor: {payment.FullName}" };
                // Lines are drawn 20 points apart starting at y 60, so the seven lines end at y
                // 180; nothing wraps or paginates.
                for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, XBrushes.Black, 50, 60 + i * 20);
            }
            using var stream = new MemoryStream();
            document.Save(stream);
            return ($"dovada-plata-{payment.OrderId}.pdf", stream.ToArray());
        }

        /// <summary>Uploads the payment receipt into the form's temporary folder; returns its file-folder id.</summary>
        private async Task<int> UploadPaymentProofToFolderAsync(int? tempRootFolderId, DirectoryNetopiaPayment netopia, int unitId, int categoryId, int proofCategoryId)
        {
            var (fileName, content) = await CreatePaymentProofAsync(netopia, unitId, categoryId);
            var file = new FormFileLikeDTO { FileBytes = content, ContentType = "application/pdf", FileName = fileName, Name = fileName, Length = content.Length, Exists = true };
            // A form without a temporary folder throws before anything is uploaded.
            var (_, fileFolderId) = await _documentManagementServices.UploadFilesToAzure(
                tempRootFolderId ?? throw new InvalidOperationException("Formularul nu are dosar temporar."), unitId, new List<FormFileLikeDTO> { file }, proofCategoryId);
            // A null id from the upload call becomes an exception instead of being returned.
            return fileFolderId ?? throw new Exception("Upload failed.");
        }
    }
}
