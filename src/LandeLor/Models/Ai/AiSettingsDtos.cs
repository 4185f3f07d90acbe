// DTOs of the unit's AI and OCR key settings (KeysSettingsService), beside UnitAiRuntimeSettingsDto.
public class UnitAiSettingsDto
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public bool ChatbotAssistantEnabled { get; set; }
    public bool OpenAiEnabled { get; set; }
    public string? OpenAiApiKey { get; set; }
    /// <summary>
    /// Defaults to the model name "gpt-4o-mini", so a fresh settings object never carries a null
    /// model.
    /// </summary>
    public string OpenAiModel { get; set; } = "gpt-4o-mini";
    public bool AzureOcrEnabled { get; set; }
    public string? AzureOcrEndpoint { get; set; }
    public string? AzureOcrKey { get; set; }
    public bool AzureOcrUseOcr { get; set; }
    public decimal AzureOcrPricePer1000PagesUsd { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int? UpdatedByUserId { get; set; }
}

public class SaveUnitAiSettingsRequest
{
    /// <summary>
    /// Nullable, unlike the request's other flags, so a request can leave it out and stay
    /// distinguishable from an explicit false.
    /// </summary>
    public bool? ChatbotAssistantEnabled { get; set; }
    public bool OpenAiEnabled { get; set; }
    public string? OpenAiApiKey { get; set; }
    /// <summary>
    /// Nullable here, while UnitAiSettingsDto.OpenAiModel has a non-null default.
    /// </summary>
    public string? OpenAiModel { get; set; }
    public bool AzureOcrEnabled { get; set; }
    public string? AzureOcrEndpoint { get; set; }
    public string? AzureOcrKey { get; set; }
    public bool AzureOcrUseOcr { get; set; }
    /// <summary>
    /// Defaults to 1.5 in the request, while UnitAiSettingsDto.AzureOcrPricePer1000PagesUsd has no
    /// initializer and reads 0.
    /// </summary>
    public decimal AzureOcrPricePer1000PagesUsd { get; set; } = 1.5m;
}
