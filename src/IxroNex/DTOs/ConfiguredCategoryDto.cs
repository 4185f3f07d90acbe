/*
 * Carries a configured category's id, name and optional abbreviation.
 */
namespace IxroNex.DTOs;

public class ConfiguredCategoryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
}
