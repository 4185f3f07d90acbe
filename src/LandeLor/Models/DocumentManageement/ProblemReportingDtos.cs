/*
 * Three transfer shapes: a register status with code, name, optional color and sort position; an
 * id paired with a new display order; and a tag entry tying a tag id to a language object that is
 * null until set.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class RegisterStatusDTO
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Color { get; set; }
        public int SortOrder { get; set; }
    }

    public class ReorderExtraFieldDTO
    {
        public int Id { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class TagTrDTO
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int TagId { get; set; }
        public GeneralObjDTO Language { get; set; }

    }
}
