/*
 * Reads a unit's extra fields that have no category, ordered by display order, and maps each to a
 * DTO whose name is swapped for a translation when a language is given and a translation exists.
 * The EF Core query is only built at first, runs once when materialized, and each resulting DTO is
 * then passed to ApplyDefaultToDto before the list is returned.
 */
using DevExtreme.AspNet.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.RegularExpressions;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// A null languageId skips the translation lookup, so Name is the field's own name. For
        /// example, if language 2 has the translation "Fecha", Name becomes "Fecha"; if it has no
        /// translation, Name falls back to the base name. LanguageId on the DTO echoes the argument
        /// either way.
        /// </summary>
        public async Task<List<ExtraFieldDTO>> GetExtraFieldsWithTranslations(int unitId, int? languageId)
        {
            // ValueList splits on ';' and keeps empty entries, so "A;;B" gives ["A","","B"]. A
            // null or empty string gives null rather than an empty list. When several translations
            // match a language, FirstOrDefault takes whichever one the database returns first.
            var query = _dmsDB.DmsExtraFields
                .Include(c => c.DmsExtraFieldsTranslations)
                .Where(c => c.UnitId == unitId && c.CategoryId == null)
                .OrderBy(c => c.DisplayOrder)
                .Select(c => new
                {
                    ExtraField = c,
                    TranslationName = languageId.HasValue
                        ? c.DmsExtraFieldsTranslations.Where(t => t.LanguageId == languageId.Value).Select(t => t.Name).FirstOrDefault()
                        : null
                })
                .Select(x => new ExtraFieldDTO
                {
                    Id = x.ExtraField.Id,
                    Name = x.TranslationName ?? x.ExtraField.Name,
                    UnitId = x.ExtraField.UnitId,
                    Required = x.ExtraField.Required,
                    TypeCode = x.ExtraField.TypeCode,
                    ValueList = !string.IsNullOrEmpty(x.ExtraField.ValueList) ? x.ExtraField.ValueList.Split(';', StringSplitOptions.None).ToList() : null,
                    FileFolderTab = x.ExtraField.FileFolderTab,
                    DisplayOrder = x.ExtraField.DisplayOrder,
                    LanguageId = languageId,
                    UiTypeCode = x.ExtraField.UiTypeCode,
                    DataSourceCode = x.ExtraField.DataSourceCode,
                    MinLength = x.ExtraField.MinLength,
                    MaxLength = x.ExtraField.MaxLength,
                    ValidationType = x.ExtraField.ValidationType,
                    Regex = x.ExtraField.Regex,
                    DefaultValue = x.ExtraField.DefaultValue,
                    DefaultUseCurrentDate = x.ExtraField.DefaultUseCurrentDate,
                    DataSourceProperties = x.ExtraField.DataSourceProperties,
                    SumEnabled = x.ExtraField.SumEnabled,
                    IsApiDriven = x.ExtraField.IsApiDriven,
                    ApiMethod = x.ExtraField.ApiMethod,
                    ApiUrl = x.ExtraField.ApiUrl,
                    ApiBodyTemplate = x.ExtraField.ApiBodyTemplate,
                    ApiHeadersJson = x.ExtraField.ApiHeadersJson,
                    ApiResponsePath = x.ExtraField.ApiResponsePath,
                    ApiKey = x.ExtraField.ApiKey,
                    ApiAutoFillOnLoad = x.ExtraField.ApiAutoFillOnLoad,
                    ApiOverwriteExistingValue = x.ExtraField.ApiOverwriteExistingValue,
                    AlertEnabled = x.ExtraField.AlertEnabled,
                    AlertDaysBefore = x.ExtraField.AlertDaysBefore,
                    AlertChannels = x.ExtraField.AlertChannels
                });

            // The database is queried only here; everything above just composes the query.
            var resultList = await query.ToListAsync();

            // ApplyDefaultToDto runs on the in-memory DTOs, after the query has run.
            foreach (var dto in resultList)
                ApplyDefaultToDto(dto);

            // A unit with no uncategorized fields yields an empty list.
            return resultList;
        }
    }
}
