/*
 * Builds a perspective view of a unit's documents. The perspective's JSON settings decide how
 * leaves are ordered. The current user's files are loaded together with the rights granted to the
 * user directly or through their departments and groups, then grouped into one folder-like node
 * per category. GetPerspectiveTreeAsync runs the steps in order: language, perspective and config,
 * identity ids, file query, rights map, register lookups, leaf mapping, sorting and grouping. The
 * department and group id lists are computed once and feed both the file filter and the rights
 * aggregation; the other helpers work only on data already in memory.
 */
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;

namespace LandeLor.Services
{
    public partial class PerspectiveService : IPerspectiveService
    {
        /// <summary>
        /// Returns the category nodes for one perspective of one unit. Each node holds the user's
        /// current, non-deleted files, each with its rights filled in; an unknown perspective
        /// yields an empty sequence rather than an error.
        /// </summary>
        public async Task<IEnumerable<FilesFolderListDTO>> GetPerspectiveTreeAsync(int perspectiveId, int unitId, int userId)
        {
            // 1. Language & Config
            var languageId = await _authUserService.GetUserLanguageIdAsync(userId, default);

            // The unit check keeps a perspective id from another unit from being read; it is read
            // without tracking because it is never saved.
            var perspective = await _dmsDB.DmsPerspectives
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == perspectiveId && p.UnitId == unitId);
            // No matching perspective ends the call before any file or permission query runs.
            if (perspective == null)
                return Enumerable.Empty<FilesFolderListDTO>();

            PerspectiveConfig cfg;
            // A null ConfigJson is read as an empty object, and JSON that fails to parse falls
            // back to a default config, so sorting then uses names only.
            try { cfg = JsonSerializer.Deserialize<PerspectiveConfig>(perspective.ConfigJson ?? "{}", _jsonOptions) ?? new(); }
            catch { cfg = new(); }

            // 2. User identities (για permissions subquery)
            var userDepartmentIds = (await _authDirectory.GetUserDepartmentsAsync(unitId))
                .Where(x => x.UserId == userId).Select(x => x.DepartmentId).ToList();
            // Both identity lists are filtered in memory to this user and then passed into the
            // database queries as id lists for Contains.
            var userGroupIds = (await _authDirectory.GetUserGroupsAsync(unitId))
                .Where(x => x.UserId == userId).Select(x => x.GroupId).ToList();

