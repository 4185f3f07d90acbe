/*
 * Names a source unit and category, a target unit and category, and a flag saying whether existing
 * target data is replaced.
 */
namespace LandeLor.Models.DocumentManageement;

public class InitializeCategoryMetadataDTO
{
    public int SourceUnitId { get; set; }
    public int SourceCategoryId { get; set; }
    public int TargetUnitId { get; set; }
    public int TargetCategoryId { get; set; }
    public bool ReplaceExisting { get; set; }
}
