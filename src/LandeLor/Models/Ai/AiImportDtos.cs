// DTOs of the AI import (IAIImportService): requests, answers and what the AI returns.
public class AIImportStartRequest
{
    public string? Prompt { get; set; }
    /// <summary>
    /// Initialized to an empty list, so a body that omits CategoryIds still deserializes to a list
    /// that can be iterated without a null check.
    /// </summary>
    public List<int> CategoryIds { get; set; } = new();
    public bool CreateCategories { get; set; }
    /// <summary>
    /// Nullable, so a start request may leave the target folder unset.
    /// </summary>
    public int? FolderId { get; set; }
    public string? ImportFolderName { get; set; }
    public string? SubFolderPath { get; set; }
    public bool DryRun { get; set; }
}

public class AIImportStartResponse
{
    public int JobId { get; set; }
    public string? Status { get; set; }
    public int FilesCount { get; set; }
    public int? FileFolderId { get; set; }
}

public class AIImportPdfBytesMinimalRequest
{
    /// <summary>
    /// Defaults to an empty array, not null, so a body without bytes gives Length 0 rather than a
    /// null reference.
    /// </summary>
    public byte[] FileBytes { get; set; } = Array.Empty<byte>();
    public string? FileName { get; set; }
}

public class AIImportJobStatusResponse
{
    public int Id { get; set; }
    public int JobId { get; set; }
    public string? Status { get; set; }
    public bool Ready { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedAt, which reads DateTime.MinValue when never set.
    /// </summary>
    public DateTime? FinishedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public AIImportJobStatusSummary? Summary { get; set; }
    public List<AIImportJobStatusFile> Files { get; set; } = new();
    /// <summary>
    /// These four counters are independent ints beside the Files, Items and Summary members. No
    /// member computes one from another, so whoever fills the response keeps them consistent.
    /// </summary>
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public int SucceededFiles { get; set; }
    public int FailedFiles { get; set; }
    public List<AIImportJobFileItemDto> Items { get; set; } = new();
}

public class AIImportJobStatusSummary
{
    public int Total { get; set; }
    public int Queued { get; set; }
    public int Processing { get; set; }
    public int Done { get; set; }
    public int Failed { get; set; }
}

public class AIImportJobStatusFile
{
    public int Id { get; set; }
    public string? FileName { get; set; }
    /// <summary>
    /// A long, so sizes past int's limit of about 2 GiB fit; null leaves the size unstated.
    /// </summary>
    public long? SizeBytes { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public int? DMSFileId { get; set; }
}

public class AIImportJobFileItemDto
{
    public int FileId { get; set; }
    public int MetadataId { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public string? DetectedLanguage { get; set; }
    public string? DocumentType { get; set; }
    public string? Summary { get; set; }
    /// <summary>
    /// Starts as an empty list, so an item with no tags serializes as [] rather than null.
    /// </summary>
    public List<string> SuggestedTags { get; set; } = new();
}

public class AIImportFinalizeRequest
{
    /// <summary>
    /// Nullable with no initializer, unlike the lists above, so a request without overrides leaves
    /// this null and readers must check it.
    /// </summary>
    public List<AIImportFinalizeOverride>? Overrides { get; set; }
}

/// <summary>
/// Pairs one import file, by ImportFileId, with the category to put it in.
/// </summary>
public class AIImportFinalizeOverride
{
    public int ImportFileId { get; set; }
    public int CategoryId { get; set; }
}

public class AIImportOverrideCategoryRequest
{
    public int ImportFileId { get; set; }
    public int CategoryId { get; set; }
}

public class AIImportClassifyRequest
{
    public List<int> CategoryIds { get; set; } = new();
    public string? Prompt { get; set; }
}

public class AIImportClassifyForCategoryRequest
{
    public int UnitId { get; set; }
    public int CategoryId { get; set; }
    public string? Prompt { get; set; }
    /// <summary>The categories offered, one "#.ID name" entry each.</summary>
    public List<string>? AvailableCategories { get; set; }
}

public class AIImportClassifyResponse
{
    public bool Success { get; set; }
    public string? Decision { get; set; }
    public string? Reason { get; set; }
    public bool IsHardcodedMatch { get; set; }
    /// <summary>
    /// A plain int, unlike the nullable CategoryId of AIImportAiPickResult, so a response with no
    /// category reads 0.
    /// </summary>
    public int CategoryId { get; set; }
    public string? DetectedCategoryName { get; set; }
    public bool NeedsReview { get; set; }
    public string? Warning { get; set; }
    public string? DetectedEmail { get; set; }
    public string? DetectedPhone { get; set; }
    public List<AIImportMappedFieldDto> MappedFields { get; set; } = new();
}

public class AIImportMappedFieldDto
{
    public int? CategoryId { get; set; }
    public string? DetectedCategoryName { get; set; }
    /// <summary>
    /// FieldName starts empty and FieldType starts as "text", so a fresh entry never holds null in
    /// either.
    /// </summary>
    public string FieldName { get; set; } = "";
    public string FieldType { get; set; } = "text";
    public string? Value { get; set; }
    /// <summary>
    /// Confidence is decimal? here but double? in AIImportAiField and AiFieldValue. C# converts
    /// between these only by explicit cast, and casting a NaN or infinite double to decimal throws
    /// OverflowException.
    /// </summary>
    public decimal? Confidence { get; set; }
}

public class AIImportAiPickResult
{
    public bool IsMatch { get; set; }
    public int? CategoryId { get; set; }
    public decimal? CategoryConfidence { get; set; }
    public string? Reason { get; set; }
    public List<AIImportAiField> Fields { get; set; } = new();
}

public class AIImportAiField
{
    public int? FieldId { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
    public double? Confidence { get; set; }
}

public class AiCreateCategoryResult
{
    public string? CategoryName { get; set; }
    public string? CategoryKey { get; set; }
    /// <summary>
    /// FieldsSchema and FieldsValues are separate lists, both empty at first; Name is the only
    /// member their two entry types share.
    /// </summary>
    public List<AiFieldSchema> FieldsSchema { get; set; } = new();
    public List<AiFieldValue> FieldsValues { get; set; } = new();
}

public class AiFieldSchema
{
    public string? Name { get; set; }
    public string? Type { get; set; }
}

public class AiFieldValue
{
    public string? Name { get; set; }
    public string? Value { get; set; }
    public double? Confidence { get; set; }
}

public class SystemFacturiFoldersResponse
{
    /// <summary>
    /// Every id here is a non-nullable int, so one left unset reads 0.
    /// </summary>
    public int SystemFolderId { get; set; }
    public int FacturiFolderId { get; set; }
    public int FacturiDeIntrareFolderId { get; set; }
    public int FacturiDeIesireFolderId { get; set; }
}

public class SystemSuccesiuniFoldersResponse
{
    public int SystemFolderId { get; set; }
    public int SuccesiuniFolderId { get; set; }
}

public class SystemArchiveFoldersResponse
{
    public int SystemFolderId { get; set; }
    public int ArchiveFolderId { get; set; }
    public int YearFolderId { get; set; }
    public int Year { get; set; }
}
