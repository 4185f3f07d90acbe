/*
 * Carries a department's directory fields and, when a lookup by id is given, builds its chain of
 * parent departments recursively from that lookup.
 */
using LandeLor.Authenticator;

namespace LandeLor.Models;

public class DepartmentDTO
{
    public int Id { get; set; }
    public int? UnitId { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public string? EmailAddress { get; set; }
    public int? ParentId { get; set; }
    public DepartmentDTO? ParentDepartment { get; set; }
    public string? LeaderName { get; set; }
    public int? LeaderId { get; set; }

    public DepartmentDTO() { }

    /// <summary>Maps flat directory row; optional <paramref name="lookup"/> resolves nested parent without DB round-trips.</summary>
    public DepartmentDTO(DirectoryDepartment department, Dictionary<int, DirectoryDepartment>? lookup = null)
        : this(department, lookup, new HashSet<int>()) { }

    /// <summary>
    /// One visited set is shared across the whole chain so that an already mapped id stops the
    /// recursion. For example, with A→B→A you get A whose parent is B, and B's ParentDepartment
    /// stays null.
    /// </summary>
    private DepartmentDTO(DirectoryDepartment department, Dictionary<int, DirectoryDepartment>? lookup, HashSet<int> visited)
    {
        Id = department.Id;
        UnitId = department.UnitId;
        Name = department.Name;
        Code = department.Code;
        EmailAddress = department.EmailAddress;
        ParentId = department.ParentId;

        visited.Add(Id);
        // The chain ends when ParentId is null, when no lookup is passed, or when the parent id is
        // not in the lookup. ParentId itself is kept in all these cases.
        if (ParentId.HasValue && lookup != null
            && lookup.TryGetValue(ParentId.Value, out var parent) && !visited.Contains(parent.Id))
            ParentDepartment = new DepartmentDTO(parent, lookup, visited);
    }
}
