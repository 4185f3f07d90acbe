/*
 * Reads the entry's owner and unit, then asks the auth directory for the user's department and
 * group memberships within that unit. It then loads every permission row of the entry that names
 * the user or one of those departments or groups in a single query. The resulting flags are folded
 * into one DTO.
 */
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;

namespace LandeLor.Services
{
    /// <summary>
    /// A user's rights on a file entry: the owner has every right; otherwise the rights of the
    /// entry's rows for the user, the user's departments and groups are OR-ed. Writing permission
    /// rows is called by no job.
    /// </summary>
    public class PermissionsService : IPermissionsService
    {
        private readonly IApplicationDbContext _dmsDB;
        private readonly IDmsAuthDirectory _authDirectory;

        public PermissionsService(IApplicationDbContext dmsDB, IDmsAuthDirectory authDirectory)
        {
            _dmsDB = dmsDB;
            _authDirectory = authDirectory;
        }

        public async Task<FilePermissionEffectiveDTO> GetEffectivePermissions(int fileFolderId, int userId)
        {
            // Only the owner and unit are projected, and AsNoTracking keeps the read out of the
            // change tracker because nothing here is saved.
            var item = await _dmsDB.DmsFilesFolders.AsNoTracking()
                .Where(f => f.Id == fileFolderId).Select(f => new { f.UserId, f.UnitId }).FirstOrDefaultAsync();
            // An unknown id yields a freshly constructed DTO with no flag set explicitly, not an
            // exception.
            if (item == null) return new FilePermissionEffectiveDTO();
            if (item.UserId == userId)
                return new FilePermissionEffectiveDTO { IsOwner = true, CanPreview = true, CanAddFile = true, CanSendWorkflow = true };

            // The directory returns every membership of the unit, so the user filter is applied
            // here. Entries without a department id are dropped so the later Contains works on
            // plain ints.
            var departmentIds = (await _authDirectory.GetUserDepartmentsAsync(item.UnitId))
                .Where(x => x.UserId == userId && x.DepartmentId.HasValue).Select(x => x.DepartmentId!.Value).ToList();
            var groupIds = (await _authDirectory.GetUserGroupsAsync(item.UnitId))
                .Where(x => x.UserId == userId && x.GroupId.HasValue).Select(x => x.GroupId!.Value).ToList();
            // The Contains calls become SQL IN lists. With empty department and group lists, only
            // rows granted to the user directly can match.
            var rows = await _dmsDB.DmsFilesPermissions.AsNoTracking()
                .Where(p => p.FileFolderId == fileFolderId
                    && (p.UserId == userId
                        || (p.DepartmentId != null && departmentIds.Contains(p.DepartmentId.Value))
                        || (p.GroupId != null && groupIds.Contains(p.GroupId.Value))))
                .ToListAsync();
            // A right holds when any matched row sets it to exactly true, so a null or false flag
            // never grants anything. IsOwner stays false on this path.
            return new FilePermissionEffectiveDTO
            {
                CanPreview = rows.Any(p => p.CanPreview == true),
                // Adding a file to a folder is an edit of the folder.
                CanAddFile = rows.Any(p => p.CanEdit == true),
                CanSendWorkflow = rows.Any(p => p.CanSendToWorkflow == true)
            };
        }

        public Task<FilePermissionEffectiveDTO> GetMyEffectivePermissions(int fileFolderId) => throw NotUsed();
        public Task<bool> SetFilePermissions(FilePermissionDTO dto, bool applyRecursively = false) => throw NotUsed();
        public Task<List<FilePermissionDTO>> GetFilePermissions(int fileFolderId) => throw NotUsed();
        public Task<bool> DeleteFilePermission(FilePermissionDTO dto, bool applyRecursively = false) => throw NotUsed();
        public Task<bool> SetPermissionsForDepartment(int fileFolderId, int departmentId, FilePermissionDTO permissionTemplate) => throw NotUsed();
        public Task<bool> SetPermissionsForGroup(int fileFolderId, int groupId, FilePermissionDTO permissionTemplate) => throw NotUsed();

        private static NotSupportedException NotUsed() => new("Funcția nu este disponibilă în această versiune.");
    }
}
