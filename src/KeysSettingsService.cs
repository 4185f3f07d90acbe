/*
 * Stores and reads AI settings for a unit (OpenAI and Azure OCR) as one row keyed by unit id. API
 * keys pass through the injected encryption service on save and are decrypted whenever a row is
 * mapped for output. SaveAsync validates the request, creates the row on the first save or updates
 * it in place, and commits through the context's Instance; ResetAsync deletes the row. Reads use
 * no-tracking queries. When no row exists, GetAsync and GetRuntimeSettingsAsync return null, while
 * IsChatbotAssistantEnabledAsync reports the assistant as enabled.
 */
using LandeLor.Interfaces;
using SyviTecDB.Models;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

public class KeysSettingsService : IKeysSettingsService
{
    private readonly IApplicationDbContext _dmsDB;
    private readonly IEncryptKeysService _encrypt;

    public KeysSettingsService(IApplicationDbContext dmsDB, IEncryptKeysService encrypt)
    {
        _dmsDB = dmsDB;
        _encrypt = encrypt;
    }

    public async Task<UnitAiSettingsDto?> GetAsync(int unitId)
    {
        var row = await _dmsDB.DmsUnitAiSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.UnitId == unitId);

        if (row == null)
            return null;

        return MapToDto(row);
    }

    public async Task<bool> IsChatbotAssistantEnabledAsync(int unitId)
    {
        var enabled = await _dmsDB.DmsUnitAiSettings
            .AsNoTracking()
            .Where(x => x.UnitId == unitId)
            .Select(x => (bool?)x.ChatbotAssistantEnabled)
            .FirstOrDefaultAsync();

        return enabled ?? true;
    }

    public async Task<UnitAiRuntimeSettingsDto?> GetRuntimeSettingsAsync(int unitId)
    {
        var row = await _dmsDB.DmsUnitAiSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.UnitId == unitId);

        if (row == null)
            return null;

        // Unlike MapToDto, this holds only the fields used at run time, with no ids or audit data;
        // a blank model falls back to gpt-4o-mini.
        return new UnitAiRuntimeSettingsDto
        {
            OpenAiEnabled = row.OpenAiEnabled,
            OpenAiApiKey = DecryptOrNull(row.OpenAiApiKeyEncrypted),
            OpenAiModel = string.IsNullOrWhiteSpace(row.OpenAiModel) ? "gpt-4o-mini" : row.OpenAiModel.Trim(),
            AzureOcrEnabled = row.AzureOcrEnabled,
            AzureOcrEndpoint = TrimOrNull(row.AzureOcrEndpoint),
            AzureOcrKey = DecryptOrNull(row.AzureOcrKeyEncrypted),
            AzureOcrUseOcr = row.AzureOcrUseOcr,
            AzureOcrPricePer1000PagesUsd = row.AzureOcrPricePer1000PagesUsd
        };
    }

    public async Task<UnitAiSettingsDto?> SaveAsync(int unitId, int currentUserId, SaveUnitAiSettingsRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        ValidateRequest(request);

        // The UTC time is stored with Unspecified kind, and on a first save the same value stamps
        // both the creation and the update fields.
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

        // This query is tracked so that SaveChangesAsync picks up the property changes below.
        var row = await _dmsDB.DmsUnitAiSettings
            .FirstOrDefaultAsync(x => x.UnitId == unitId);

        if (row == null)
        {
            row = new DmsUnitAiSetting
            {
                UnitId = unitId,
                ChatbotAssistantEnabled = request.ChatbotAssistantEnabled ?? true,
                CreatedAt = now,
                CreatedByUserId = currentUserId
            };

            _dmsDB.DmsUnitAiSettings.Add(row);
        }

        // On an existing row, a null ChatbotAssistantEnabled keeps the stored value; on a new row
        // it was already defaulted to true.
        if (request.ChatbotAssistantEnabled.HasValue)
            row.ChatbotAssistantEnabled = request.ChatbotAssistantEnabled.Value;

        row.OpenAiEnabled = request.OpenAiEnabled;
        row.OpenAiModel = string.IsNullOrWhiteSpace(request.OpenAiModel) ? "gpt-4o-mini" : request.OpenAiModel.Trim();
        // A blank key clears the stored key rather than keeping the old one; ValidateRequest
        // rejects a blank key only when OpenAI is enabled, and the Azure key below follows the
        // same rule.
        row.OpenAiApiKeyEncrypted = string.IsNullOrWhiteSpace(request.OpenAiApiKey)
            ? null
            : _encrypt.Encrypt(request.OpenAiApiKey.Trim());

        row.AzureOcrEnabled = request.AzureOcrEnabled;
        row.AzureOcrEndpoint = TrimOrNull(request.AzureOcrEndpoint);
        row.AzureOcrUseOcr = request.AzureOcrUseOcr;
        row.AzureOcrPricePer1000PagesUsd = request.AzureOcrPricePer1000PagesUsd;
        row.AzureOcrKeyEncrypted = string.IsNullOrWhiteSpace(request.AzureOcrKey)
            ? null
            : _encrypt.Encrypt(request.AzureOcrKey.Trim());

        row.UpdatedAt = now;
        row.UpdatedByUserId = currentUserId;

        await _dmsDB.Instance.SaveChangesAsync();

        // The returned DTO holds the keys decrypted again from the values just encrypted.
        return MapToDto(row);
    }

    public async Task ResetAsync(int unitId)
    {
        var row = await _dmsDB.DmsUnitAiSettings
            .FirstOrDefaultAsync(x => x.UnitId == unitId);

        if (row == null)
            return;

        // Once the row is gone, later reads give null settings and an enabled assistant.
        _dmsDB.DmsUnitAiSettings.Remove(row);
        await _dmsDB.Instance.SaveChangesAsync();
    }

    private UnitAiSettingsDto MapToDto(DmsUnitAiSetting row)
    {
        return new UnitAiSettingsDto
        {
            Id = row.Id,
            UnitId = row.UnitId,
            ChatbotAssistantEnabled = row.ChatbotAssistantEnabled,

            OpenAiEnabled = row.OpenAiEnabled,
            OpenAiApiKey = DecryptOrNull(row.OpenAiApiKeyEncrypted),
            OpenAiModel = string.IsNullOrWhiteSpace(row.OpenAiModel) ? "gpt-4o-mini" : row.OpenAiModel.Trim(),

            AzureOcrEnabled = row.AzureOcrEnabled,
            AzureOcrEndpoint = TrimOrNull(row.AzureOcrEndpoint),
            AzureOcrKey = DecryptOrNull(row.AzureOcrKeyEncrypted),
            AzureOcrUseOcr = row.AzureOcrUseOcr,
            AzureOcrPricePer1000PagesUsd = row.AzureOcrPricePer1000PagesUsd,

            CreatedAt = row.CreatedAt,
            CreatedByUserId = row.CreatedByUserId,
            UpdatedAt = row.UpdatedAt,
            UpdatedByUserId = row.UpdatedByUserId
        };
    }

    /// <summary>
    /// Blank stored values map to null; any other value goes to Decrypt, which expects the Base64
    /// layout that Encrypt writes.
    /// </summary>
    private string? DecryptOrNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return _encrypt.Decrypt(value);
    }

    private static string? TrimOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Throws a plain Exception with a Romanian message on the first rule that fails; the Azure
    /// endpoint, key and price are checked only when Azure OCR is enabled.
    /// </summary>
    private static void ValidateRequest(SaveUnitAiSettingsRequest request)
    {
        if (request.OpenAiEnabled && string.IsNullOrWhiteSpace(request.OpenAiApiKey))
            throw new Exception("OpenAI este activ, dar cheia OpenAI lipsește.");

        if (request.AzureOcrEnabled)
        {
            if (string.IsNullOrWhiteSpace(request.AzureOcrEndpoint))
                throw new Exception("Azure OCR este activ, dar endpoint-ul lipsește.");

            if (string.IsNullOrWhiteSpace(request.AzureOcrKey))
                throw new Exception("Azure OCR este activ, dar cheia lipsește.");

            if (request.AzureOcrPricePer1000PagesUsd < 0)
                throw new Exception("Tariful Azure OCR nu poate fi negativ.");
        }
    }
}
