/*
 * Builds the list of extra field definitions for one unit and category, with names in the
 * requested language and display settings copied onto DTOs. It can also fill in each field's
 * current value for one file or folder. `GetExtraFieldsByCategoryAsync` loads the definitions in
 * one query. Then, when a file or folder id is given, it reads each field's stored value and turns
 * it into a string by type code. `ApplyDefaultToDto` supplies a default wherever no value was
 * found.
 */
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SendGrid.Helpers.Mail;
using SixLabors.ImageSharp;
using System.Net.Mail;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Results are sorted by `DisplayOrder`. Passing `fileFolderId` 0 skips the stored-value
        /// lookup entirely, so every field gets only its default.
        /// </summary>
        public async Task<List<ExtraFieldDTO>> GetExtraFieldsByCategoryAsync(int unitId, int categId, int? languageId, int fileFolderId = 0)
        {
            // Soft-deleted definitions are excluded, and both unit and category must match.
            var query = _dmsDB.DmsExtraFields
                .Include(cat => cat.Category)
                .Include(ex => ex.DmsExtraFieldsTranslations)
                .Where(c => c.UnitId == unitId
                            && c.CategoryId == categId
                            && !c.IsDeleted);
            // With a language given, the first translation for that language is used. If there is
            // no such translation, or its name is null, the field's own `Name` is used instead.
            // `ValueList` keeps empty entries, so "a;;b" becomes ["a", "", "b"].
            var list = await query.Select(c => new ExtraFieldDTO
            {
                Id = c.Id,
                Name = (languageId.HasValue
                        ? c.DmsExtraFieldsTranslations.FirstOrDefault(t => t.LanguageId == languageId.Value).Name ?? c.Name
                        : c.Name),
                UnitId = c.UnitId,
                Required = c.Required,
                TypeCode = c.TypeCode,
                Category = new ConfigCategoryDTO { Id = c.Category.Id, Name = c.Category.Name },
                ValueList = string.IsNullOrEmpty(c.ValueList) ? null : c.ValueList.Split(';', StringSplitOptions.None).ToList(),

                FileFolderTab = c.FileFolderTab,
                DisplayOrder = c.DisplayOrder,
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
                AlertChannels = c.AlertChannels,
            })
            .OrderBy(c => c.DisplayOrder)
            .ToListAsync();



            // Any nonzero id counts as a file or folder to read values for.
            if (fileFolderId != 0)
            {
                foreach (var item in list)
                {
                    // Each field is looked up separately, taking the first stored row for that
                    // field and folder.
                    var value = await _dmsDB.DmsExtraFieldValues
                        .FirstOrDefaultAsync(v => v.ExtraFieldId == item.Id
                                               && v.FileFolderId == fileFolderId);

                    if (value != null)
                    {
                        // The type code selects which typed column holds the value. Codes not
                        // listed here leave `Value` as projected and get no default.
                        switch (item.TypeCode)
                        {
                            case 1:
                            case 5:
                            case 10:
                            case 11:
                                item.Value = value.StringValue;
                                break;
                            case 2:
                                item.Value = value.IntValue?.ToString();
                                break;
                            case 3:
                            case 9:
                                // Invariant culture keeps the decimal point stable, so 1234.5 is
                                // written "1234.5" whatever the server locale.
                                item.Value = value.NumberValue?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            case 4:
                                // Only the date part is kept, so a stored 2020-03-05 14:30 becomes
                                // "2020-03-05".
                                item.Value = value.DateTimeValue.HasValue
                                    ? DateOnly.FromDateTime(value.DateTimeValue.Value).ToString("yyyy-MM-dd")
                                    : null;
                                break;
                            case 6:
                                // `bool.ToString` gives "True" or "False".
                                item.Value = value.BooleanValue?.ToString();
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Defaults apply only when no row exists. A row whose column is null keeps
                        // a null value.
                        ApplyDefaultToDto(item);
                    }

                }

            }
            else
            {
                foreach (var item in list)
                {
                    ApplyDefaultToDto(item);
                }
            }
            return list;
        }
        /// <summary>An empty value takes the field's default: today for a date field set so, else its default value.</summary>
        private static void ApplyDefaultToDto(ExtraFieldDTO dto)
        {
            // An already filled value is never overwritten.
            if (!string.IsNullOrEmpty(dto.Value)) return;
            // `DateTime.Today` is the server's local date. Any other field, or a date field
            // without that flag, gets `DefaultValue`, which may itself be null.
            dto.Value = dto.DefaultUseCurrentDate == true && dto.TypeCode == (int)ExtraFieldTypeCode.DateTime
                ? DateTime.Today.ToString("yyyy-MM-dd")
                : dto.DefaultValue;
        }
    }
}