            // 3. Bulk φόρτωμα αρχείων με EXISTS permissions subquery
            var files = await _dmsDB.DmsFilesFolders
                .Include(ff => ff.Tags).ThenInclude(tag => tag.DmsFileTagsTranslations)
                .Include(ff => ff.DmsExtraFieldValues).ThenInclude(v => v.ExtraField)
                .Include(ff => ff.Category)
                .Include(ff => ff.File)
                .Include(ff => ff.DmsFileFoldersVersionFileFolders).ThenInclude(v => v.File)
                .Where(ff =>
                    ff.UnitId == unitId &&
                    ff.DeletedDate == null &&
                    ff.IsCurrentVersion == true &&
                    ff.IsFolder == false)
                .Where(ff =>
                    ff.UserId == userId ||
                    _dmsDB.DmsFilesPermissions.Any(p =>
                        p.FileFolderId == ff.Id &&
                        (p.CanPreview == true || p.CanDownload == true) &&
                        (p.UserId == userId ||
                        (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId.Value)) ||
                        (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value)))
                    )
                )
                .AsQueryable()
                .ToListAsync();

            // 4. Bulk check permissions — ένα query για όλα τα files
            var fileIds = files.Select(f => f.Id).ToList();
            // Distinct keeps each parent folder id once, even when several listed files share a
            // folder.
            var parentIds = files.Where(f => f.ParentId != null).Select(f => f.ParentId.Value).Distinct().ToList();

            // A user's rights on a file are the OR of every permission row that reaches them. For
            // example, a department row with CanPreview and a group row with CanEdit give both
            // rights true. Files reached by no row, such as files listed only because the user
            // owns them, are absent from this map.
            var permsMap = await _dmsDB.DmsFilesPermissions
                .AsNoTracking()
                .Where(p => fileIds.Contains(p.FileFolderId)
                         && ((p.UserId != null && p.UserId == userId)
                             || (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId.Value))
                             || (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value))))
                .GroupBy(p => p.FileFolderId)
                .Select(g => new FileRights {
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
                    CanConnect = g.Any(x => x.CanConnect == true),
                })
                .ToDictionaryAsync(x => x.FileFolderId, x => x);

            // 5. Λάβε register info (αρχεία και folders)
            var regInfoFiles = await _dmsDB.DmsRegisters
                .AsNoTracking()
                .Where(r => r.UnitId == unitId && fileIds.Contains(r.FileFolderId))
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

            // Rows arrive newest first, with ties broken by higher Id, so First picks the latest
            // registration. For example, rows dated 3 and 5 for file 7 yield the one dated 5.
            var regMapFiles = regInfoFiles
                .GroupBy(r => r.FileFolderId)
                .ToDictionary(g => g.Key, g => (
                    RegistrationNumber: g.First().RegistrationNumber,
                    PetentId: g.First().PetentId,
                    PetentType: g.First().PetentType
                ));

            Dictionary<int, (string? RegistrationNumber, int? PetentId, string? PetentType)> regMapParents;
            // Without parent ids the folder register query is skipped and an empty map is used.
            if (parentIds.Count == 0)
                regMapParents = new();
            else
            {
                var regInfoFolders = await _dmsDB.DmsRegisters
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

                // The same latest-row rule as for files is applied here to the parent folders.
                regMapParents = regInfoFolders
                    .GroupBy(r => r.FileFolderId)
                    .ToDictionary(g => g.Key, g => (
                        RegistrationNumber: g.First().RegistrationNumber,
                        PetentId: g.First().PetentId,
                        PetentType: g.First().PetentType
                    ));
            }
            // 5. Φόρτωσε PetentDirectory
            var petentDirectory = await PetentDirectory.LoadAsync(_authDirectory, unitId);

            // 6. Enrich ΚΑΙ ταξινόμηση φύλλων πριν το build tree
            var leaves = files.Select(f =>
            {
                // MapLeaf starts every leaf with preview and download granted.
                var dto = MapLeaf(f, languageId);
                // When permission rows exist, every right is overwritten by the aggregated ones,
                // so a file reached only by a download row ends with CanPreview false.
                if (permsMap.TryGetValue(f.Id, out var p)) p.ApplyTo(dto);
                return dto;
            }).ToList();
            // This sorts the flat list by the perspective's overall leaf sort.
            leaves = SortLeaves(leaves, cfg.LeafSort);

            // 7. Build tree
            var tree = BuildTreeByCategory(leaves, cfg.PerCategory, cfg.LeafSort);
            // The result contains only category nodes; files sit in each node's Items, never at
            // the top level.
            return tree;
        }

        /// <summary>A listed file with its category and tags (in the user's language) and preview rights.</summary>
        private static FilesFolderListDTO MapLeaf(DmsFilesFolder f, int languageId) => new()
        {
            Id = f.Id, ParentId = f.ParentId, Name = f.Name, IsFolder = f.IsFolder == true, FileId = f.FileId, CategoryId = f.CategoryId,
            CategoryName = f.Category?.Name, UserId = f.UserId, EntryDate = f.EntryDate, LastWriteTime = f.LastWriteTime,
            Tags = f.Tags.Select(t => t.DmsFileTagsTranslations.FirstOrDefault(tr => tr.LanguageId == languageId)?.Name ?? t.Name ?? "").ToList(),
            CanPreview = true, CanDownload = true
        };

        /// <summary>A user's rights on one file, aggregated from the permission rows that reach them.</summary>
        private sealed class FileRights
        {
            /// <summary>
            /// This is the key of the rights dictionary and matches the DmsFilesFolders id.
            /// </summary>
            public int FileFolderId { get; init; }
            public bool CanPreview { get; init; }
            public bool CanDownload { get; init; }
            public bool CanAddVersion { get; init; }
            public bool CanEdit { get; init; }
            public bool CanDelete { get; init; }
            public bool CanViewVersion { get; init; }
            public bool CanSendWorkflow { get; init; }
            public bool CanSign { get; init; }
            public bool CanShareExtern { get; init; }
            public bool CanConnect { get; init; }

            /// <summary>Replaces the listed file's default rights with these.</summary>
            public void ApplyTo(FilesFolderListDTO dto)
            {
                // Assignments are unconditional, so false values here also clear the true defaults
                // that MapLeaf set.
                dto.CanPreview = CanPreview;
                dto.CanDownload = CanDownload;
                dto.CanAddVersion = CanAddVersion;
                dto.CanEdit = CanEdit;
                dto.CanDelete = CanDelete;
                dto.CanViewVersion = CanViewVersion;
                dto.CanSendWorkflow = CanSendWorkflow;
                dto.CanSign = CanSign;
                dto.CanShareExtern = CanShareExtern;
                dto.CanConnect = CanConnect;
            }
        }

        /// <summary>The leaves sorted by the named member (by name when none is given); ties by name.</summary>
        private static List<FilesFolderListDTO> SortLeaves(List<FilesFolderListDTO> leaves, LeafSortPayload? sort)
        {
            // The field is matched to a public instance property of the DTO, ignoring case, so
            // "entrydate" resolves to EntryDate.
            var member = string.IsNullOrWhiteSpace(sort?.Field) ? null
                : typeof(FilesFolderListDTO).GetProperty(sort.Field, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // A blank field or one that names no property falls back to ordering by Name.
            if (member == null) return leaves.OrderBy(x => x.Name).ToList();
            // Values are compared as boxed objects read through reflection. For example, Field
            // "EntryDate" with Desc true puts the newest entry first.
            var ordered = sort!.Desc ? leaves.OrderByDescending(x => member.GetValue(x)) : leaves.OrderBy(x => member.GetValue(x));
            // Name breaks ties, so leaves with equal sort values keep a stable alphabetical order.
            return ordered.ThenBy(x => x.Name).ToList();
        }

        /// <summary>One node per category (by name), holding its leaves sorted by the category's own sort, else the overall one.</summary>
        private static List<FilesFolderListDTO> BuildTreeByCategory(List<FilesFolderListDTO> leaves, Dictionary<string, LeafSortPayload>? perCategory, LeafSortPayload? leafSort) =>
            leaves.GroupBy(x => (x.CategoryId, x.CategoryName))
                .OrderBy(g => g.Key.CategoryName)
                .Select(g => new FilesFolderListDTO
                {
                    Id = g.Key.CategoryId ?? 0, CategoryId = g.Key.CategoryId, Name = g.Key.CategoryName ?? "Fără categorie", IsFolder = true,
                    Items = SortLeaves(g.ToList(), perCategory != null && perCategory.TryGetValue((g.Key.CategoryId ?? 0).ToString(), out var s) ? s : leafSort)
                })
                .ToList();
    }
}
