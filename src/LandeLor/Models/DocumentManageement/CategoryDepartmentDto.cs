/*
 * Holds an id and an optional name for one entry.
 */
namespace LandeLor.Models.DocumentManageement;

public class CategoryDepartmentDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
}
