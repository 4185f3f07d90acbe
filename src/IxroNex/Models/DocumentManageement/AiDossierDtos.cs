using IxroNex.Models.DocumentManageement;
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Models.DocumentManageement;

public class AiDossierCheckResultDto
{
    public DateTime CheckedAt { get; set; }
    /// <summary>
    /// Starts as "inconclusive", so a result that never gets a status reads as inconclusive.
    /// </summary>
    public string Status { get; set; } = "inconclusive";
    public string Summary { get; set; } = "";
    public List<AiDossierFindingDto> Checks { get; set; } = new();
    public List<AiDossierDocumentDto> Documents { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string Model { get; set; } = "";
}

public class AiDossierFindingDto
{
    public string Requirement { get; set; } = "";
    /// <summary>
    /// Each finding also defaults to "inconclusive" on its own, apart from the overall Status.
    /// </summary>
    public string Status { get; set; } = "inconclusive";
    public string Details { get; set; } = "";
    public List<AiDossierEvidenceDto> Evidence { get; set; } = new();
}

public class AiDossierEvidenceDto
{
    /// <summary>
    /// Refers to an entry in Documents by its FileFolderId.
    /// </summary>
    public int FileFolderId { get; set; }
    public string Quote { get; set; } = "";
}

public class AiDossierResponseDraftDto
{
    public string Title { get; set; } = "";
    public List<string> Paragraphs { get; set; } = new();
}

/// <summary>
/// Adds only FileName to the dossier context.
/// </summary>
public class AiDossierResponseContextDto : AiDossierContextDto
{
    public string FileName { get; set; } = "";
}
