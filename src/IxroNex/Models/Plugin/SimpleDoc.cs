/*
 * Small requests for tree edits: moving an item under a new parent, renaming it, and inheriting
 * from another item's version. Each names the item by an integer id.
 */
namespace IxroNex.Models.Plugin;

public class SimpleDoc
{
    public string Name { get; set; }
}

public class MoveItemReq
{
    public int ItemId { get; set; }
    public int NewParentId { get; set; }
}

public class RenameItemReq
{
    public int ItemId { get; set; }
    public string NewName { get; set; } = "";
}

public class InheritReq
{
    public int ItemId { get; set; }
    public int ParentVersionItemId { get; set; }
}
