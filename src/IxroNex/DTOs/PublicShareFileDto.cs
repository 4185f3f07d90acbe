namespace IxroNex.DTOs;

/// <summary>A file of a public share (PublicShareListDto.Files).</summary>
public class PublicShareFileDto
{
    public int FileFolderId { get; set; }
    public string Name { get; set; } = "";
}
