/*
 * Returns the current-version, non-folder files of a unit that a user may see through a given
 * perspective, each with that user's rights and sorted by the perspective's saved configuration.
 * The perspective is looked up first, and a missing one ends the call early. The user's department
 * and group ids, the admin flag and the excluded ids then shape one database query for the visible
 * files. Permission rows and register rows for those files, and for their parent folders, are
 * loaded in batches keyed by file id. The rows are then mapped to DTOs, given the user's rights
 * and sorted in memory.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class PerspectiveService : IPerspectiveService
    {
        public async Task<IEnumerable<FilesFolderListDTO>> GetPerspectiveDataAsync(int perspectiveId, int unitId, int userId)
        {
            int languageId = await _authUserService.GetUserLanguageIdAsync(userId);

            // Both the id and the unit must match, so a perspective that belongs to another unit
            // is treated the same as one that does not exist.
            var perspective = await _dmsDB.DmsPerspectives
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == perspectiveId && p.UnitId == unitId);

            // A missing perspective gives an empty sequence, never null, so callers can enumerate
            // the result without checking.
            if (perspective == null)
                return Enumerable.Empty<FilesFolderListDTO>();

            // Only the user's entries with a department id are kept, because the permission checks below call
            // DepartmentId.Value.
            var userDepartmentIds = (await _authDirectory.GetUserDepartmentsAsync(unitId))
                .Where(x => x.UserId == userId && x.DepartmentId.HasValue)
                .Select(x => x.DepartmentId)
                .ToList();

            // Group ids are filtered the same way as department ids, so GroupId.Value below is
            // never read on a null.
            var userGroupIds = (await _authDirectory.GetUserGroupsAsync(unitId))
                .Where(x => x.UserId == userId && x.GroupId.HasValue)
                .Select(x => x.GroupId)
                .ToList();

            bool isAdmin = await IsAdminAsync(userId);
            var systemIds = await GetExcludedThreadIdsAsync(unitId);

            // This only builds the query and sends nothing to the database yet. Non-admins lose
            // every id returned by GetExcludedThreadIdsAsync, while admins keep them. The includes
            // load the related rows that MapLeaf reads.
            var all = _dmsDB.DmsFilesFolders
                .Include(ff => ff.Tags)
                    .ThenInclude(tag => tag.DmsFileTagsTranslations)
                .Include(ff => ff.DmsExtraFieldValues)
                    .ThenInclude(v => v.ExtraField)
                .Include(ff => ff.Category)
                .Include(ff => ff.DmsFileFoldersVersionFileFolders)
                    .ThenInclude(v => v.File)
                .Include(ff => ff.File)
                .Where(ff =>
                    ff.UnitId == unitId &&
                    ff.DeletedDate == null &&
                    ff.IsCurrentVersion == true &&
                    ff.IsFolder == false &&
                    (isAdmin
                        || !systemIds.Contains(ff.Id)));

            // A file passes if the user owns it, if the user is an admin and the file's id is
            // excluded, or if at least one permission row grants preview or download to the user
            // directly or through one of their departments or groups. Being an admin does not show
            // other files. For example, a file whose only matching row grants CanEdit to the
            // user's group is left out unless the user owns it.
            var query = all.Where(ff =>
                ff.UserId == userId ||
                (isAdmin && systemIds.Contains(ff.Id)) ||
                _dmsDB.DmsFilesPermissions.Any(p =>
                    p.FileFolderId == ff.Id &&
                    (p.CanPreview == true || p.CanDownload == true) &&
                    (p.UserId == userId
                        || (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId.Value))
                        || (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value))))
            ).AsQueryable();


            // Only this call runs the visibility query, and the ids and parent ids below are taken
            // from its rows.
            var leafRows = await query.ToListAsync();

            var leafIds = leafRows.Select(f => f.Id).ToList();

            // Parent ids are made distinct so that sibling files add only one entry to the IN list
            // of the parent register query.
            var parentIds = leafRows
                .Where(f => f.ParentId.HasValue)
                .Select(f => f.ParentId.Value)
                .Distinct()
                .ToList();

            // ACL en memoria
            var permsMap = await _dmsDB.DmsFilesPermissions
                .AsNoTracking()
                .Where(p =>
                    leafIds.Contains(p.FileFolderId) &&
                    (
                        (p.UserId != null && p.UserId == userId) ||
                        (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId.Value)) ||
                        (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value))
                    )
                )
                .GroupBy(p => p.FileFolderId)
                .Select(g => new FileRights
                {
                    FileFolderId = g.Key,
                    CanPreview = g.Any(x => x.CanPreview == true),
                    CanDownload = g.Any(x => x.CanDownload == true),
                    CanAddVersion = g.Any(x => x.CanAddVersion == true),
                    CanEdit = g.Any(x => x.CanEdit == true),
                    CanDelete = g.Any(x => x.CanDelete == true),
                    CanViewVersion = g.Any(x => x.CanViewVersions == true),
                    CanSendWorkflow = g.Any(x => x.CanSendToWorkflow == true),
                    CanSign = g.Any(x => x.CanSign == true),
                    CanShareExtern = g.Any(x => x.CanShareExtern == true),
                    CanConnect = g.Any(x => x.CanConnect == true)
                })
                .ToDictionaryAsync(x => x.FileFolderId, x => x);

            // Registros: propios + del padre
            var regFilesOwn = await _dmsDB.DmsRegisters
                .AsNoTracking()
                .Where(r => r.UnitId == unitId && leafIds.Contains(r.FileFolderId))
                .Select(r => new {
                    r.FileFolderId,
                    r.RegistrationNumber,
                    r.PetentId,
                    r.PetentType,
                    r.Date,
                    r.Id
                })
                .OrderByDescending(r => r.Date)
                .ThenByDescending(r => r.Id)
                .ToListAsync();

            // The rows arrive with the newest date first and the highest id first on a tie, so
            // First() picks the latest register of each file. For example, two registers with the
            // same date and ids 5 and 9 resolve to id 9.
            var regMapFiles = regFilesOwn
                .GroupBy(r => r.FileFolderId)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        var first = g.First();
                        return (first.RegistrationNumber, first.PetentId, first.PetentType);
                    }
                );

            Dictionary<int, (string RegistrationNumber, int? PetentId, string PetentType)> regMapParents;

            // When no leaf has a parent, the database round trip is skipped and an empty map is
            // used instead.
            if (parentIds.Count > 0)
            {
                var regParents = await _dmsDB.DmsRegisters
                    .AsNoTracking()
                    .Where(r => r.UnitId == unitId && parentIds.Contains(r.FileFolderId))
                    .Select(r => new {
                        r.FileFolderId,
                        r.RegistrationNumber,
                        r.PetentId,
                        r.PetentType,
                        r.Date,
                        r.Id
                    })
                    .OrderByDescending(r => r.Date)
                    .ThenByDescending(r => r.Id)
                    .ToListAsync();

                regMapParents = regParents
                    .GroupBy(r => r.FileFolderId)
                    .ToDictionary(
                        g => g.Key,
                        g =>
                        {
                            var first = g.First();
                            return (first.RegistrationNumber, first.PetentId, first.PetentType);
                        }
                    );
            }
            else
            {
                regMapParents = new Dictionary<int, (string RegistrationNumber, int? PetentId, string PetentType)>();
            }

            // PetentDirectory para el unitId del perspective
            var petentDirectory = await PetentDirectory.LoadAsync(_authDirectory, unitId);

            // Rows keep the order the database returned them in until SortLeaves runs. The user's
            // rights from permsMap replace the defaults when the file has permission rows for them.
            var list = leafRows.Select(f =>
            {
                var dto = this.ToListDTO(f);
                // Each right is true when any matching row grants it, whether from the user, a
                // department or a group. Files the user sees only through ownership or the admin
                // rule have no entry here, so they keep the rights that MapLeaf sets.
                if (permsMap.TryGetValue(f.Id, out var p)) p.ApplyTo(dto);
                return dto;
            }).ToList();

            // Sort en memoria desde perspective.ConfigJson.leafSort (ruta del leaf)
            LeafSortPayload? leafSort = null;
            // A null ConfigJson is read as "{}". Malformed JSON is caught, which leaves leafSort
            // null instead of failing the whole request.
            try
            {
                var config = JsonSerializer.Deserialize<PerspectiveConfig>(
                    perspective.ConfigJson ?? "{}",
                    _jsonOptions
                );
                leafSort = config?.LeafSort;
            }
            catch { }

            // SortLeaves receives leafSort even when it is null, in the cases where the config had
            // no leafSort or could not be read.
            list = SortLeaves(list, leafSort);

            return list;
        }
        /// <summary>
        /// The leaf rows are mapped through MapLeaf with 0 as its second argument.
        /// </summary>
        private FilesFolderListDTO ToListDTO(DmsFilesFolder f) => MapLeaf(f, 0);
    }
}
