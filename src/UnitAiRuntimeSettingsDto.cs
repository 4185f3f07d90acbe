/// <summary>
/// Holds an OpenAI switch, key and model (default gpt-4o-mini), plus an Azure OCR switch, endpoint,
/// key, OCR flag and USD price per 1000 pages (default 1.5).
/// </summary>
public class UnitAiRuntimeSettingsDto
{
    public bool OpenAiEnabled { get; set; }
    
    public string? OpenAiApiKey { get; set; }
    
    public string OpenAiModel { get; set; } = "gpt-4o-mini";
    
    public bool AzureOcrEnabled { get; set; }
    
    public string? AzureOcrEndpoint { get; set; }
    
    public string? AzureOcrKey { get; set; }
    
    public bool AzureOcrUseOcr { get; set; }
    
    public decimal AzureOcrPricePer1000PagesUsd { get; set; } = 1.5m;
}
