/*
 * Shapes for configuring an embeddable section of cards: the stored configuration, a save request,
 * and the result of generating its JavaScript. Cards hold sub-cards, and each sub-card holds its
 * own list of sub-cards, so the tree can nest to any depth. Every card and sub-card carries a
 * HasSubCards flag, an action (a type, an optional category id and an optional URL) and a
 * SortOrder for placing it among its siblings.
 */
namespace IxroNex.Models.MonitorOficialSection;

// ── Response DTOs ────────────────────────────

public class MonitorOficialSectionConfigDto
{
    public int? Id { get; set; }
    /// <summary>
    /// null! only silences the nullable warning. Name is really null until set, so callers must
    /// assign it.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? EmbedKey { get; set; }
    public bool IsActive { get; set; }
    public List<MonitorOficialCardDto> Cards { get; set; } = new();
}

public class MonitorOficialCardDto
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
    public List<MonitorOficialSubCardDto> SubCards { get; set; } = new();
}

/// <summary>
/// Unlike a card, a sub-card has no Color or Description.
/// </summary>
public class MonitorOficialSubCardDto
{
    public int? Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Icon { get; set; }
    public bool HasSubCards { get; set; }
    public string? ActionType { get; set; }
    public int? ActionCategoryId { get; set; }
    public string? ActionUrl { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// This is the same type as its parent, which makes the tree recursive. The default empty list
    /// is what ends it at a leaf.
    /// </summary>
    public List<MonitorOficialSubCardDto> SubCards { get; set; } = new();
}

// ── Request DTOs ─────────────────────────────

public class SaveMonitorOficialSectionRequest
{
    public string Name { get; set; } = null!;
    /// <summary>
    /// Defaults to true, so a request that never sets IsActive saves an active section.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public List<MonitorOficialCardDto> Cards { get; set; } = new();
}

// ── Generate JS response ──────────────────────

public class GenerateMonitorOficialJsResult
{
    /// <summary>
    /// The generated script text, returned with the section's embed key, which may be null.
    /// </summary>
    public string Js { get; set; } = null!;
    public string? EmbedKey { get; set; }
}
