/*
 * Builds one page of a category's files for a grid, together with each row's permissions, tags and
 * extra-field values. A base query limits files to what the user may see, then optional meta, tag
 * and owner filters narrow it. DevExtreme's DataSourceLoader pages the projection, and only the
 * page's ids drive the follow-up queries for registers, permissions, tags and field values. Those
 * results are grouped into per-file dictionaries in memory and merged into one ExpandoObject per
 * row. Mobile and web callers get different shapes for tags and field values.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using LandeLor.Models.DocumentManageement;
using Microsoft.Extensions.Caching.Memory;
using LandeLor.Interfaces;
using LandeLor.Authenticator;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        public async Task<object> GetFilesFoldersPagedDtoAsync(
            int categoryId, int userId, int unitId,
            DevExtreme.AspNet.Mvc.DataSourceLoadOptions loadOptions,
            bool onlyMine, bool isMobile, List<int>? tagIds)
        {
            // The language id picks the tag translation text later; a tag with no translation in
            // that language falls back to its own Name.
            var languageId = await _authUserService.GetUserLanguageIdAsync(userId);

            // Columns are sorted by DisplayOrder and then by Name, and this order is kept in the
            // mobile metaList. DataField is the web row key: a field with Id 12 becomes "meta_12".
            var metaColumnsDto = await _dmsDB.DmsExtraFields
                .AsNoTracking()
                .Where(x => x.CategoryId == categoryId)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name)
                .Select(x => new MetaColumnDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    TypeCode = x.TypeCode,
                    DataField = "meta_" + x.Id,
                    DisplayOrder = x.DisplayOrder ?? 0,
                    SumEnabled = x.SumEnabled
                })
                .ToListAsync();

            // Only this user's non-null department and group ids are kept, so the Contains checks
            // in the queries compare plain values.
            var userDepartmentIds = (await _authDirectory.GetUserDepartmentsAsync(unitId))
                .Where(x => x.UserId == userId && x.DepartmentId != null)
                .Select(x => x.DepartmentId)
                .ToList();

            // Group ids are filtered the same way as the department ids above.
            var userGroupIds = (await _authDirectory.GetUserGroupsAsync(unitId))
                .Where(x => x.UserId == userId && x.GroupId != null)
                .Select(x => x.GroupId)
                .ToList();

            // Admin status and the system tree ids together decide whether system items are hidden
            // or shown in the base query.
            bool isAdmin = await IsAdminAsync(userId);
            var systemIds = await GetSystemTreeIdsAsync(unitId);

            // Keeps current, non-deleted, non-folder rows that have a FileId, in this unit and
            // category. System ids are dropped for non-admins. A row stays if the user owns it, if
            // it is a system item and the user is admin, or if a permission row grants preview or
            // download to the user directly or through one of their departments or groups.
            var baseQuery = _dmsDB.DmsFilesFolders.AsNoTracking()
                .Where(x =>
                    x.UnitId == unitId &&
                    x.DeletedDate == null &&
                    x.IsCurrentVersion == true &&
                    x.IsFolder == false &&
                    x.FileId != null &&
                    x.CategoryId == categoryId &&
                    (isAdmin || !systemIds.Contains(x.Id)))
                .Where(x =>
                    x.UserId == userId ||
                    (isAdmin && systemIds.Contains(x.Id)) ||
                    _dmsDB.DmsFilesPermissions.Any(p => p.FileFolderId == x.Id &&
                        (p.CanPreview == true || p.CanDownload == true) &&
                        (
                         (p.UserId == userId) ||
                         (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId.Value)) ||
                         (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value))
                        )));

            // The owner filter is applied after the visibility rules, so it only narrows the set.
            if (onlyMine)
                baseQuery = baseQuery.Where(x => x.UserId == userId);

            // ========== META FILTER ==========
            ApplyMetaFiltersAndStripFromLoadOptions(ref baseQuery, metaColumnsDto, loadOptions);

            // ========== TAGS ==========
            ApplyTagFiltersAndStripFromLoadOptions(ref baseQuery, loadOptions);

            // Each requested tag must be on the file. Example: tagIds [3,3,5] become [3,5] with
            // tagCount 2. A file tagged 3, 5 and 7 has 2 matching distinct ids and is kept, while
            // a file tagged only 3 has 1 and is dropped.
            if (tagIds != null && tagIds.Any())
            {
                // dublicate
                var distinctTagIds = tagIds.Distinct().ToList();
                var tagCount = distinctTagIds.Count;

                baseQuery = baseQuery.Where(f =>
                    f.Tags.Where(t => distinctTagIds.Contains(t.Id)).Select(t => t.Id).Distinct().Count() == tagCount);
            }

            // Shapes the columns the grid gets. isOwner is worked out in SQL, and fileId becomes 0
            // when it is null.
            var pagedBaseQuery = baseQuery.Select(x => new
            {
                id = x.Id,
                fileId = x.FileId ?? 0,
                parentId = x.ParentId,
                userId = x.UserId,
                isOwner = x.UserId == userId,
                name = x.Name,
                size = x.File != null ? x.File.Size : (long?)null,
                lastWriteTime = x.LastWriteTime
            });

            // The loader applies loadOptions, as they stand after the two helper calls, to the
            // projection and returns the page plus totalCount, summary and groupCount.
            var dataSource = await DevExtreme.AspNet.Data.DataSourceLoader.LoadAsync(pagedBaseQuery, loadOptions);
            var pageData = dataSource.data.Cast<object>().ToList();
            // The page ids are read back by reflection from the "id" property of each row and
            // limit every later query to this page.
            var pageIds = pageData.Select(r => (int)r.GetType().GetProperty("id").GetValue(r)).ToList();

            // An empty page returns early with the same response shape and runs none of the
            // follow-up queries.
            if (pageIds.Count == 0)
                return new { data = Array.Empty<object>(), totalCount = dataSource.totalCount, summary = dataSource.summary, groupCount = dataSource.groupCount, metaColumns = metaColumnsDto };

            // secondaryRegister
            var registerPageItems = await _dmsDB.DmsRegisters
                .AsNoTracking()
                .Where(r => pageIds.Contains(r.FileFolderId))
                .Select(r => new
                {
                    r.FileFolderId,
                    r.SecoundaryRegisterId,
                    r.RegistrationNumber,
                    r.Number,
                    r.Year,
                    r.Date,
                    r.DeadlineDate
                })
                .ToListAsync();

            // Only non-null secondary register ids are collected, distinct, for a single lookup of
            // register names.
            var secondaryRegisterIds = registerPageItems
                .Where(x => x.SecoundaryRegisterId.HasValue)
                .Select(x => x.SecoundaryRegisterId.Value)
                .Distinct()
                .ToList();

            var secondaryRegisterDictionary = await _dmsDB.DmsSecondaryRegisters
                .AsNoTracking()
                .Where(x => secondaryRegisterIds.Contains(x.Id))
                .Select(x => new { x.Id, x.RegisterName })
                .ToListAsync();

            var registerNameById = secondaryRegisterDictionary.ToDictionary(x => x.Id, x => x.RegisterName);

            // When a file has several register rows, the one with the latest Date is kept for it.
            var registerByFileId = registerPageItems
                .GroupBy(x => x.FileFolderId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Date).FirstOrDefault());

            // ========== PERMISSIONS ==========
            var permissionRows = await _dmsDB.DmsFilesPermissions.AsNoTracking()
                .Where(p =>
                    pageIds.Contains(p.FileFolderId) &&
                    (
                     p.UserId == userId ||
                     (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId!.Value)) ||
                     (p.GroupId != null && userGroupIds.Contains(p.GroupId!.Value))
                    ))
                .Select(p => new
                {
                    p.FileFolderId,
                    p.CanPreview, p.CanOpenExternally, p.CanDownload, p.CanAddVersion,
                    p.CanEdit, p.CanDelete, p.CanViewVersions, p.CanSendToWorkflow, p.CanSign, p.CanShareExtern,
                    p.CanConnect
                })
                .ToListAsync();

            // Flags are merged with OR across a file's rows, and a null flag counts as false.
            // Example: one group row with CanEdit true and one user row with CanEdit false give
            // CanEdit true.
            var permsByFile = permissionRows
                .GroupBy(x => x.FileFolderId)
                .ToDictionary(g => g.Key, g => new MyPermsDto
                {
                    CanPreview = g.Any(v => v.CanPreview ?? false),
                    CanOpenExternally = g.Any(v => v.CanOpenExternally),
                    CanDownload = g.Any(v => v.CanDownload ?? false),
                    CanAddVersion = g.Any(v => v.CanAddVersion ?? false),
                    CanEdit = g.Any(v => v.CanEdit ?? false),
                    CanDelete = g.Any(v => v.CanDelete ?? false),
                    CanViewVersion = g.Any(v => v.CanViewVersions ?? false),
                    CanSendWorkflow = g.Any(v => v.CanSendToWorkflow ?? false),
                    CanSign = g.Any(v => v.CanSign ?? false),
                    CanShareExtern = g.Any(v => v.CanShareExtern ?? false),
                    CanConnect = g.Any(v => v.CanConnect ?? false),
                });

            // ========== TAGS ==========
            var tagRows = await _dmsDB.DmsFilesFolders.AsNoTracking()
                .Where(ff => pageIds.Contains(ff.Id))
                .SelectMany(ff => ff.Tags.Select(t => new
                {
                    FileFolderId = ff.Id,
                    t.Id,
                    Text = t.DmsFileTagsTranslations.Where(translation => translation.LanguageId == languageId).Select(translation => translation.Name).FirstOrDefault() ?? t.Name,
                    t.Color
                }))
                .ToListAsync();

            // Files with no tags get no key here; the row loop then supplies empty lists.
            var tagsByFile = tagRows
                .GroupBy(t => t.FileFolderId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => new { x.Id, x.Text, x.Color }).ToList());

            // ========== META VALUES ==========
            var metaValues = await _dmsDB.DmsExtraFieldValues
                .AsNoTracking()
                .Where(v => v.FileFolderId != null && pageIds.Contains(v.FileFolderId.Value))
                .Select(v => new
                {
                    FileFolderId = v.FileFolderId!.Value,
                    v.ExtraFieldId,
                    v.StringValue,
                    v.NumberValue,
                    v.DateTimeValue,
                    v.BooleanValue,
                    v.IntValue
                })
                .ToListAsync();

            // For each file and field, the value is the first non-null of string, number, date,
            // boolean and int on the first row. If every column is null, the value is null.
            var metaByFile = metaValues
                .GroupBy(v => v.FileFolderId)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(x => x.ExtraFieldId).ToDictionary(
                        gg => gg.Key,
                        gg => gg.Select(x =>
                            (object?)x.StringValue ??
                            (object?)x.NumberValue ??
                            (object?)x.DateTimeValue ??
                            (object?)x.BooleanValue ??
                            (object?)x.IntValue).FirstOrDefault()
                    ));

            // ========== Final projection ==========
            var result = new List<System.Dynamic.ExpandoObject>(pageData.Count);

            foreach (var r in pageData)
            {
                // The anonymous page row is copied key by key into an ExpandoObject, so extra keys
                // can be added per row.
                dynamic dex = new System.Dynamic.ExpandoObject();
                var dict = (IDictionary<string, object>)dex;

                foreach (var prop in r.GetType().GetProperties())
                    dict[prop.Name] = prop.GetValue(r);

                var id = (int)r.GetType().GetProperty("id").GetValue(r);

                {
                    var isOwner = false;
                    // isOwner stays false if the property is missing or is not a bool.
                    var isOwnerValue = r.GetType().GetProperty("isOwner")?.GetValue(r);

                    if (isOwnerValue is bool ownerBool)
                    {
                        isOwner = ownerBool;
                    }

                    // Owners get every permission set to true. Other users get their merged rows,
                    // or a default-constructed MyPermsDto when no row applies.
                    dict["myPermissions"] = isOwner
                        ? new MyPermsDto
                        {
                            CanPreview = true,
                            CanOpenExternally = true,
                            CanDownload = true,
                            CanAddVersion = true,
                            CanEdit = true,
                            CanDelete = true,
                            CanViewVersion = true,
                            CanSendWorkflow = true,
                            CanSign = true,
                            CanShareExtern = true,
                            CanConnect = true,
                        }
                        : permsByFile.TryGetValue(id, out var myPerms) ? myPerms : new MyPermsDto();
                    // Mobile rows carry only tagIds; web rows also carry id, text and color
                    // objects under "tags".
                    if (tagsByFile.TryGetValue(id, out var tags))
                    {
                        dict["tagIds"] = tags.Select(x => x.Id).ToList();
                        if (!isMobile) dict["tags"] = tags;
                    }
                    else
                    {
                        dict["tagIds"] = new List<int>();
                        if (!isMobile) dict["tags"] = new List<object>();
                    }

                    // Mobile gets metaList with one id/value/type entry per column, in column
                    // order, and null where the file has no value.
                    if (isMobile)
                    {
                        var metaList = new List<object>();
                        foreach (var meta in metaColumnsDto)
                        {
                            object? valOrDefault = null;
                            if (metaByFile.TryGetValue(id, out var oneFileMeta) && oneFileMeta.TryGetValue(meta.Id, out var val))
                            {
                                valOrDefault = val;
                            }

                            metaList.Add(new
                            {
                                id = meta.Id,
                                value = valOrDefault,
                                type = meta.TypeCode
                            });
                        }
                        dict["metaList"] = metaList;
                    }
                    else
                    {
                        // web:   (meta_A, meta_B, ...)
                        foreach (var meta in metaColumnsDto)
                        {
                            // Web rows get flat keys that match each column's DataField, so grid
                            // columns can bind to them directly; a missing value is stored as
                            // null.
                            dict[meta.DataField] =
                                (metaByFile.TryGetValue(id, out var oneFileMeta) &&
                                 oneFileMeta.TryGetValue(meta.Id, out var val))
                                    ? val : null;
                        }
                    }
                }   

                result.Add(dex);
            }

            // Returns the loader's totals and summary unchanged next to the enriched rows and the
            // column definitions.
            return new { data = result, totalCount = dataSource.totalCount, summary = dataSource.summary, groupCount = dataSource.groupCount, metaColumns = metaColumnsDto };
        }
    }
}
