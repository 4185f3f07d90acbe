/*
 * Data shapes for an AI review of a dossier. They cover the dossier context the AI reads (folder,
 * category, prompt and documents), a check result made of per-requirement findings backed by
 * quoted evidence, and a draft, preview and final result for a generated reply document. Evidence
 * and listed documents both carry a FileFolderId, so a quote can be matched to a document in the
 * list. AiDossierResponseContextDto adds a target file name to the context. The preview pairs a
 * draft token with the rendered text and the PDF.
 */
using IxroNex.Models.DocumentManageement;
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Models.DocumentManageement;

public class AiDossierCheckResultDto
{
    public DateTime CheckedAt { get; set; }
    /// <summary>
    /// Status starts as "inconclusive", so a result that is never filled in reports that value
    /// rather than an empty string.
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
    /// Each finding has its own status, with the same "inconclusive" default as the overall result.
    /// </summary>
    public string Status { get; set; } = "inconclusive";
    public string Details { get; set; } = "";
    public List<AiDossierEvidenceDto> Evidence { get; set; } = new();
}

public class AiDossierEvidenceDto
{
    /// <summary>
    /// Uses the same key name as AiDossierDocumentDto.FileFolderId, which lets a quote be tied to
    /// one listed document.
    /// </summary>
    public int FileFolderId { get; set; }
    public string Quote { get; set; } = "";
}

public class AiDossierResponseDraftDto
{
    public string Title { get; set; } = "";
    public List<string> Paragraphs { get; set; } = new();
}

public class AiDossierResponseContextDto : AiDossierContextDto
{
    public string FileName { get; set; } = "";
}

/// <summary>The dossier the AI may read: its folder, category, default prompt and visible documents.</summary>
public class AiDossierContextDto
{
    public int FolderId { get; set; }
    public string FolderName { get; set; } = "";
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public string? Prompt { get; set; }
    public int RestrictedFileCount { get; set; }
    public List<AiDossierDocumentDto> Documents { get; set; } = new();
}

public class AiDossierDocumentDto
{
    public int FileFolderId { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Status { get; set; }
    public string? Warning { get; set; }
}

public class AiDossierResponsePreviewDto
{
    public string DraftToken { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// The PDF bytes encoded as Base64 text, so the preview can travel as a single string in a JSON
    /// body. It stays empty until filled.
    /// </summary>
    public string PdfBase64 { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
}

public class AiDossierResponseResultDto
{
    public int FileId { get; set; }
    public int FileFolderId { get; set; }
    public string FileName { get; set; } = "";
    public string Model { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
}
