/*
 * Builds the flat list of file entries shown for one perspective of a unit. It first loads the
 * perspective, scoped to the unit, and the unit's entries that carry a system, together with their
 * file, category, tags, versions and extra-field values. The list is then narrowed by system: for
 * admins through the discovered systems, and for perspectives with a system through the junction
 * table's links. Once the list is fixed, petitioner names, language, permission rows and
 * registration maps are fetched in batches for all remaining entries. Each entry is then projected
 * into a list DTO with its resolved registration data and the caller's rights. It relies on the
 * class's _context and _azureBlobService fields and helpers.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Services
{
    public partial class PerspectiveService : IPerspectiveService
    {
        public async Task<IEnumerable<FilesFolderListDTO>> GetPerspectiveTreeAsync(
            int unitId, int userId, int perspectiveId)
        {
            await _context.SetUnitAsync(unitId);

            // The unit condition means a perspective id belonging to another unit yields an empty
            // list, just as a missing one does.
            var perspective = await _context.DmsPerspectives
                .FirstOrDefaultAsync(p => p.Id == perspectiveId && p.UnitId == unitId);

            if (perspective is null)
                return [];

            var config = null as PerspectiveConfig;

            // Admin status is looked up by user id alone, with no unit condition.
            var isAdmin = await _context.DmsUserAdmins.AnyAsync(x => x.UserId == userId);

            // Only entries with a SystemId are considered. AsSplitQuery sends each Include as its
            // own SQL query, so the several collection includes are not joined into one
            // row-multiplying result. Nothing runs until ToListAsync below.
            var query = _context.DmsFilesFolders
                .Where(f => f.UnitId == unitId && f.SystemId.HasValue)
                .Include(f => f.File)
                .Include(f => f.Category)
                .Include(f => f.Tags)
                .Include(f => f.DmsFileFoldersVersionFileFolders)
                    .ThenInclude(v => v.File)
                .Include(f => f.DmsExtraFieldValues)
                    .ThenInclude(e => e.Field)
                .AsSplitQuery()
                .AsQueryable();

            // If admin and perspective has no system + category link,
            // discover all accessible systems dynamically
            if (isAdmin && !perspective.SystemId.HasValue)
            {
                // Reached only by admins whose perspective has no system of its own. A non-admin
                // with such a perspective gets no system filter at all, so every system-bearing
                // entry of the unit passes.
                var allSystemIds = await DiscoverAccessibleSystemIdsAsync();

                // With no discoverable system, the method returns before loading any entry.
                if (!allSystemIds.Any())
                    return []; // no systems at all _ return empty immediately

                // Still applied in SQL, because the query has not been executed yet.
                query = query.Where(f => allSystemIds.Contains(f.SystemId!.Value));
            }

            // From here on, all filtering happens in memory on the loaded entities.
            var allFileFolders = await query.ToListAsync();

            // Filter by all SystemCategoryLinks for this perspective
            // Uses the new junction table instead of the legacy single-link columns
            // _ перспектива с несколькими System_Category всегда показывает файлы всех разрешённых систем
            // независимо от того, является ли пользователь админом или нет
            if (perspective.SystemId.HasValue)
            {
                // The perspective's own SystemId only switches this branch on; the systems
                // actually allowed come from its junction rows.
                var allLinks = await _context.DmsPerspectiveSystemCategories
                    .Where(x => x.PerspectiveId == perspectiveId)
                    .ToListAsync();

                if (allLinks.Any())
                {
                    // Only the systems of the links are compared here; the link's categories play
                    // no part in this step.
                    var linkedSystemIds = allLinks.Select(x => x.SystemId).Distinct().ToHashSet();

                    // For example, links to systems 3 and 5 keep entries whose SystemId is 3 or 5
                    // and drop the rest.
                    allFileFolders = allFileFolders
                        .Where(f => f.SystemId.HasValue && linkedSystemIds.Contains(f.SystemId.Value))
                        .ToList();
                }
                else
                {
                    // No SystemCategoryLinks configured _ file won't pass any category filter below
                    allFileFolders = [];
                }
            }

            // Filter by CategoryLinks if configured
            if (config?.CategoryLinks is { Count: > 0 })
            {
                var allowed = config.CategoryLinks.Select(l => l.CategoryId.ToString()).ToHashSet();
                allFileFolders = allFileFolders
                    .Where(f => f.CategoryId != null && allowed.Contains(f.CategoryId.ToString()))
                    .ToList();
            }

            // Metadata filter (e.g. Department = "HR")
            if (config?.Filter?.Column != null)
            {
                var col = config.Filter.Column;
                var val = config.Filter.Value;

                IEnumerable<DmsFilesFolder> filteredFolders;
                filteredFolders = col switch
                {
                    "DepartmentId"          => allFileFolders.Where(f  => f.DepartmentId?.ToString() == val),
                    "UnitId"          => allFileFolders.Where(f  => f.UnitId.ToString() == val),
                    "ArchiveTypeId"          => allFileFolders.Where(f  => f.DepartmentId?.ToString() == val),
                    "TypeProcessId"          => allFileFolders.Where(f  => f.DepartmentId?.ToString() == val),
                    "CategoryId"          => allFileFolders.Where(f  => f.CategoryId?.ToString() == val),
                    "SystemId"          => allFileFolders.Where(f  => f.SystemId?.ToString() == val),
                    "EntryUserId"          => allFileFolders.Where(f  => f.UserId?.ToString() == val),
                    _ =>  allFileFolders.Where(f  => f.DmsExtraFieldValues
                               .Any(e => e.Field.Name == col && e.Value == val))
                };
                allFileFolders = filteredFolders.ToList();
            }

            // Loaded once per call and later asked for each entry's petitioner name by map id and
            // year.
            var petentDirectory = await PetentDirectory.ForUserAsync(userId);

            // Passed to GetLocalizedTagName for every tag in the projection.
            var languageId = await GetUserLanguageIdAsync(userId);

            var userDepartments = await DirectoryServiceClient.Instance.GetUserDepartmentsAsync(userId);
            var userDepartmentIds = userDepartments
                .Where(x => x.UserId == userId)
                .Select(x => (int?)x.DepartmentId)
                .ToList();

            var userGroups = await DirectoryServiceClient.Instance.GetUserGroupsAsync(userId);
            var userGroupIds = userGroups
                .Where(x => x.UserId == userId)
                .Select(x => (int?)x.GroupId)
                .ToList();

            // Ids of the entries left after filtering. An empty list makes the permission query
            // return nothing, so every non-owned entry ends up with default rights.
            var fileIds = allFileFolders.Select(ff => ff.Id).ToList();

            // All explicit permissions for these files — single batch
            var allPerms = await _context.DmsFilesFoldersPermissions
                .Where(p => fileIds.Contains(p.FileFolderId))
                .ToListAsync();

            // Builds one rights record per entry that has at least one permission row. Entries
            // without rows are absent from the map, and the projection then gives them an
            // all-false MyPermsDTO.
            var permsMap = allPerms
                .GroupBy(p => p.FileFolderId)
                .ToDictionary(g => g.Key, g =>
                {
                    // True only when some row holds exactly true, so null and false rows add
                    // nothing. For example, rows with CanEdit null and true give true.
                    bool m(Func<DmsFilesFoldersPermission, bool?> sel) => g.Any(p => sel(p) == true);

                    // CanShareExtern lives on the parent DmsFilesFolder, not the permission row
                    var parentFile = allFileFolders.First(ff => ff.Id == g.Key);

                    // The first six flags come from the rows; the last four are copied from the
                    // entry itself, with null read as false.
                    return new
                    {
                        FileFolderId    = g.Key,
                        CanPreview      = m(p => p.CanPreview),
                        CanDownload     = m(p => p.CanDownload),
                        CanAddVersion   = m(p => p.CanAddVersion),
                        CanEdit         = m(p => p.CanEdit),
                        CanDelete       = m(p => p.CanDelete),
                        CanViewVersion  = m(p => p.CanViewVersion),
                        CanSendWorkflow = parentFile.CanSendWorkflow   ?? false,
                        CanSign         = parentFile.CanSign           ?? false,
                        CanShareExtern  = parentFile.ShareExternalLink ?? false,
                        CanConnect      = parentFile.CanConnect        ?? false
                    };
                });

            // Distinct parent ids, so a registration map can be inherited by entries whose own map
            // is empty.
            var parentIds = allFileFolders
                .Where(ff => ff.ParentId.HasValue)
                .Select(ff => ff.ParentId!.Value)
                .Distinct()
                .ToList();

            // Both maps are built once and then read by TryGetValue for each entry in the
            // projection below, avoiding a lookup per entry.
            var regMapFiles   = ResolveRegMaps(unitId, fileIds);
            var regMapParents = ResolveRegMaps(unitId, parentIds);

            // Select is deferred: the DTOs, including the SAS URLs, are rebuilt every time the
            // returned sequence is enumerated.
            return allFileFolders.Select(fileFolder =>
            {
                // Takes the last version in the loaded collection, or null when the entry has
                // none; in that case Comments and Url stay null.
                var activeVersion = fileFolder.DmsFileFoldersVersionFileFolders.LastOrDefault();

                // Reg map may be on the file folder itself, or on its parent folder if the file inherits it.
                regMapFiles.TryGetValue(fileFolder.Id, out var regMapData);

                // All three parts start as null, so a parent without a map leaves the inherited
                // values null.
                var resolvedRegMap = default((string? Name, int? Year, string? MapId));

                // The parent is consulted only when the entry's own map has no name.
                if (regMapData.Name == null && fileFolder.ParentId.HasValue)
                    regMapParents.TryGetValue(fileFolder.ParentId.Value, out resolvedRegMap);

                // Each value falls back to the parent's independently. For example, an own map of
                // (null, null, null) with a parent map of ("12", Y, "M") yields "12", Y and "M".
                var resolvedRegistrationNumber = regMapData.Name          ?? resolvedRegMap.Name;
                var resolvedRegistrationYear   = regMapData.Year ?? resolvedRegMap.Year;
                var resolvedRegistrationMapId  = regMapData.Year.HasValue ? regMapData.MapId : resolvedRegMap.MapId;

                // Resolve name via Directory Service
                var petentName = petentDirectory
                    .Resolve(resolvedRegistrationMapId, resolvedRegistrationYear)?.Name;

                // Ownership is a plain comparison of the entry's creator id with the caller.
                bool isOwner = fileFolder.UserId == userId;

                MyPermsDTO myPerms;
                // The owner gets every right, whatever the permission rows say.
                if (isOwner)
                {
                    myPerms = new MyPermsDTO
                    {
                        CanPreview      = true,
                        CanDownload     = true,
                        CanAddVersion   = true,
                        CanEdit         = true,
                        CanDelete       = true,
                        CanViewVersion  = true,
                        CanSendWorkflow = true,
                        CanSign         = true,
                        CanShareExtern  = true,
                        CanConnect      = true
                    };
                }
                else if (permsMap.TryGetValue(fileFolder.Id, out var p))
                {
                    {
                        // Resolved union from all DmsFilesFoldersPermission rows
                        // for this user x file folder combination
                        myPerms = new MyPermsDTO
                        {
                            CanPreview      = p.CanPreview,
                            CanDownload     = p.CanDownload,
                            CanAddVersion   = p.CanAddVersion,
                            CanEdit         = p.CanEdit,
                            CanDelete       = p.CanDelete,
                            CanViewVersion  = p.CanViewVersion,
                            CanSendWorkflow = p.CanSendWorkflow,
                            CanSign         = p.CanSign,
                            CanShareExtern  = p.CanShareExtern,
                            CanConnect      = p.CanConnect
                        };
                    }

                }
                else
                {
                    myPerms = new MyPermsDTO(); // all false
                }

                // A null FileId becomes 0 and a null IsPublic becomes false. Size and ContentType
                // come from the entry's own File, while Url and Comments come from the active
                // version.
                return new FilesFolderListDTO
                {
                    Id              = fileFolder.Id,
                    ParentId        = fileFolder.ParentId,
                    FileId          = fileFolder.FileId ?? 0,
                    IsPublic        = fileFolder.IsPublic ?? false,
                    Name            = fileFolder.Name,
                    Comments        = activeVersion?.Comments,
                    Url             = activeVersion?.File != null
                                      ? _azureBlobService.GetBlobSasUri(activeVersion.File.Url)
                                      : null,
                    Size            = fileFolder.File?.Size,
                    LastWriteTime   = fileFolder.LastWriteTime,
                    CreatedAt       = fileFolder.EntryDate,
                    CreatedByUserId = fileFolder.UserId,
                    ContentType     = fileFolder.File?.Type,
                    Category        = fileFolder.Category is null ? null : new() { Id = fileFolder.Category.Id, Name = fileFolder.Category.Name },
                    RegistrationNumber = resolvedRegistrationNumber,
                    PetentId        = resolvedRegistrationYear,
                    PetentType      = resolvedRegistrationMapId,
                    PetentName      = petentName,
                    ExtraFields     = [.. fileFolder.DmsExtraFieldValues.Select(e => new FileExtraFieldDTO
                    {
                        Id      = e.Field.Id,
                        Name    = e.Field.Name,
                        Type    = e.Field.Type,
                        Options = e.Field.Options,
                        Value   = e.Value
                    })],
                    Tags       = [.. fileFolder.Tags.Select(tag => new TagsDTO
                    {
                        Id    = tag.Id.ToString(),
                        Text  = GetLocalizedTagName(tag, languageId),
                        Color = tag.Color
                    })],
                    MyPerms    = myPerms,
                    IsOwner    = isOwner,
                };
            });
        }
    }
}
