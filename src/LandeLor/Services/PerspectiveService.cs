/*
 * Lists, creates, edits and deletes perspectives, which are per-unit views each tied to a system
 * id, using an EF Core context plus an auth directory for department and group membership. Reading
 * lists filters perspectives by the systems a user can reach, and admins get every live root
 * folder across all units as the system list. Create, update and delete first check the admin
 * table, which is global rather than per unit. The two file lookups pass through to
 * GetPerspectiveTreeAsync and GetPerspectiveDataAsync with perspectiveId moved to the first
 * position.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Services
{
    public partial class PerspectiveService : IPerspectiveService
    {
        private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
        private readonly SyviTecDB.Models.IApplicationDbContext _dmsDB;
        private readonly IDmsAuthDirectory _authDirectory;
        private readonly PELVAVIOPelrelin.Authenticator.Client.IUserService _authUserService;

        public PerspectiveService(SyviTecDB.Models.IApplicationDbContext dmsDB, IDmsAuthDirectory authDirectory, PELVAVIOPelrelin.Authenticator.Client.IUserService authUserService)
        {
            _dmsDB = dmsDB;
            _authDirectory = authDirectory;
            _authUserService = authUserService;
        }

        public async Task<IEnumerable<PerspectiveDTO>> GetUserPerspectivesAsync(int unitId, int userId)
        {
            // Admin status is any DmsUserAdmins row for the user, whatever the unit.
            var isAdmin = await _dmsDB.DmsUserAdmins.AnyAsync(x => x.UserId == userId);

            if (isAdmin)
            {
                // With no arguments the system list spans every unit's root folders; the UnitId
                // test in the query below is what keeps the result to the requested unit.
                var allSystemIds = await DiscoverAccessibleSystemIdsAsync();

                return await _dmsDB.DmsPerspectives
                    .Where(p => p.UnitId == unitId && p.SystemId.HasValue && allSystemIds.Contains(p.SystemId.Value))
                    .OrderBy(p => p.SortOrder)
                    .Select(p => new PerspectiveDTO
                    {
                        Id          = p.Id,
                        Name        = p.Name,
                        Description = p.Description,
                        Icon        = p.Icon,
                        SystemId    = p.SystemId,
                        Template    = p.Template,
                        SortOrder   = p.SortOrder,
                        IsSystem    = p.IsSystem
                    })
                    .ToListAsync();
            }

            // Discover system IDs from both direct access and category access,
            // so users with folder/category permissions can also see perspectives
            var accessibleSystemIds = await DiscoverAccessibleSystemIdsAsync(unitId, userId);

            // Perspectives with a null SystemId are dropped on both paths, so they never reach
            // admins or anyone else.
            return await _dmsDB.DmsPerspectives
                .Where(p =>
                    p.UnitId == unitId &&
                    p.SystemId.HasValue &&
                    accessibleSystemIds.Contains(p.SystemId.Value))
                .OrderBy(p => p.SortOrder)
                .Select(p => new PerspectiveDTO
                {
                    Id          = p.Id,
                    Name        = p.Name,
                    Description = p.Description,
                    Icon        = p.Icon,
                    SystemId    = p.SystemId,
                    Template    = p.Template,
                    SortOrder   = p.SortOrder,
                    IsSystem    = p.IsSystem
                })
                .ToListAsync();
        }

        public async Task<PerspectiveDTO> CreatePerspectiveAsync(
            CreatePerspectiveRequest request, int unitId, int userId)
        {
            // Same check as IsAdminAsync but synchronous; a non-admin is rejected before any
            // transaction is opened.
            var isAdmin = _dmsDB.DmsUserAdmins.Any(x => x.UserId == userId);
            if (!isAdmin) throw new UnauthorizedAccessException("Only admins can create perspectives");

            // The using disposes the transaction, so if SaveChangesAsync throws, Commit is skipped
            // and the uncommitted work is rolled back on dispose.
            using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();

            // ConfigJson is not set on creation, and EntryDate and ModDate come from two separate
            // clock reads, so they can differ by a tick.
            var perspective = new DmsPerspective
            {
                UnitId       = unitId,
                Name         = request.Name,
                Description  = request.Description,
                Icon         = request.Icon,
                SystemId     = request.SystemId,
                Template     = request.Template,
                CategoryId   = request.CategoryId,
                TypeColumn   = request.TypeColumn,
                Guid         = Guid.NewGuid(),
                EntryDate    = DateTime.UtcNow,
                ModDate      = DateTime.UtcNow,
                SortOrder    = request.SortOrder,
                IsSystem     = request.IsSystem
            };

            _dmsDB.DmsPerspectives.Add(perspective);
            // The DTO below reads perspective.Id after this save, which is when EF fills in a
            // database-generated key.
            await _dmsDB.Instance.SaveChangesAsync();

            transaction.Commit();

            // Unlike ToPerspectiveDTO, this result leaves CategoryId, TypeColumn and ConfigJson
            // unset.
            return new PerspectiveDTO
            {
                Id          = perspective.Id,
                Name        = perspective.Name,
                Description = perspective.Description,
                Icon        = perspective.Icon,
                SystemId    = request.SystemId,
                Template    = perspective.Template,
                SortOrder   = perspective.SortOrder,
                IsSystem    = perspective.IsSystem
            };
        }
        public Task<IEnumerable<PerspectiveDTO>> GetPerspectivesForUserAsync(int unitId, int userId) => GetUserPerspectivesAsync(unitId, userId);

        public Task<IEnumerable<FilesFolderListDTO>> GetFilesByPerspectiveAsync(int unitId, int userId, int perspectiveId) => GetPerspectiveTreeAsync(perspectiveId, unitId, userId);

        public Task<IEnumerable<FilesFolderListDTO>> GetFilesFlatForPerspectiveAsync(int unitId, int userId, int perspectiveId) => GetPerspectiveDataAsync(perspectiveId, unitId, userId);

        public async Task<PerspectiveDTO> GetPerspectiveByIdAsync(int unitId, int userId, int perspectiveId)
        {
            // The lookup matches id and unit only and makes no access check on userId; a
            // perspective in another unit throws the same KeyNotFoundException as a missing one.
            var p = await _dmsDB.DmsPerspectives.AsNoTracking().FirstOrDefaultAsync(x => x.Id == perspectiveId && x.UnitId == unitId)
                ?? throw new KeyNotFoundException("Perspectiva nu există.");
            return ToPerspectiveDTO(p);
        }

        public async Task<PerspectiveDTO> UpdatePerspectiveAsync(int unitId, int userId, int perspectiveId, UpdatePerspectiveRequest request)
        {
            if (!await IsAdminAsync(userId)) throw new UnauthorizedAccessException("Only admins can edit perspectives");
            var p = await _dmsDB.DmsPerspectives.FirstOrDefaultAsync(x => x.Id == perspectiveId && x.UnitId == unitId)
                ?? throw new KeyNotFoundException("Perspectiva nu există.");
            // Every editable field is overwritten from the request, so a null in the request
            // clears the stored value.
            p.Name = request.Name; p.Description = request.Description; p.Icon = request.Icon; p.SystemId = request.SystemId; p.Template = request.Template;
            p.CategoryId = request.CategoryId; p.TypeColumn = request.TypeColumn; p.ConfigJson = request.ConfigJson; p.SortOrder = request.SortOrder; p.IsSystem = request.IsSystem;
            p.ModDate = DateTime.UtcNow;
            await _dmsDB.Instance.SaveChangesAsync();
            return ToPerspectiveDTO(p);
        }

        public async Task<bool> DeletePerspectiveAsync(int perspectiveId, int userId)
        {
            if (!await IsAdminAsync(userId)) throw new UnauthorizedAccessException("Only admins can delete perspectives");
            // The row is found by id alone, and a missing id returns false rather than throwing.
            var p = await _dmsDB.DmsPerspectives.FirstOrDefaultAsync(x => x.Id == perspectiveId);
            if (p == null) return false;
            // The category link rows are queued for removal alongside the perspective, so both go
            // to the database in the one SaveChangesAsync.
            _dmsDB.DmsPerspectiveSystemCategories.RemoveRange(_dmsDB.DmsPerspectiveSystemCategories.Where(x => x.PerspectiveId == perspectiveId));
            _dmsDB.DmsPerspectives.Remove(p);
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Full mapping used by get and update, including CategoryId, TypeColumn and ConfigJson.
        /// </summary>
        private static PerspectiveDTO ToPerspectiveDTO(DmsPerspective p) => new()
        {
            Id = p.Id, Name = p.Name, Description = p.Description, Icon = p.Icon, SystemId = p.SystemId, Template = p.Template,
            CategoryId = p.CategoryId, TypeColumn = p.TypeColumn, ConfigJson = p.ConfigJson, SortOrder = p.SortOrder, IsSystem = p.IsSystem
        };

        private Task<bool> IsAdminAsync(int userId) => _dmsDB.DmsUserAdmins.AnyAsync(x => x.UserId == userId);

        /// <summary>
        /// The systems (top-level folders) whose perspectives can be shown: every one for an admin
        /// (no unit given), else those holding an item the user owns or has a permission row on
        /// (hers, or one of her departments' or groups').
        /// </summary>
        private async Task<List<int>> DiscoverAccessibleSystemIdsAsync(int? unitId = null, int? userId = null)
        {
            // Loads every non-deleted item (all units when unitId is null) into memory, so parent
            // chains can be walked without one query per level.
            var items = await _dmsDB.DmsFilesFolders.AsNoTracking()
                .Where(x => x.DeletedDate == null && (unitId == null || x.UnitId == unitId))
                .Select(x => new { x.Id, x.ParentId, x.UserId, x.IsFolder }).ToListAsync();
            // Id-to-parent map for the walk; a duplicate Id would make ToDictionary throw.
            var parents = items.ToDictionary(x => x.Id, x => x.ParentId);
            // The admin path is chosen by a null userId, and it returns items with no parent that
            // are flagged as folders.
            if (userId == null)
                return items.Where(x => x.ParentId == null && x.IsFolder == true).Select(x => x.Id).ToList();
            // The directory returns memberships for the whole unit, and the list is narrowed to
            // this user here.
            var departmentIds = (await _authDirectory.GetUserDepartmentsAsync(unitId)).Where(x => x.UserId == userId).Select(x => x.DepartmentId).ToList();
            var groupIds = (await _authDirectory.GetUserGroupsAsync(unitId)).Where(x => x.UserId == userId).Select(x => x.GroupId).ToList();
            // Permission rows are not filtered by unit or deletion; ids outside the loaded items
            // are discarded in the final step. Items the user owns count as granted too.
            var granted = (await _dmsDB.DmsFilesPermissions.AsNoTracking().Where(x => x.UserId == userId
                    || (x.DepartmentId != null && departmentIds.Contains(x.DepartmentId.Value)) || (x.GroupId != null && groupIds.Contains(x.GroupId.Value)))
                .Select(x => x.FileFolderId).ToListAsync())
                .Concat(items.Where(x => x.UserId == userId).Select(x => x.Id));
            // Climbs parents until an item has no parent or its parent is not in the map, and
            // returns the last id reached. For example, 9→5→2 with 2 a root gives 2, but if 5 was
            // deleted the walk stops at 5 and returns 5. The seen set ends the loop on a cycle.
            int Root(int id) { var seen = new HashSet<int>(); while (parents.TryGetValue(id, out var parent) && parent != null && seen.Add(id)) id = parent.Value; return id; }
            // Keeps only granted ids that were loaded, maps each to its root and removes
            // duplicates, so two grants under one system yield one id.
            return granted.Where(parents.ContainsKey).Select(Root).Distinct().ToList();
        }
    }
}
