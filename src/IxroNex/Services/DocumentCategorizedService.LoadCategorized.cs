/*
 * Builds one page of a category's document listing for a user, in the result shape DevExtreme's
 * data source loader uses, and adds extra data to each row. It first gets the user's language, the
 * category's extra-field columns, and the user's department and group ids in the unit. It then
 * limits files to those under the unit's registry tree that the user owns or may preview or
 * download. Meta and tag filters are applied to that file query and taken out of the load options.
 * Paging, sorting and grouping then run over the distinct parent folders of the remaining files,
 * and each page row is copied into an ExpandoObject with status, merged permissions, tags,
 * register data and one value per meta column.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using LandeLor.Models.DocumentManageement;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        /// <summary>
        /// Every return path gives an anonymous object with data, totalCount, summary, groupCount
        /// and metaColumns, so the client always gets the column definitions, even when there is no
        /// data.
        /// </summary>
        public async Task<object> LoadCategorizedAsync(int categoryId, int userId, int unitId, DataSourceLoadOptions loadOptions)
        {
            // The language id is used only later, to pick the tag translation shown for each tag.
            var languageId = await _authUserService.GetUserLanguageIdAsync(userId);

            // DataField is the key each shaped row gets for the column, so field id 7 becomes
            // "meta_7". Columns are sorted by DisplayOrder (null counts as 0), then by Name.
            var metaColumns = await _dmsDB.DmsExtraFields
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

            // The directory returns memberships for the whole unit, so they are filtered in memory
            // down to this user. The id lists are then used in database Contains checks below.
            var userDepIds = (await _authDirectory.GetUserDepartmentsAsync(unitId))
                .Where(d => d.UserId == userId)
                .Select(d => d.DepartmentId)
                .ToList();

            var userGroupIds = (await _authDirectory.GetUserGroupsAsync(unitId))
                .Where(g => g.UserId == userId)
                .Select(g => g.GroupId)
                .ToList();

            var regIds = await GetRegistraturaTreeIdsAsync(unitId);
            // If the unit has no registry folders, no file can match the parent filter, so the
            // method returns an empty result straight away but still sends metaColumns.
            if (regIds.Count == 0)
                return new { data = Array.Empty<object>(), totalCount = 0, summary = (object)null, groupCount = (int?)null, metaColumns };

            // A file qualifies if it is the current, undeleted, non-folder version in this
            // category, it has a FileId, and its parent is in the registry tree. The user must
            // also own it or have a permission row that grants preview or download to the user
            // directly, to one of their departments or to one of their groups.
            var query = _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(f => f.UnitId == unitId && f.DeletedDate == null && f.IsCurrentVersion == true && f.IsFolder == false
                         && f.FileId != null && f.CategoryId == categoryId && f.ParentId != null && regIds.Contains(f.ParentId.Value))
                .Where(x =>
                    x.UserId == userId ||
                    _dmsDB.DmsFilesPermissions.Any(p =>
                        p.FileFolderId == x.Id &&
                        (p.CanPreview == true || p.CanDownload == true) &&
                        (
                            p.UserId == userId ||
                            (p.DepartmentId != null && userDepIds.Contains(p.DepartmentId.Value)) ||
                            (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value))
                        )
                    )
                );

            // Both helpers must run before parentFolderIdsQuery is built, because that query is
            // composed from this one. They take the query by ref so that they can replace it with
            // a filtered one.
            ApplyMetaFiltersAndStripFromLoadOptions(ref query, metaColumns, loadOptions);
            ApplyTagFiltersAndStripFromLoadOptions(ref query, loadOptions);

            // This stays unexecuted and becomes a subquery, so the folder list below always
            // matches the filtered file set.
            var parentFolderIdsQuery = query
                .Where(x => x.ParentId.HasValue)
                .Select(x => x.ParentId.Value)
                .Distinct();

            // The rows that get paged are the current, undeleted folders that contain at least one
            // matching file. FileId is fixed at 0 and Size at null, and IsOwner is computed in the
            // query.
            var summaryQuery = _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(x =>
                    x.UnitId == unitId &&
                    x.DeletedDate == null &&
                    x.IsCurrentVersion == true &&
                    x.IsFolder == true &&
                    parentFolderIdsQuery.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    FileId = 0,
                    x.ParentId,
                    x.UserId,
                    IsOwner = x.UserId == userId,
                    x.Name,
                    Size = (long?)null,
                    ModifiedAt = x.LastWriteTime
                });

            // The loader applies whatever filter, sort, paging, grouping and summaries are still
            // in loadOptions to the folder projection.
            var loadResult = await DataSourceLoader.LoadAsync(summaryQuery, loadOptions);

            var pageList = loadResult.data.Cast<object>().ToList();
            // Grouped results hold group objects rather than rows, so they go back as loaded.
            if (pageList.Any(r => r.GetType().GetProperty("Id") == null))
                return new { data = pageList, totalCount = loadResult.totalCount, summary = (object[])loadResult.summary, groupCount = loadResult.groupCount, metaColumns };
            // Rows are anonymous types, so Id is read by reflection. All later lookups are limited
            // to these page ids.
            var pageIds = pageList.Select(r => (int)r.GetType().GetProperty("Id").GetValue(r)).ToList();

            // An empty page still returns the loader's totalCount, so the client's paging stays
            // consistent.
            if (pageIds.Count == 0)
                return new { data = Array.Empty<object>(), totalCount = loadResult.totalCount, summary = (object[])loadResult.summary, groupCount = loadResult.groupCount, metaColumns };

            // Steps (pentru status calc)
            var stepsEntities = await _dmsDB.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                .Where(s => pageIds.Contains(s.FileFolderId))
                .ToListAsync();

            // Registers
            var regEntities = await _dmsDB.DmsRegisters
                .AsNoTracking()
                .Where(r => pageIds.Contains(r.FileFolderId))
                .Select(r => new
                {
                    r.FileFolderId,
                    r.SecoundaryRegisterId,
                    r.RegistrationNumber,
                    r.Number,
                    r.Year,
                    r.Date
                })
                .ToListAsync();

            // Distinct secondary register ids let all their names be fetched in a single query.
            var secondaryIds = regEntities
                .Where(x => x.SecoundaryRegisterId.HasValue)
                .Select(x => x.SecoundaryRegisterId!.Value)
                .Distinct()
                .ToList();

            var secondaryMap = await _dmsDB.DmsSecondaryRegisters
                .AsNoTracking()
                .Where(x => secondaryIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.RegisterName);

            // One register entry is kept per row: entries with a secondary register come first,
            // then the latest Date, then the highest Number. For example, an entry with a
            // secondary register and an older date wins over a newer entry without one.
            var regMap = regEntities
                .GroupBy(x => x.FileFolderId)
                .Select(g => g
                    .OrderByDescending(x => x.SecoundaryRegisterId.HasValue)
                    .ThenByDescending(x => x.Date)
                    .ThenByDescending(x => x.Number)
                    .FirstOrDefault())
                .ToDictionary(x => x.FileFolderId, x => x);

            // MyPerms
            var myPermsEntities = await _dmsDB.DmsFilesPermissions
                .AsNoTracking()
                .Where(p =>
                    pageIds.Contains(p.FileFolderId) &&
                    (
                        p.UserId == userId ||
                        (p.DepartmentId != null && userDepIds.Contains(p.DepartmentId.Value)) ||
                        (p.GroupId != null && userGroupIds.Contains(p.GroupId.Value))
                    )
                )
                .Select(p => new
                {
                    p.FileFolderId,
                    p.CanPreview,
                    p.CanOpenExternally,
                    p.CanDownload,
                    p.CanAddVersion,
                    p.CanEdit,
                    p.CanDelete,
                    p.CanViewVersions,
                    p.CanSendToWorkflow,
                    p.CanSign,
                    p.CanShareExtern,
                    p.CanConnect
                })
                .ToListAsync();

            // Permission rows from the user, their departments and their groups are merged with
            // OR. If a group row grants edit and a user row grants preview, both flags end up
            // true.
            var myPermsMap = myPermsEntities
                .GroupBy(x => x.FileFolderId)
                .ToDictionary(g => g.Key, g => new MyPermsDto
                {
                    CanPreview = g.Any(v => v.CanPreview == true),
                    CanOpenExternally = g.Any(v => v.CanOpenExternally == true),
                    CanDownload = g.Any(v => v.CanDownload == true),
                    CanAddVersion = g.Any(v => v.CanAddVersion == true),
                    CanEdit = g.Any(v => v.CanEdit == true),
                    CanDelete = g.Any(v => v.CanDelete == true),
                    CanViewVersion = g.Any(v => v.CanViewVersions == true),
                    CanSendWorkflow = g.Any(v => v.CanSendToWorkflow == true),
                    CanSign = g.Any(v => v.CanSign == true),
                    CanShareExtern = g.Any(v => v.CanShareExtern == true),
                    CanConnect = g.Any(v => v.CanConnect == true)
                });

            // tags
            var tags = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => pageIds.Contains(ff.Id))
                .SelectMany(ff => ff.Tags.Select(t => new
                {
                    FileFolderId = ff.Id,
                    t.Id,
                    Text = t.DmsFileTagsTranslations.Where(translation => translation.LanguageId == languageId).Select(translation => translation.Name).FirstOrDefault() ?? t.Name,
                    t.Color
                }))
                .ToListAsync();

            // Each tag's Text is already the translation in the user's language, or the tag's own
            // Name when there is no translation. Grouping gives a list of Id, Text and Color for
            // each row.
            var tagMap = tags
                .GroupBy(t => t.FileFolderId)
                .ToDictionary(g => g.Key, g => g.Select(x => new { x.Id, x.Text, x.Color }).ToList());

            // meta values
            var metaEntities = await _dmsDB.DmsExtraFieldValues
                .AsNoTracking()
                .Where(v => v.FileFolderId != null && pageIds.Contains(v.FileFolderId!.Value))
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

            // Each value is the first non-null of StringValue, NumberValue, DateTimeValue,
            // BooleanValue and IntValue, in that order, so a row with only NumberValue 12.5 yields
            // 12.5. If a field has several values, the first one returned is used.
            var metaMap = metaEntities
                .GroupBy(v => v.FileFolderId)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(x => x.ExtraFieldId)
                          .ToDictionary(gg => gg.Key, gg => gg.Select(x => (object?)x.StringValue ?? (object?)x.NumberValue ?? (object?)x.DateTimeValue ?? (object?)x.BooleanValue ?? x.IntValue).FirstOrDefault()));

            var shaped = new List<ExpandoObject>(pageList.Count);
            var now = OraRomaniei().Date;

            foreach (var row in pageList)
            {
                var eo = new ExpandoObject();
                IDictionary<string, object?> d = eo;
                int id = (int)row.GetType().GetProperty("Id").GetValue(row);

                // status summary
                var steps = stepsEntities.Where(s => s.FileFolderId == id).ToList();
                var okSteps = steps.OrderByDescending(s => s.EntryDate).ToList();

                // The status checks use Any, so the sorted order does not change the outcome.
                bool hasInClar = okSteps.Any(s => s.Status == "In Clarifications");
                bool hasCanceled = okSteps.Any(s => s.Status == "Canceled" || s.Status == "Cancelled" || s.Status == "Anulat");
                bool hasInProg = okSteps.Any(s => s.Status == "In Progress");

                // Cancellation (under any of the three spellings) takes precedence over
                // clarifications, which takes precedence over in-progress. Steps in In Progress
                // and In Clarifications give "În clarificari", and no steps at all give
                // "Finalizat".
                string statusSummary =
                    hasCanceled ? "Anulat" :
                    hasInClar ? "În clarificari" :
                    !hasInProg ? "Finalizat" :
                    "În lucru";

                // template copy
                foreach (var p in row.GetType().GetProperties())
                    d[p.Name] = p.GetValue(row);

                // my perms
                bool isOwner = false;
                // If IsOwner is missing or is not a bool, the row is treated as not owned.
                object? ownerVal = row.GetType().GetProperty("IsOwner")?.GetValue(row);
                if (ownerVal is bool b) isOwner = b;

                // Owners get every permission. Other users get their merged permissions, or an
                // all-default MyPermsDto when they have no matching rows.
                d["MyPerms"] = isOwner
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
                        CanConnect = true
                    }
                    : (myPermsMap.TryGetValue(id, out var perms) ? perms : new MyPermsDto());

                // A row with no tags gets an empty list rather than null, so the client can always
                // iterate it.
                d["Tags"] = tagMap.TryGetValue(id, out var fileTags) ? fileTags : new List<object>();
                // Tag texts are joined with a comma and a space, so "A" and "B" become "A, B". A
                // row without tags gets an empty string.
                d["TagsText"] = (tagMap.TryGetValue(id, out var tx) && tx?.Count > 0)
                    ? string.Join(", ", tx.Select(x => x.Text))
                    : "";
                d["Status"] = statusSummary;

                // registers (single)
                string secondaryRegisterName = "";
                string registrationNumber = "";
                int? regNumber = null;
                int? regYear = null;
                DateTime? regDate = null;

                // When a row has no register, these fields stay as empty strings and nulls.
                if (regMap.TryGetValue(id, out var r) && r != null)
                {
                    registrationNumber = r.RegistrationNumber ?? "";
                    regNumber = r.Number;
                    regYear = r.Year;
                    regDate = r.Date;

                    // The secondary register name is filled only when its id resolves in the name
                    // map. Otherwise it stays empty.
                    if (r.SecoundaryRegisterId.HasValue &&
                        secondaryMap.TryGetValue(r.SecoundaryRegisterId.Value, out var secName))
                    {
                        secondaryRegisterName = secName ?? "";
                    }
                }

                d["SecondaryRegisterName"] = secondaryRegisterName;
                d["RegistrationNumber"] = registrationNumber;
                d["RegisterNumber"] = regNumber;
                d["RegisterYear"] = regYear;
                d["RegisterDate"] = regDate;

                // meta values
                foreach (var mc in metaColumns)
                {
                    // Every meta column gets a key on every row, with null when there is no value,
                    // so each row has the same set of fields.
                    d[mc.DataField] = metaMap.TryGetValue(id, out var byField) && byField.TryGetValue(mc.Id, out var val)
                        ? val
                        : null;
                }

                shaped.Add(eo);
            }

            // The shaped rows replace the loader's data, while totalCount, summary and groupCount
            // are passed through unchanged.
            return new
            {
                data = shaped,
                totalCount = loadResult.totalCount,
                summary = (object[])loadResult.summary,
                groupCount = loadResult.groupCount,
                metaColumns
            };
        }
    }
}
