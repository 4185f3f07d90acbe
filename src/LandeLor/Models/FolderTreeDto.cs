/*
 * Defines a folder tree node that holds its child nodes, plus a flat pair of folder id and name.
 */
namespace LandeLor.Models;

public class FolderTreeDto
{
    public int FileFolderId { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; } = "";
    public List<FolderTreeDto> Children { get; set; } = new();
}

public class FolderSelectDto
{
    public int FileFolderId { get; set; }
    public string Name { get; set; } = "";
}
