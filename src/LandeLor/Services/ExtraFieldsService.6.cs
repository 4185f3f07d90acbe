using DevExtreme.AspNet.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService(SyviTecDbContext dmsDB, IUnitOfWork<SyviTecDbContext> uow) : IExtraFieldsService
    {
        private readonly SyviTecDbContext _dmsDB = dmsDB;
        private readonly IUnitOfWork<SyviTecDbContext> _uow = uow;

        /// <summary>
        /// Pages, sorts and filters the unit's extra fields; TotalCount is the filtered count
        /// before paging, so the client can size its pager even when a page is short or empty.
        /// </summary>
        public async Task<TNTDataSource<ExtraFieldDTO>> GetExtraFieldsAsync(int? unitId, int? categoryId, int? languageId, int skip, int take, string? sortField, bool sortDesc, string? filter)
        {
            // The unit match is plain equality, so a null unitId only matches fields with no unit.
            // Fields without a category are never listed.
            var query = _dmsDB.DmsExtraFields
                .Include(c => c.Category)
                .Include(c => c.DmsExtraFieldsTranslations)
                .Where(c => c.UnitId == unitId && c.CategoryId != null);

            if (categoryId != null)
                query = query.Where(c => c.CategoryId == categoryId.Value);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                query = ApplyExtraFieldDxFilter(query, filter);
            }

            // Counting before sorting and Skip/Take keeps the total independent of the page;
            // moving it below Take would cap it at the page size.
            var total = await query.CountAsync();

            // Sorting must come before Skip/Take, or pages would be cut from an undefined order
            // and could repeat or drop rows across requests.
            query = ApplyExtraFieldSort(query, sortField, sortDesc);

            var list = await query
                .Skip(skip)
                .Take(take)
                .Select(c => new ExtraFieldDTO
                {
                    Id = c.Id,
                    Name = c.Name,
                    UnitId = c.UnitId,
                    Required = c.Required,
                    TypeCode = c.TypeCode,
                    Category = c.Category == null ? null : new ConfigCategoryDTO
                    {
                        Id = c.Category.Id,
                        Name = languageId.HasValue
                            ? (c.Category.DmsCategoriesTranslations
                                .Where(t => t.LanguageId == languageId.Value)
                                .Select(t => t.Name)
                                .FirstOrDefault() ?? c.Category.Name)
                            : c.Category.Name,
                        UnitId = c.Category.UnitId,
                        FileName = c.Category.FileName
                    },
                    ValueList = string.IsNullOrEmpty(c.ValueList)
                        ? null
                        : c.ValueList.Split(';', StringSplitOptions.None).ToList(),
                    FileFolderTab = c.FileFolderTab,
                    DisplayOrder = c.DisplayOrder,
                    LanguageId = languageId,
                    UiTypeCode = c.UiTypeCode,
                    DataSourceCode = c.DataSourceCode,
                    MinLength = c.MinLength,
                    MaxLength = c.MaxLength,
                    ValidationType = c.ValidationType,
                    Regex = c.Regex,
                    DefaultValue = c.DefaultValue,
                    DefaultUseCurrentDate = c.DefaultUseCurrentDate,
                    DataSourceProperties = c.DataSourceProperties,
                    SumEnabled = c.SumEnabled,
                    IsApiDriven = c.IsApiDriven,
                    ApiMethod = c.ApiMethod,
                    ApiUrl = c.ApiUrl,
                    ApiBodyTemplate = c.ApiBodyTemplate,
                    ApiHeadersJson = c.ApiHeadersJson,
                    ApiResponsePath = c.ApiResponsePath,
                    ApiKey = c.ApiKey,
                    ApiAutoFillOnLoad = c.ApiAutoFillOnLoad,
                    ApiOverwriteExistingValue = c.ApiOverwriteExistingValue,
                    AlertEnabled = c.AlertEnabled,
                    AlertDaysBefore = c.AlertDaysBefore,
                    AlertChannels = c.AlertChannels
                })
                .ToListAsync();

            return new TNTDataSource<ExtraFieldDTO>
            {
                Data = list,
                TotalCount = total
            };
        }
    }
}
