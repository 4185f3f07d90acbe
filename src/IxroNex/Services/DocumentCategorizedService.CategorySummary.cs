/*
 * Computes, for one document category, how many current, non-deleted files a user may see inside a
 * unit's registratura tree, and the sum of each sum-enabled numeric meta field over those files.
 * It loads the category's meta column definitions, resolves the user's departments and groups, and
 * builds a visibility query. It then narrows that query with meta and tag filters from the grid
 * load options, counts it, and reuses it as a subquery in one grouped sum query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExtreme.AspNet.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using LandeLor.Authenticator;
using PELVAVIOPelrelin.Authenticator;
using SyviTecDB.Models;
using Microsoft.EntityFrameworkCore;
using LandeLor.Models.DocumentManageement;
using LandeLor.Models;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        /// <summary>
        /// Returns an anonymous object with totalCount and a summary list, each keyed by "meta_"
        /// plus the field Id, matching the DataField set on each column definition.
        /// </summary>
        public async Task<object> GetCategorySummaryAsync(int categoryId, int userId, int unitId, DataSourceLoadOptionsBase loadOptions)
        {
            // 1. Load meta columns of the category
            var allDefinitions = await _dmsDB.DmsExtraFields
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

            // 2. Resolve permission context — departments and groups of the user
            var userDepartments = await _authDirectory.GetUserDepartmentsAsync(unitId);
            // The directory returns rows for the whole unit, so they are filtered here to this
            // user; the resulting ids feed the permission check below.
            List<int?> userDepartmentIds = userDepartments
                .Where(x => x.UserId == userId)
                .Select(x => x.DepartmentId)
                .ToList();
            var userGroups = await _authDirectory.GetUserGroupsAsync(unitId);
            List<int?> userGroupIds = userGroups
                .Where(x => x.UserId == userId)
                .Select(x => x.GroupId)
                .ToList();

            // 3. Only sum-enabled numeric meta columns take part in the summary
            var numericDefs = allDefinitions
                .Where(m => (m.TypeCode == 2 || m.TypeCode == 3 || m.TypeCode == 9) && m.SumEnabled == true)
                .ToList();

            var registraturaTreeIds = await GetRegistraturaTreeIdsAsync(unitId);
            // With no registratura folders no document can qualify, so the method returns zero and
            // an empty summary before any document or sum query runs.
            if (registraturaTreeIds.Count == 0)
            {
                return new { totalCount = 0, summary = Array.Empty<object>() };
            }

            // 4. Documents of the category inside the registratura tree that the user may see
            IQueryable<DmsFilesFolder> query = _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(x => x.UnitId == unitId
                    && x.DeletedDate == null
                    && x.IsCurrentVersion == true
                    && x.IsFolder == false
                    && x.FileId != null
                    && x.CategoryId == categoryId
                    && x.ParentId != null
                    && registraturaTreeIds.Contains(x.ParentId!.Value))
                .Where(x => x.UserId == userId
                    || _dmsDB.DmsFilesPermissions.Any(p =>
                        p.FileFolderId == x.Id
                        && (p.CanPreview == true || p.CanDownload == true)
                        && ((p.UserId == userId)
                            || ((p.DepartmentId != null)
                                && userDepartmentIds.Contains(p.DepartmentId!.Value))
                            || ((p.GroupId != null)
                                && userGroupIds.Contains(p.GroupId!.Value)))));

            // Both helpers take the query by ref and replace it with the narrowed query; they must
            // run before the count and the id projection so both reflect the grid filters.
            ApplyMetaFiltersAndStripFromLoadOptions(ref query, allDefinitions, loadOptions);
            ApplyTagFiltersAndStripFromLoadOptions(ref query, loadOptions);

            // The projection stays an IQueryable, so it is embedded as a subquery in the sum query
            // instead of loading ids into memory.
            var filteredIdsQuery = query.Select(x => x.Id);

            int filteredTotal = await query.CountAsync();

            // 5. Aggregate per-field sums via a database GROUP BY
            var numericIds = numericDefs.Select(d => d.Id).ToList();
            // Null values count as zero, and integer and decimal values are summed separately per
            // field; for example IntValue 3 on one file and NumberValue 2.5 on another give SumInt
            // 3 and SumNumber 2.5 for that field.
            var sumRows = await _dmsDB.DmsExtraFieldValues
                .AsNoTracking()
                .Where(v => v.FileFolderId.HasValue
                         && v.ExtraFieldId.HasValue
                         && numericIds.Contains(v.ExtraFieldId.Value)
                         && filteredIdsQuery.Contains(v.FileFolderId!.Value))
                .GroupBy(v => v.ExtraFieldId!.Value)
                .Select(g => new
                {
                    ExtraFieldId = g.Key,
                    SumInt = g.Sum(x => (long?)(x.IntValue ?? 0L)) ?? 0L,
                    SumNumber = g.Sum(x => (decimal?)(x.NumberValue ?? 0m)) ?? 0m
                })
                .ToListAsync();

            // Keys are unique because each row is one group's key.
            var sumsById = sumRows.ToDictionary(x => x.ExtraFieldId, x => x);

            // 6. Build the summary entries (one per sum-enabled meta column)
            var summary = numericDefs
                .Select(d => new
                {
                    dataField = "meta_" + d.Id,
                    summaryType = "sum",
                    value = sumsById.TryGetValue(d.Id, out var sums)
                        ? (object)(sums.SumInt + sums.SumNumber)
                        : 0m
                })
                .ToList();

            // A sum-enabled field with no stored values still appears with 0; otherwise its value
            // is SumInt plus SumNumber, 5.5 in the example above.
            return new { totalCount = filteredTotal, summary };
        }
    }
}
