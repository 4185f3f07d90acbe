using System.Threading.Tasks;
using System.Collections.Generic;

namespace LandeLor.Interfaces;

/// <summary>
/// applyRecursively defaults to false, so the set and delete calls touch only the given item unless
/// the caller asks for descendants.
/// </summary>
public interface IPermissionsService
{
    /// <summary>
    /// Returns a bool instead of throwing, so callers must check it to learn whether the change was
    /// applied.
    /// </summary>
    Task<bool> SetFilePermissions(FilePermissionDTO dto, bool applyRecursively = false);

    /// <summary>
    /// Lists the permission entries stored for this item.
    /// </summary>
    Task<List<FilePermissionDTO>> GetFilePermissions(int fileFolderId);

    /// <summary>
    /// Takes the same DTO shape as SetFilePermissions, so callers can remove an entry by passing
    /// back one read from GetFilePermissions.
    /// </summary>
    Task<bool> DeleteFilePermission(FilePermissionDTO dto, bool applyRecursively = false);

    /// <summary>
    /// Reemplaza los permisos heredados del departamento en "fileFolderId" con la plantilla indicada.
    /// Solo afecta a vínculos con birthplace=2. Los de otros orígenes y los explícitos se conservan.
    /// </summary>
    Task<bool> SetPermissionsForDepartment(int fileFolderId, int departmentId, FilePermissionDTO permissionTemplate);

    /// <summary>
    /// Reemplaza los permisos heredados del grupo en "fileFolderId" con la plantilla indicada.
    /// Solo afecta a vínculos con birthplace=3. Los de otros orígenes y los explícitos se conservan.
    /// </summary>
    Task<bool> SetPermissionsForGroup(int fileFolderId, int groupId, FilePermissionDTO permissionTemplate);

    /// <summary>
    /// Calcula los permisos del usuario autenticado sobre un elemento, aplicando casa adentro (3.ii).
    /// </summary>
    Task<FilePermissionEffectiveDTO> GetMyEffectivePermissions(int fileFolderId);

    /// <summary>
    /// Calcula los permisos de otro usuario sobre un elemento, aplicando casa adentro (3.ii).
    /// </summary>
    Task<FilePermissionEffectiveDTO> GetEffectivePermissions(int fileFolderId, int userId);
}
