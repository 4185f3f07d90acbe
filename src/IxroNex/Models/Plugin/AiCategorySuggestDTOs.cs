/*
 * Request and response shapes for AI help when filing a document: ranking candidate categories,
 * then extracting field values for a chosen category. The suggest request asks for the Top
 * candidates. The extract request names the category, flags whether inherited fields count, and
 * can carry values the user already entered. The extract response returns the mapped fields, the
 * fields allowed for the category and a separate AiComplete list, plus a review flag, a warning
 * and any detected email or phone.
 */
namespace IxroNex.Models.Plugin;

public class AiSuggestionResponse
{
    /// <summary>
    /// An int, so an unset suggestion reads as 0 rather than null.
    /// </summary>
    public int SuggestedCategoryId { get; set; }
    public double Confidence { get; set; }
    public List<FieldSuggestion> FieldSuggestions { get; set; } = new();
    public List<int> MissingFieldIds { get; set; } = new();
    public string Notes { get; set; } = "";
}

public class FieldSuggestion
{
    public int FieldId { get; set; }
    public string Value { get; set; } = "";
}

public sealed class PluginAiSuggestCategoriesRequestDto
{
    /// <summary>
    /// Defaults to 3 when the request does not set Top.
    /// </summary>
    public int Top { get; set; } = 3;
    public string? Prompt { get; set; }
}

public sealed class PluginAiSuggestCategoriesResponseDto
{
    public List<PluginAiCategoryCandidateDto> Candidates { get; set; } = new();
    public bool NeedsReview { get; set; }
    public string? Warning { get; set; }
    public string? DetectedEmail { get; set; }
    public string? DetectedPhone { get; set; }
}

public sealed class PluginAiCategoryCandidateDto
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    /// <summary>
    /// Nullable, so a candidate can come without a score. This differs from
    /// AiSuggestionResponse.Confidence, which is a plain double.
    /// </summary>
    public decimal? Confidence { get; set; }
    public string? Reason { get; set; }
}

public sealed class PluginAiExtractFieldsRequestDto
{
    public int CategoryId { get; set; }
    public string? Prompt { get; set; }
    public bool IncludeInherited { get; set; }
    /// <summary>
    /// Null or empty when the user has entered nothing. Each entry keys its value by MetadatumId.
    /// </summary>
    public List<PluginMetaUpdateDto>? UserMetadata { get; set; }
    public string? TargetType { get; set; }
}

/// <summary>A value the user already filled for a field; IsBlank marks a field deliberately left empty.</summary>
public sealed class PluginMetaUpdateDto
{
    public int MetadatumId { get; set; }
    public string? Value { get; set; }
    public bool IsBlank { get; set; }
}

public sealed class PluginAiAllowedFieldDto
{
    public int MetadatumId { get; set; }
    public string Name { get; set; } = "";
    public int? Type { get; set; }
}

public sealed class PluginAiExtractFieldsResponseDto
{
    public int CategoryId { get; set; }
    public string DetectedCategoryName { get; set; } = "";
    public List<PluginAiMappedFieldDto> MappedFields { get; set; } = new();
    public bool NeedsReview { get; set; }
    public string? Warning { get; set; }
    public string? DetectedEmail { get; set; }
    public string? DetectedPhone { get; set; }
    public List<PluginAiAllowedFieldDto> AllowedFields { get; set; } = new();
    public List<PluginAiMappedFieldDto> AiComplete { get; set; } = new();
}

public sealed class PluginAiMappedFieldDto
{
    /// <summary>
    /// FieldId is nullable while MetadatumId is not, so a mapped field always has a metadatum id (0
    /// if unset) even when it has no field id.
    /// </summary>
    public int? FieldId { get; set; }
    public string FieldName { get; set; } = "";
    /// <summary>
    /// Defaults to "text" when nothing sets a type.
    /// </summary>
    public string FieldType { get; set; } = "text";
    public string? Value { get; set; }
    public decimal? Confidence { get; set; }
    public int MetadatumId { get; set; }
    public string MetadatumName { get; set; } = "";
    public int? Type { get; set; }
    public string? ValueType { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// NumberValue and DateValue sit beside the string Value and Text, so one field can hold a
    /// parsed form next to its raw text.
    /// </summary>
    public decimal? NumberValue { get; set; }
    public DateTime? DateValue { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public bool IsFromUser { get; set; }
    public string? SemanticGroup { get; set; }
}
