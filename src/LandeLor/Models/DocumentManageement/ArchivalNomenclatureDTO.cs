/*
 * Holds the display fields of an archival nomenclature entry, giving its document type,
 * classification and secondary register by name.
 */
namespace LandeLor.Models.DocumentManageement;

public class ArchivalNomenclatureDTO
{
    public string? DocumentTypeName { get; set; }
    public string? ClassificationName { get; set; }
    public string? Name { get; set; }
    public string? Abbreviation { get; set; }
    public int? RetentionPeriod { get; set; }
    public string? SecondaryRegisterName { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add names without a null check.
    /// </summary>
    public List<string> MetadataNames { get; set; } = new List<string>();
}
