/*
 * Shapes for AI document handling. They include a workflow context-menu model, a ranked list of
 * category candidates with confidence and reason, a metadata extraction result with missing field
 * ids, and a field description giving label, type, required flag, allowed enum values and hint.
 */
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Models.Plugin;

public class WorkflowContextMenuApiModel
{
    /// <summary>
    /// Declared non-nullable but has no initializer, so StepType is null until set.
    /// </summary>
    public string StepType { get; set; }
    public bool IsIndividual { get; set; }
    public List<string> Deliverables { get; set; } = new();
}

public sealed class AiCategoryCandidatesResponse
{
    public List<AiCategoryCandidate> Candidates { get; set; } = new();
    public string Notes { get; set; } = "";
}

public sealed class AiCategoryCandidate
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    /// <summary>
    /// A double here, unlike the decimal? used by PluginAiCategoryCandidateDto.
    /// </summary>
    public double Confidence { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class AiMetadataExtractionResponse
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public double Confidence { get; set; }
    public List<AiExtractedMetadataField> Fields { get; set; } = new();
    public List<int> MissingFieldIds { get; set; } = new();
    public string Notes { get; set; } = "";
}

public sealed class AiDocumentField
{
    public int FieldId { get; set; }
    public string Label { get; set; } = "";
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so readers can iterate it without a null check.
    /// </summary>
    public List<string> EnumValues { get; set; } = new();
    public string Hint { get; set; } = "";
}

/// <summary>One field of an AI metadata extraction; nothing reads its members yet.</summary>
public sealed class AiExtractedMetadataField
{
}
