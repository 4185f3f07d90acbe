/*
 * Shapes for configuring an embeddable portal section of cards, a save request, and the generated
 * JavaScript result. They match the MonitorOficialSection types member for member. Cards hold
 * sub-cards that nest recursively, and SortOrder orders each card among its siblings.
 */
namespace IxroNex.Models.PortalSection;

// ── Response DTOs ────────────────────────────

public class PortalSectionConfigDto
{
    public int? Id { get; set; }
    /// <summary>
    /// null! only silences the nullable warning, so callers must set Name.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? EmbedKey { get; set; }
    public bool IsActive { get; set; }
    public List<PortalCardDto> Cards { get; set; } = new();
}

public class PortalCardDto
{
    public int? Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public string? Description { get; set; }
    public bool HasSubCards { get; set; }
    public string? ActionType { get; set; }
    public int? ActionCategoryId { get; set; }
    public string? ActionUrl { get; set; }
    public int SortOrder { get; set; }
    public List<PortalSubCardDto> SubCards { get; set; } = new();
}

/// <summary>
/// Has no Color or Description, unlike PortalCardDto, and nests its own list of sub-cards.
/// </summary>
public class PortalSubCardDto
{
    public int? Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Icon { get; set; }
    public bool HasSubCards { get; set; }
    public string? ActionType { get; set; }
    public int? ActionCategoryId { get; set; }
    public string? ActionUrl { get; set; }
    public int SortOrder { get; set; }
    public List<PortalSubCardDto> SubCards { get; set; } = new();
}

// ── Request DTOs ─────────────────────────────

public class SavePortalSectionRequest
{
    public string Name { get; set; } = null!;
    /// <summary>
    /// Defaults to true, so a request that never sets IsActive saves an active section.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public List<PortalCardDto> Cards { get; set; } = new();
}

// ── Generate JS response ──────────────────────

public class GenerateJsResult
{
    public string Js { get; set; } = null!;
    public string? EmbedKey { get; set; }
}
