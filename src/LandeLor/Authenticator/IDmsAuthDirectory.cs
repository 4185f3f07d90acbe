/*
 * Declares the asynchronous contract for reading and saving directory records, plus a small
 * interface for records that carry an integer Id and a nullable UnitId. Almost every read takes an
 * optional unit id that defaults to null, so it can be called with no arguments. The save methods
 * take the same optional unit id as the reads and each yields an int.
 */
using IxroNex.Models.DocumentManageement;

namespace LandeLor.Authenticator;

public interface IDmsAuthDirectory
{
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryPerson>> GetPersonsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryCompany>> GetCompaniesAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryCompanyContactPerson>> GetCompanyContactPeopleAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryCompanyLocation>> GetCompanyLocationsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryAddress>> GetAddressesAsync(int? unitId = null);
    /// <summary>
    /// The list readers for units, users, departments, groups and the rest all share the same
    /// optional int? unitId parameter, so a call such as GetUnitsAsync() passes null.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryUnit>> GetUnitsAsync(int? unitId = null);
    /// <summary>
    /// Unlike the list readers, this read requires a unit id: the parameter is a non-nullable int
    /// with no default.
    /// </summary>
    System.Threading.Tasks.Task<IxroNex.Models.DocumentManageement.UnitInfoDTO> GetUnitInfoAsync(int unitId);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryUser>> GetUsersAsync(int? unitId = null);
    /// <summary>
    /// This overload takes a DirectoryQuery instead of a unit id; a call to GetUsersAsync() with no
    /// arguments binds to the int? overload, because this one has no default.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryUser>> GetUsersAsync(DirectoryQuery query);
    /// <summary>
    /// Because of params, callers may pass ids one by one, as an array, or not at all, which gives
    /// an empty array.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryUser>> GetUsersByIdsAsync(params int[] ids);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryUserDepartment>> GetUserDepartmentsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryUserGroup>> GetUserGroupsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryDepartment>> GetDepartmentsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryGroup>> GetGroupsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryClientsOld>> GetClientsOldsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryCommunBuilding>> GetCommunBuildingsAsync(int? unitId = null);
    System.Threading.Tasks.Task<System.Collections.Generic.List<DirectoryNetopiaPayment>> GetNetopiaPaymentsAsync(int? unitId = null);

    /// <summary>
    /// Each save takes the record and the same optional unit id as the reads, and returns an int.
    /// </summary>
    System.Threading.Tasks.Task<int> SavePersonAsync(DirectoryPerson value, int? unitId = null);
    System.Threading.Tasks.Task<int> SaveCompanyAsync(DirectoryCompany value, int? unitId = null);
    System.Threading.Tasks.Task<int> SaveCompanyContactPersonAsync(DirectoryCompanyContactPerson value, int? unitId = null);
    System.Threading.Tasks.Task<int> SaveCompanyLocationAsync(DirectoryCompanyLocation value, int? unitId = null);
    System.Threading.Tasks.Task<int> SaveAddressAsync(DirectoryAddress value, int? unitId = null);
}

/// <summary>
/// Id is readable and writable, and UnitId is nullable, so a record implementing this interface may
/// hold no unit.
/// </summary>
public interface IDmsAuthWritable
{
    int Id { get; set; }
    int? UnitId { get; set; }
}
