/*
 * Assigns a category id to a file or folder given by id.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class SetCategoryDto
    {
        public int FileFolderId { get; set; }
        public int CategoryId { get; set; }
    }
}
