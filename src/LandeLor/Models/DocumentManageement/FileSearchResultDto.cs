/*
 * Shapes a file search hit: its ids, name, optional size, write time and category, plus lists of
 * child and ancestor nodes that start empty rather than null.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class FileSearchResultDto
    {
        public int Id { get; set; }
        public int FileId { get; set; }
        public string Name { get; set; } = "";
        public int? Size { get; set; }
        public DateTime? LastWriteTime { get; set; }
        public int? CategoryId { get; set; }
        public List<SimpleNodeDto> Children { get; set; } = new();
        public List<SimpleNodeDto> Ancestors { get; set; } = new();
    }
    public class SimpleNodeDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }
}
