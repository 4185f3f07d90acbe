/*
 * Permission kinds with explicit values 1 to 7, declared out of numeric order.
 */
namespace LandeLor.Models.Enums
{
    public enum FilesManagerPermissionsTypes
    {
        Add = 2,
        Delete = 4,
        Download = 5,
        Edit = 3,
        Print = 6,
        Upload = 7,
        View = 1
    }
}
