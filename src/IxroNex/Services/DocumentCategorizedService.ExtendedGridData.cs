/*
 * Computes the footer data for one category's file grid: the number of files the user may see and
 * a sum for each summable extra field. It loads the category's extra-field definitions and the
 * user's department and group memberships, then builds a query of current, non-deleted files in
 * the unit that the user owns or may preview or download. Grid filters from the load options are
 * then added. The filtered file ids feed a grouped sum query, and the result is returned as an
 * anonymous object with totalCount and rows.
 */
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Models.DocumentManageement;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Text.Json;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : LandeLor.Interfaces.IDocumentCategorizedService
    {
        /// <summary>
        /// An empty or blank loadOptions gives default options, so only the permission and onlyMine
        /// filters apply.
        /// </summary>
        public async Task<object>
    GetExtendedGridDataAsync(int categoryId, int userId, int unitId, string? loadOptions, bool onlyMine = false, bool useFavoriteTable = false)
        {
            // Each column's DataField is "meta_" plus its id; for example, field 7 becomes
            // "meta_7". The rows returned below use this value to name their field.
            var metaList = await _dmsDB.DmsExtraFields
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

            var userDepartments = await _authDirectory.GetUserDepartmentsAsync(unitId);

            // Only this user's memberships that carry a department id are kept. The group list
            // below is filtered the same way.
            var userDepartmentIds = userDepartments
                  .Where(x => x.UserId == userId && x.DepartmentId != null)
                  .Select(x => x.DepartmentId)
                  .ToList();

            var userGroups = await _authDirectory.GetUserGroupsAsync(unitId);

            var userGroupIds = userGroups
                .Where(x => x.UserId == userId && x.GroupId != null)
                .Select(x => x.GroupId)
                .ToList();

            // Only fields with type code 2, 3 or 9 whose SumEnabled is true get a sum row.
            List<MetaColumnDto> sumMetas = metaList
                .Where(m => (m.TypeCode == 2 || m.TypeCode == 3 || m.TypeCode == 9) && m.SumEnabled == true)
                .ToList();

            bool isAdmin = await IsAdminAsync(userId);

            // Non-admins never see files whose id is in this set. Admins see them even without an
            // ownership or permission match.
            var systemIds = await GetSystemTreeIdsAsync(unitId);

            IQueryable<DmsFilesFolder> baseQuery = _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(x =>
                    x.UnitId == unitId &&
                    x.DeletedDate == null &&
                    x.IsCurrentVersion == true &&
                    x.IsFolder == false &&
                    x.FileId != null &&
                    x.CategoryId == categoryId &&
                    (isAdmin || !systemIds.Contains(x.Id)));

            // RLS-style filtering
            baseQuery = baseQuery.Where(x =>
                x.UserId == userId || (isAdmin && systemIds.Contains(x.Id)) ||
                   _dmsDB.DmsFilesPermissions.Any(p =>
                       p.FileFolderId == x.Id &&
                       (p.CanPreview == true || p.CanDownload == true) &&
                       (
                           // user
                           p.UserId == userId ||
                           // department
                           (p.DepartmentId != null &&
                            userDepartmentIds.Contains(p.DepartmentId.Value)) ||
                           // group
                           (p.GroupId != null &&
                            userGroupIds.Contains(p.GroupId.Value))
                       )
                   ));
            // Limits the result to the user's own files, even where permissions would allow
            // others.
            if (onlyMine)
            {
                baseQuery = baseQuery
                    .Where(x => x.UserId == userId);
            }

            var options = string.IsNullOrWhiteSpace(loadOptions) ? new DevExtreme.AspNet.Data.DataSourceLoadOptionsBase() : Newtonsoft.Json.JsonConvert.DeserializeObject<DevExtreme.AspNet.Data.DataSourceLoadOptionsBase>(loadOptions)!;
            // The helpers take baseQuery by ref, so any filters they add replace the local query.
            // Meta filters are applied before tag filters.
            ApplyMetaFiltersAndStripFromLoadOptions(ref baseQuery, metaList, loadOptions: options);
            ApplyTagFiltersAndStripFromLoadOptions(ref baseQuery, options);

            // This query is not run here. It becomes a subquery of the sum query, so the sums
            // cover exactly the files that are counted.
            var filteredIdsQuery = baseQuery.Select(x => x.Id);

            var totalCount = await baseQuery.CountAsync();

            var numericIds = sumMetas.Select(d => d.Id).ToList();

            // Values with a null file or field id are left out, and a null IntValue or NumberValue
            // counts as 0.
            var sums = await _dmsDB.DmsExtraFieldValues
                .AsNoTracking()
                .Where(v =>
                    v.FileFolderId.HasValue &&
                    v.ExtraFieldId.HasValue &&
                    numericIds.Contains(v.ExtraFieldId.Value) &&
                    filteredIdsQuery.Contains(v.FileFolderId.Value))
                .GroupBy(v => v.ExtraFieldId!.Value)
                .Select(g => new
                {
                    ExtraFieldId = g.Key,
                    SumInt = g.Sum(x => x.IntValue ?? 0L),
                    SumNumber = g.Sum(x => x.NumberValue ?? 0m)
                })
                .ToListAsync();

            // Grouping by field id gives at most one entry per key, so ToDictionary cannot meet a
            // duplicate key.
            var sumsById = sums.ToDictionary(x => x.ExtraFieldId, x => x);

            // Type 2 reports its integer sum as a decimal, and other types report the decimal sum.
            // For example, IntValues 3 and null give 3m. A field with no values gives 0m.
            var rows = sumMetas.Select(m => new
            {
                field = m.DataField,
                name = m.Name,
                sum = sumsById.TryGetValue(m.Id, out var s)
                    ? (object)(m.TypeCode == 2 ? (decimal)s.SumInt : s.SumNumber)
                    : 0m
            }).ToList();

            return new { totalCount, rows };
        }
    }
}
