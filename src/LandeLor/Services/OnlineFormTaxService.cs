/*
 * Connects a unit's online-form taxes to an external tax module over HTTP: it lists the no-debit
 * taxes a payer can choose and records a paid tax back in the module. Per-unit switches come from
 * the DmsConfigs table, while addresses, credentials and message templates come from the
 * credential set in the directory context. GetTaxes and Confirm both read the options first, then
 * pick a credential through Configuration, then log in through Client to get a bearer-authorized
 * HttpClient for the actual call. ValidatePaymentConfiguration checks the same settings that
 * Confirm needs, without making any network call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

/// <summary>
/// Built by GetOptions; UseTaxModuleAmount and SendPaymentReceiptByEmail are forced to false
/// whenever Enabled is false.
/// </summary>
public sealed record OnlineFormTaxOptions(bool Enabled, bool UseTaxModuleAmount, bool SendPaymentReceiptByEmail);

/// <summary>
/// Authenticator-owned credentials for the external tax module.
/// </summary>
public sealed class OnlineFormTaxCredential
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// Base address that relative paths in URLLogin and the JsonSettings URLs are joined to.
    /// </summary>
    public string? URLApi { get; set; }
    public string? URLLogin { get; set; }
    public string? ClientId { get; set; }
    public string? ClientPassword { get; set; }
    /// <summary>
    /// JSON deserialized into the private Settings class; a null value is read as an empty object.
    /// </summary>
    public string? JsonSettings { get; set; }
    /// <summary>
    /// Login body in which {{username}} and {{password}} are replaced with ClientId and
    /// ClientPassword.
    /// </summary>
    public string? LoginRequestTemplate { get; set; }
    /// <summary>
    /// JSON shape of the login reply, with the string "{{token}}" placed where the token sits;
    /// empty or just "{{token}}" means the whole reply is the token.
    /// </summary>
    public string? LoginResponseTemplate { get; set; }
}

/// <summary>
/// Filled from TaxResponse in GetTaxes, with TaxCode trimmed and a null name turned into an empty
/// string.
/// </summary>
public sealed class OnlineFormTax
{
    public string TaxCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string? TaxBankAccount { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Adapter for the external tax module. Endpoint addresses, authentication and token handling
/// come from the Authenticator's credential record and message templates.
/// </summary>
public sealed class OnlineFormTaxService
{
    /// <summary>
    /// Case-insensitive matching lets Settings and TaxResponse bind whatever property casing the
    /// JSON uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly DmsAuthViewsContext directory;
    private readonly IHttpClientFactory clients;
    private readonly IApplicationDbContext db;
    private sealed class Settings
    {
        public string? NoDebitTaxUrl { get; set; }
        public string? ConfirmPaymentUrl { get; set; }
        public int? PaymentProfileId { get; set; }
        public int? PaymentOrderType { get; set; }
    }
    private sealed class TaxResponse
    {
        public string? Taxa { get; set; }
        public string? Denumire { get; set; }
        public string? Iban { get; set; }
        public decimal Suma { get; set; }
    }

    public OnlineFormTaxService(DmsAuthViewsContext directory, IHttpClientFactory clients,
        IApplicationDbContext db)
    {
        this.directory = directory;
        this.clients = clients;
        this.db = db;
    }

    public async Task<OnlineFormTaxOptions> GetOptions(int unitId)
    {
        var configuration = await db.DmsConfigs.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UnitId == unitId);
        // A unit with no DmsConfigs row gets all three flags false.
        bool enabled = configuration?.IsTaxModuleIntegrationEnabled ?? false;
        return new OnlineFormTaxOptions(enabled,
            enabled && (configuration?.UseTaxModuleAmount ?? false),
            enabled && (configuration?.SendPaymentReceiptByEmail ?? false));
    }

    /// <summary>
    /// Returns the lowest-Id credential whose JsonSettings parses and has a NoDebitTaxUrl, or null
    /// if none does.
    /// </summary>
    private async Task<(OnlineFormTaxCredential Credential, Settings Settings)?> Configuration(int unitId)
    {
        var credentials = await directory.Set<OnlineFormTaxCredential>().AsNoTracking()
            .Where(x => x.UnitId == unitId)
            .OrderBy(x => x.Id).ToListAsync();
        foreach (var credential in credentials)
        {
            Settings settings;
            // Malformed JSON only skips this credential, so a later one can still be chosen.
            try { settings = JsonSerializer.Deserialize<Settings>(credential.JsonSettings ?? "{}", Json)!; }
            catch (JsonException) { continue; }
            // The null check covers JsonSettings holding the JSON literal null, which deserializes
            // to a null object.
            if (string.IsNullOrWhiteSpace(settings?.NoDebitTaxUrl)) continue;
            return (credential, settings);
        }
        return null;
    }

    private static Uri Url(string? root, string? path)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute)
            && absolute.Scheme is "https" or "http") return absolute;
        return new Uri(root?.TrimEnd('/') + "/" + path?.TrimStart('/'), UriKind.Absolute);
    }

    /// <summary>
    /// Walks the template and the response together: for {"data":{"token":"{{token}}"}} and a
    /// response {"data":{"token":"abc"}} it returns "abc". It returns the first match in template
    /// property order, or null when no path reaches the marker.
    /// </summary>
    private static string? ExtractToken(JsonElement response, JsonElement template)
    {
        if (template.ValueKind == JsonValueKind.String && template.GetString() == "{{token}}")
            return response.ValueKind == JsonValueKind.String ? response.GetString() : response.GetRawText();
        if (template.ValueKind == JsonValueKind.Object && response.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in template.EnumerateObject())
            {
                if (response.TryGetProperty(property.Name, out var child)
                 && ExtractToken(child, property.Value) is { } token) return token;
            }
        }
        return null;
    }

    /// <summary>
    /// The caller owns the returned client and disposes it after its single request.
    /// </summary>
    private async Task<HttpClient> Client(OnlineFormTaxCredential credential)
    {
        var client = clients.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(45);
        var body = (credential.LoginRequestTemplate ?? "")
            .Replace("{{username}}", credential.ClientId)
            .Replace("{{password}}", credential.ClientPassword);
        if (string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(credential.URLLogin))
            throw new InvalidOperationException("Autentificarea în modulul de taxe nu este configurată.");
        using var response = await client.PostAsync(Url(credential.URLApi, credential.URLLogin),
            new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();
        // Default token for a bare reply: surrounding whitespace and quotes are removed, so "abc"
        // given as a JSON string becomes abc.
        var token = content.Trim().Trim('"');
        if (!string.IsNullOrWhiteSpace(credential.LoginResponseTemplate)
            && credential.LoginResponseTemplate.Trim() != "{{token}}")
        {
            // Here the reply must be valid JSON; otherwise JsonDocument.Parse throws
            // JsonException.
            using var value = JsonDocument.Parse(content);
            using var template = JsonDocument.Parse(credential.LoginResponseTemplate);
            token = ExtractToken(value.RootElement, template.RootElement) ?? "";
        }
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Autentificarea în modulul de taxe a eșuat.");
        // A token that already starts with "Bearer " is used as it is, so the prefix is never
        // doubled.
        client.DefaultRequestHeaders.Authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(
            token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token : "Bearer " + token);
        return client;
    }

    /// <summary>Returns all no-debit taxes when the unit has enabled external Tax applications.</summary>
    public async Task<(bool Enabled, List<OnlineFormTax> Taxes, bool UseAmount)> GetTaxes(int unitId)
    {
        var options = await GetOptions(unitId);
        // A disabled unit makes no directory query and no network call.
        if (!options.Enabled) return (false, [], false);
        var config = await Configuration(unitId)
            ?? throw new InvalidOperationException("Integrarea cu modulul de taxe este activă, dar configurarea din Authenticator lipsește.");
        using var client = await Client(config.Credential);
        using var response = await client.GetAsync(Url(config.Credential.URLApi, config.Settings.NoDebitTaxUrl));
        response.EnsureSuccessStatusCode();
        // The reply root must be a JSON array, or the list deserialization throws JsonException.
        using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var taxes = JsonSerializer.Deserialize<List<TaxResponse>>(data.RootElement, Json) ?? [];
        return (true, taxes.Select(x => new OnlineFormTax
        {
            TaxCode = x.Taxa?.Trim() ?? "", Name = x.Denumire ?? "",
            TaxBankAccount = x.Iban, Amount = x.Suma
        }).ToList(), options.UseTaxModuleAmount);
    }

    /// <summary>Verifies that the selected unit can actually record a paid Tax application.</summary>
    public async Task ValidatePaymentConfiguration(int unitId, bool requireEnabled = true)
    {
        // With requireEnabled false, the unit's switch is not checked, only the stored settings.
        if (requireEnabled && !(await GetOptions(unitId)).Enabled)
            throw new InvalidOperationException("Integrarea cu modulul de taxe nu este activată pentru unitate.");
        var config = await Configuration(unitId)
            ?? throw new InvalidOperationException("Configurarea modulului de taxe lipsește din Authenticator pentru această unitate.");
        // Only checks that these values are present, not that they work; the Client call and the
        // tax list are not tried here.
        if (string.IsNullOrWhiteSpace(config.Credential.URLApi) || string.IsNullOrWhiteSpace(config.Credential.URLLogin)
         || string.IsNullOrWhiteSpace(config.Credential.LoginRequestTemplate) || string.IsNullOrWhiteSpace(config.Settings.NoDebitTaxUrl))
            throw new InvalidOperationException("Conexiunea, autentificarea și lista taxelor trebuie configurate în Authenticator.");
        if (string.IsNullOrWhiteSpace(config.Settings.ConfirmPaymentUrl)
            || config.Settings.PaymentProfileId == null || config.Settings.PaymentOrderType == null)
            throw new InvalidOperationException("ConfirmPaymentUrl, PaymentProfileId și PaymentOrderType trebuie configurate înainte de încasarea taxei.");
    }

    public async Task<bool> Confirm(DmsOnlineFormPayment payment, DirectoryNetopiaPayment netopia)
    {
        var options = await GetOptions(payment.UnitId);
        // Returns false without calling the module, so callers can tell "not integrated" apart
        // from "recorded".
        if (!options.Enabled) return false;
        if (payment.PaidAt == null || netopia.IsPayed != true)
            throw new InvalidOperationException("Doar o plată verificată poate fi înregistrată în modulul de taxe.");
        var config = await Configuration(payment.UnitId)
            ?? throw new InvalidOperationException("Configurarea modulului de taxe lipsește.");
        var settings = config.Settings;
        if (string.IsNullOrWhiteSpace(settings.ConfirmPaymentUrl) || settings.PaymentProfileId == null
         || settings.PaymentOrderType == null)
            throw new InvalidOperationException("ConfirmPaymentUrl, PaymentProfileId și PaymentOrderType trebuie configurate în modulul de taxe.");
        // The module identifies the tax by a number, so a TaxCode such as "12" passes and "A12" is
        // rejected before any login.
        if (!int.TryParse(payment.TaxCode, out var taxKey))
            throw new InvalidOperationException("Codul taxei nu este valid.");
        using var client = await Client(config.Credential);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            Url(config.Credential.URLApi, settings.ConfirmPaymentUrl));
        // Stable retry key: network failures can be retried without double-counting the payment.
        request.Headers.TryAddWithoutValidation("Idempotency-Key", payment.OrderId);
        request.Content = JsonContent.Create(new
        {
            payment_profile_id = settings.PaymentProfileId.Value,
            cod_plata = payment.PayerCode,
            trimite_factura_email = options.SendPaymentReceiptByEmail,
            tip_ordin = settings.PaymentOrderType.Value,
            data_emitere = netopia.Date,
            observatii = $"Plată formular online DMS. Categoria: {payment.CategoryId}. NETOPIA: {payment.OrderId}.",
            cod_tranzactie = netopia.TranzactionId,
            with_vat_receipt = true,
            receipt_date = payment.PaidAt,
            nume_prenume_factura = payment.FullName,
            denumire_factura = "",
            telefon = payment.Phone,
            email = payment.Email,
            tva = payment.Amount,
            obligations = new[] { new
            {
                // Draft obligations are taken over through prelua_ciorne, set here to true.
                cheie_taxa = taxKey,
                denumire = payment.TaxName,
                suma = payment.Amount,
                cont_plata = payment.TaxBankAccount ?? "",
                prelua_ciorne = true
            } }
        }, options: new JsonSerializerOptions());
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        // A body of exactly false is a refusal; a non-success status has already thrown in
        // EnsureSuccessStatusCode.
        if (body.Trim() == "false") throw new InvalidOperationException("Modulul de taxe a refuzat confirmarea plății.");
        // A JSON object is rejected only if it has an isSuccess or success property, in any
        // casing, holding false; {"success":true}, an empty body or any other text counts as
        // accepted.
        if (body.TrimStart().StartsWith('{'))
        {
            using var result = JsonDocument.Parse(body);
            foreach (var property in result.RootElement.EnumerateObject())
            {
                if ((property.Name.Equals("isSuccess", StringComparison.OrdinalIgnoreCase)
                  || property.Name.Equals("success", StringComparison.OrdinalIgnoreCase))
                 && property.Value.ValueKind == JsonValueKind.False)
                    throw new InvalidOperationException("Modulul de taxe a refuzat confirmarea plății.");
            }
        }
        return true;
    }
}
