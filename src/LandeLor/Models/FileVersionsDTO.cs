/*
 * Describes one version of a file, linking it to its file, to the version before it and to its
 * category.
 */
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Models;

public class FileVersionsDTO
{
    public int Id { get; set; }                     // Version ID
    public int FileId { get; set; }
    public string Name { get; set; }
    public int? Size { get; set; }
    public bool? IsCurrentVersion { get; set; }
    public int? PreviousVersionId { get; set; }
    public string? CreatedBy { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>
    /// TagIds and Tags both start empty and are set separately, and nothing in this class keeps
    /// them in step.
    /// </summary>
    public List<int> TagIds { get; set; } = new List<int>();
    public DateTime? LastWriteTime { get; set; }
    public List<TagsDTO> Tags { get; set; } = new();
}
