/*
 * Starts an online card payment for a signed online form: it validates the order id and return
 * address, loads the category's fee and the unit's NETOPIA settings, then creates or reuses a
 * payment record before asking the payment service for a redirect URL. The record is written and
 * committed inside a database transaction before any outside call. The stored PaymentUrl,
 * CompletedAt and LastError decide what a repeated call for the same OrderId does. If a URL is
 * already stored, it is returned again. If the order is already completed, only a confirmation is
 * returned.
 */
using LandeLor.Models.DocumentManageement;
using System.Data;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using UglyToad.PdfPig;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        public async Task<object> StartPaymentAsync(int categoryId, OnlineFormPaymentStartRequest request)
        {
            // The order id must parse as a Guid. The same string is later used as the payment
            // record key and as the NETOPIA orderId.
            if (!Guid.TryParse(request.OrderId, out _)) throw new InvalidOperationException("OrderId invalid.");
            // The return address must be at most 8192 characters, absolute, http or https, and
            // carry no user name or password.
            if (request.ReturnUrl.Length > 8192 || !Uri.TryCreate(request.ReturnUrl, UriKind.Absolute, out var returnUri)
                || returnUri.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(returnUri.UserInfo))
                throw new InvalidOperationException("Adresa de revenire nu este validă.");
            // When the browser sends an Origin header other than the literal "null", it must equal
            // the return address's scheme, host and port. A trailing slash is trimmed before the
            // comparison, and the comparison ignores case. Requests without the header skip this
            // check.
            var origin = _httpContextAccessor.HttpContext?.Request.Headers.Origin.ToString();
            if (!string.IsNullOrEmpty(origin) && origin != "null"
                && !string.Equals(origin.TrimEnd('/'), returnUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Adresa de revenire trebuie să aparțină paginii formularului.");
            var category = await _dmsDB.DmsCategories.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == categoryId && x.HasOnlineForm == true);
            // The category must require payment and have a positive UnitId. A null UnitId makes
            // the Equals check fail, so the `!.Value` access after it is never reached with null.
            if (category?.OnlineFormRequiresPayment != true || !category.UnitId.GetValueOrDefault(0).Equals(category.UnitId) || category.UnitId!.Value <= 0)
                throw new InvalidOperationException("Categoria nu necesită plată.");
            var unitId = category.UnitId.Value;
            // This is a quick read without a lock, so a finished or already started order is
            // answered without opening a transaction. The same checks are repeated under the lock
            // below.
            var existing = await PaymentRecords.AsNoTracking().FirstOrDefaultAsync(x =>
                x.OrderId == request.OrderId && x.CategoryId == categoryId && x.UnitId == unitId);
            if (existing?.CompletedAt != null) return new { confirmed = true };
            if (existing?.PaymentUrl != null) return new { payment = new { paymentUrl = existing.PaymentUrl } };
            var fee = await _dmsDB.DmsPaymentFees.AsNoTracking().FirstOrDefaultAsync(x =>
                x.Id == category.OnlineFormPaymentFeeId && x.UnitId == unitId && x.IsActive == true);
            // The fee is rounded to two decimals first, so an amount such as 0.004 counts as zero
            // and is rejected.
            if (fee == null || decimal.Round(fee.Amount, 2) <= 0) throw new InvalidOperationException("Taxa formularului nu este configurată corect.");
            var traderId = PaymentSetting(unitId, "PosSignature", "NETOPIA_TRADER_ID", null);
            var authenticationKey = PaymentSetting(unitId, "AuthenticationKey", "AUTHENTICATION_KEY", null);
            var netopiaUrl = PaymentSetting(unitId, "Url", "NETOPIA_URL", null);
            // The processor URL must be https on mobilpay.ro or netopia-payments.com, or on a
            // subdomain of either, and must not contain user info.
            if (!Uri.TryCreate(netopiaUrl, UriKind.Absolute, out var netopiaUri) || netopiaUri.Scheme != "https"
                || !string.IsNullOrEmpty(netopiaUri.UserInfo)
                || (!netopiaUri.Host.Equals("mobilpay.ro", StringComparison.OrdinalIgnoreCase)
                    && !netopiaUri.Host.EndsWith(".mobilpay.ro", StringComparison.OrdinalIgnoreCase)
                    && !netopiaUri.Host.Equals("netopia-payments.com", StringComparison.OrdinalIgnoreCase)
                    && !netopiaUri.Host.EndsWith(".netopia-payments.com", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Adresa procesatorului NETOPIA nu este validă.");
            // If the tax list could not be loaded, a fee code missing from it is tolerated, and
            // the payment proceeds using the fee's own name. A matched tax also triggers
            // validation of the tax module's payment configuration.
            var (taxesLoaded, taxes, _) = await _onlineFormTaxService.GetTaxes(unitId);
            var selectedTax = taxes.FirstOrDefault(x => x.TaxCode == fee.Code);
            if (taxesLoaded && selectedTax == null) throw new InvalidOperationException("Codul taxei nu există în modulul de taxe.");
            if (selectedTax != null) await _onlineFormTaxService.ValidatePaymentConfiguration(unitId, true);
            using var http = _httpClientFactory.CreateClient("PelvavioAuthServiceClient");
            http.Timeout = TimeSpan.FromMinutes(2);
            var unitIdentifier = (await _authDirectory.GetUnitsAsync(unitId)).FirstOrDefault(x => x.Id == category.UnitId)?.Uniqueidentifier;
            if (string.IsNullOrWhiteSpace(unitIdentifier)) throw new InvalidOperationException("UnitIdentifier lipsește.");
            // Picks the first non-blank value in this order: the per-unit setting, the global
            // setting, NETOPIA_NOTIFY_URL, and finally "api/Netopia/confirm" resolved against the
            // client's base address. If all four are blank, First throws.
            var notifyUrlValue = new[] { _configuration[$"AppSettings:OnlineForms:Units:{unitId}:Netopia:NotifyUrl"],
                _configuration["AppSettings:OnlineForms:Netopia:NotifyUrl"], _configuration["NETOPIA_NOTIFY_URL"],
                http.BaseAddress == null ? null : new Uri(http.BaseAddress, "api/Netopia/confirm").AbsoluteUri }
                .First(value => !string.IsNullOrWhiteSpace(value));
            if (!Uri.TryCreate(notifyUrlValue, UriKind.Absolute, out var notifyUri) || notifyUri.Scheme is not ("http" or "https")
                || !string.IsNullOrEmpty(notifyUri.UserInfo))
                throw new InvalidOperationException("Adresa de confirmare NETOPIA nu este validă.");
            DmsOnlineFormPayment onlinePayment;
            await using (var transaction = await ((IDbContext)_dmsDB).Instance.Database.BeginTransactionAsync())
            {
                // The record is read again after the lock, inside the transaction. This lookup
                // uses the OrderId alone, so an order id already used for another category or unit
                // is rejected.
                await LockOnlinePaymentAsync(request.OrderId);
                var previous = await PaymentRecords.AsNoTracking().FirstOrDefaultAsync(x => x.OrderId == request.OrderId);
                if (previous != null)
                {
                    if (previous.CategoryId != categoryId || previous.UnitId != unitId)
                        throw new InvalidOperationException("OrderId invalid.");
                    // These early returns leave the transaction uncommitted, and nothing has been
                    // changed at that point.
                    if (previous.CompletedAt != null) return new { confirmed = true };
                    if (previous.PaymentUrl != null) return new { payment = new { paymentUrl = previous.PaymentUrl } };
                    var externalPayments = await _authDirectory.GetNetopiaPaymentsAsync(unitId);
                    var hasExternalPayment = externalPayments.Any(x => x.OrderId == previous.OrderId && x.UnitId == previous.UnitId);
                    var paymentStartRejected = previous.LastError?.StartsWith("PAYMENT_START_REJECTED:", StringComparison.Ordinal) == true;
                    // The `&&` binds tighter than `||`. A retry is blocked whenever the external
                    // service already lists the order. Otherwise it is blocked only if the last
                    // start was not rejected and the record is under five minutes old. For
                    // example, a record created three minutes ago with LastError
                    // "PAYMENT_START_IN_PROGRESS" is blocked, while one whose LastError starts
                    // with "PAYMENT_START_REJECTED:" may retry at once.
                    if (hasExternalPayment || !paymentStartRejected && previous.CreatedAt > DateTime.UtcNow.AddMinutes(-5))
                        throw new InvalidOperationException("Inițializarea plății este în curs de verificare. Reîncercați mai târziu.");
                    // Reusing the record resets its age, marks the start as in progress and counts
                    // the attempt. Update attaches the untracked entity so the later saves persist
                    // it.
                    previous.CreatedAt = DateTime.UtcNow; previous.ReturnUrl = request.ReturnUrl;
                    previous.LastError = "PAYMENT_START_IN_PROGRESS"; previous.NextAttemptAt = null; previous.Attempts++;
                    PaymentRecords.Update(previous);
                    onlinePayment = previous;
                }
                else
                {
                    var tempFile = await _dmsDB.DmsOnlineFormPendings.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.OrderId == request.OrderId && x.CategoryId == categoryId && x.UnitId == unitId);
                    // The `is not > 0` pattern also rejects a missing pending row, because a null
                    // row fails the pattern before IsLocked is read.
                    if (tempFile?.TempMainFileFolderId is not > 0 || tempFile.IsLocked)
                        throw new InvalidOperationException("Formularul semnat nu este disponibil.");
                    if (string.IsNullOrWhiteSpace(tempFile.PetentEmail))
                        throw new InvalidOperationException("Adresa de email pentru confirmarea plății este obligatorie.");
                    var payerCode = await ResolveOnlinePaymentPayerCodeAsync(tempFile);
                    // When a tax is matched, the payer code must be 1 to 13 ASCII digits.
                    if (selectedTax != null && (string.IsNullOrWhiteSpace(payerCode) || payerCode.Any(c => !char.IsAsciiDigit(c)) || payerCode.Length > 13))
                        throw new InvalidOperationException("CNP/CUI este obligatoriu pentru înregistrarea plății în modulul de taxe.");
                    onlinePayment = new DmsOnlineFormPayment { Currency = "RON", OrderId = request.OrderId,
                        CategoryId = categoryId, UnitId = unitId, Amount = decimal.Round(fee.Amount, 2),
                        TaxCode = selectedTax?.TaxCode, TaxName = selectedTax?.Name ?? fee.Name, TaxBankAccount = selectedTax?.TaxBankAccount,
                        ReturnUrl = request.ReturnUrl, Email = tempFile.PetentEmail.Trim(), FullName = tempFile.PetentFullName,
                        Phone = tempFile.PetentPhone, PayerCode = payerCode, CreatedAt = DateTime.UtcNow };
                    PaymentRecords.Add(onlinePayment);
                }
                // The record is saved and committed before the HTTP call. A failure during that
                // call therefore leaves a record that blocks restarts for five minutes, unless its
                // LastError is marked as rejected.
                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            // billingExtraInfo always carries the category id and source. The tax code and payer
            // code are added only when present.
            var billingExtraInfo = new Dictionary<string, string> { ["categoryId"] = categoryId.ToString(CultureInfo.InvariantCulture), ["source"] = "dms" };
            if (!string.IsNullOrWhiteSpace(onlinePayment.TaxCode)) billingExtraInfo["taxCode"] = onlinePayment.TaxCode;
            if (!string.IsNullOrWhiteSpace(onlinePayment.PayerCode)) billingExtraInfo["personalIdentificationNumber"] = onlinePayment.PayerCode;
            // The request carries the unit's NETOPIA credentials to the auth service. The trader
            // id is sent both as account data and as the payment's posSignature.
            var payload = new { netopiaAccountData = new { traderId, authenticationKey, netopiaUrl },
                paymentRequest = new {
                    submissionDetails = new { notifyUrl = notifyUrlValue, returnUrl = onlinePayment.ReturnUrl, lang = "ro" },
                    payment = new { posSignature = traderId, description = $"Formular online - {category.Name}", amount = onlinePayment.Amount,
                        currency = onlinePayment.Currency, createdAt = DateTime.UtcNow, orderId = onlinePayment.OrderId, billingDetails = new {
                            email = onlinePayment.Email, phone = onlinePayment.Phone, name = onlinePayment.FullName, country = "" },
                        billingExtraInfo } } };
            // The unit identifier and order id are URL-escaped into the query. A non-success
            // status throws before the body is read, and the record keeps its in-progress state.
            using var response = await http.PostAsJsonAsync($"api/Netopia/addPayment?unitIdentifier={Uri.EscapeDataString(unitIdentifier)}&orderId={Uri.EscapeDataString(onlinePayment.OrderId)}", payload);
            response.EnsureSuccessStatusCode();
            var responseBody = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(responseBody);
            // The response counts as accepted only if it has a "payment" object whose "paymentUrl"
            // is an absolute http or https address.
            if (!document.RootElement.TryGetProperty("payment", out var payment) || payment.ValueKind != JsonValueKind.Object
                || !payment.TryGetProperty("paymentUrl", out var paymentUrlElement)
                || !Uri.TryCreate(paymentUrlElement.GetString(), UriKind.Absolute, out var netopiaPaymentUri)
                || netopiaPaymentUri.Scheme is not ("https" or "http"))
            {
                var rejectionMessage = "NETOPIA nu a returnat o adresă de plată.";
                // When present, the service's error.message replaces the default text.
                if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("message", out var errorMessage) && errorMessage.ValueKind == JsonValueKind.String)
                    rejectionMessage = errorMessage.GetString() ?? rejectionMessage;
                // The message is cut to 500 characters before it is stored.
                if (rejectionMessage.Length > 500) rejectionMessage = rejectionMessage[..500];
                // Saving the "PAYMENT_START_REJECTED:" prefix is what lets the next call restart
                // without waiting five minutes. The entity is still tracked by the context, so
                // this save writes the change.
                onlinePayment.LastError = $"PAYMENT_START_REJECTED: {rejectionMessage}";
                await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();
                throw new InvalidOperationException(rejectionMessage);
            }
            // Storing the URL makes later calls return it directly from the early checks. Clearing
            // LastError and NextAttemptAt marks the start as finished.
            onlinePayment.PaymentUrl = netopiaPaymentUri.AbsoluteUri; onlinePayment.LastError = null; onlinePayment.NextAttemptAt = null;
            await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();
            return new { payment = new { paymentUrl = onlinePayment.PaymentUrl } };
        }
    }
}
