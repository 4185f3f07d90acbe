/*
 * Pairs a file-folder id with a destination folder id, which may be null.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class MoveFileFolderDto
    {
        public int FileFolderId { get; set; }
        public int? DestinationFolderId { get; set; }
    }
}
