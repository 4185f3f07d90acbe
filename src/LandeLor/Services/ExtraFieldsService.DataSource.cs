/*
 * Produces lists of extra-field DTOs for a unit: a filtered, sorted and paged data source with
 * translated category titles, and a plain list optionally narrowed to one category. The
 * data-source path builds a no-tracking query on the shared context, counts the matches, loads
 * either one page or every match, looks up the page's categories and their dynamic translations,
 * converts each entity to a DTO, then sorts by a named DTO property via reflection and pages in
 * memory when needed. Both methods log any exception and rethrow it.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.Common;
using LandeLor.Models.DocumentManageement;
using LandeLor.Models.Store;
using LandeLor.Utilities;
using SyviTecDB.Models.ContextGeneral;
using TNTKronosys.Authenticator.Client;

namespace LandeLor.Services;

public partial class ExtraFieldsService : IExtraFieldsService
{
    /// <summary>
    /// The result's totalCount is the number of rows matching unit, category and filter before
    /// paging, while data holds at most take DTOs.
    /// </summary>
    public async Task<TNTDataSource<ExtraFieldDTO>> GetExtraFieldsDataSourceAsync(
        int unitId,
        int skip,
        int take,
        int? languageId,
        int? categoryId,
        string? filter,
        string? sortField,
        bool sortDesc)
    {
        try
        {
            var query = SharedDB.context.DmsExtraFields.AsNoTracking()
                .Where(x => x.UnitId == unitId);

            // A null, zero or negative categoryId applies no category restriction.
            if (categoryId.HasValue && categoryId.Value > 0)
            {
                query = query.Where(x => x.CategoryId == categoryId.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // Matching is a case-insensitive substring test on OptionValue, with a null
                // OptionValue treated as empty so it never matches a non-blank search.
                var search = filter.Trim().ToLower();
                query = query.Where(x => (x.OptionValue ?? string.Empty).ToLower().Contains(search));
            }

            // Counting before Skip/Take keeps the total independent of the requested page.
            var totalCount = await query.CountAsync();

            // Default ordering if no sort field specified
            if (string.IsNullOrWhiteSpace(sortField) || sortField == nameof(ExtraFieldDTO.Id))
            {
                // Paging needs a fixed order, so rows are taken newest RefId first; with sortField
                // "Id" the later in-memory sort then reorders only this one page.
                query = query.OrderByDescending(x => x.RefId);
            }

            // With a sort field other than Id, every filtered row is loaded so that the sort and
            // the paging below cover the whole result rather than a single page.
            var sortInMemory = !string.IsNullOrWhiteSpace(sortField) && sortField != nameof(ExtraFieldDTO.Id);
            // For example, skip 20, take 10 and sortField "Name" loads every match here, and the
            // slice from the 21st to the 30th row is taken after sorting.
            var page = sortInMemory
                ? await query.OrderByDescending(x => x.RefId).ToListAsync()
                : await query
                .Skip(skip)
                .Take(take)
                .ToListAsync();

            // Resolve Category names
            var categoryIds = page.Where(x => x.CategoryId.HasValue)
                                  .Select(x => x.CategoryId.Value)
                                  .Distinct()
                                  .ToList();

            // When no row on the page has a category, the category query is skipped and every
            // lookup below finds nothing.
            var categories = new List<DmsCategory>();
            if (categoryIds.Any())
            {
                categories = await SharedDB.context.DmsCategories.AsNoTracking()
                    .Where(c => categoryIds.Contains(c.RefId))
                    .ToListAsync();
            }

            // Resolve title from dynamic_translation (through dmsCategory.translation_code)
            var categoryTranslationCodes = categories
                .Where(c => !string.IsNullOrWhiteSpace(c.TranslationCode))
                .Select(c => c.TranslationCode!.Trim())
                .Distinct()
                .ToList();

            // A null languageId becomes 0 for both values, so only translations stored under
            // language 0 would match.
            var requestedLanguageId = languageId.GetValueOrDefault();
            var fallbackLanguageId = languageId.GetValueOrDefault();

            // The join yields one row per category and matching translation, so a code can appear
            // several times and is collapsed below.
            var categoryRows = (from c in SharedDB.context.DmsCategories
                                join dt in SharedDB.context.GnrDynamicTranslations
                                    on c.TranslationCode equals dt.TranslationCode
                                where categoryTranslationCodes.Contains(c.TranslationCode!)
                                   && (dt.LanguageId == requestedLanguageId || dt.LanguageId == fallbackLanguageId)
                                select new
                                {
                                    c.RefId,
                                    c.TranslationCode,
                                    dt.LanguageId,
                                    dt.Content
                                })
                               .AsNoTracking()
                               .ToList();

            var categoryMap = categories.ToDictionary(x => x.RefId);

            // Codes are grouped case-insensitively, and each takes the first requested-language
            // content, then the fallback-language content, then an empty string.
            Dictionary<string, string> categoryTitleByCode = categoryRows
                .GroupBy(x => x.TranslationCode!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.FirstOrDefault(x => x.LanguageId == requestedLanguageId)?.Content
                         ?? g.FirstOrDefault(x => x.LanguageId == fallbackLanguageId)?.Content
                         ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);

            var result = new List<ExtraFieldDTO>();
            foreach (var f in page)
            {
                var h = ExtraFieldDTO.FromEntity(f);
                if (f.CategoryId.HasValue && categoryMap.TryGetValue(f.CategoryId.Value, out var cat))
                {
                    // A non-blank translated title wins; otherwise the category's own Title is
                    // used. Fields without a category, or whose category was not found, keep
                    // whatever FromEntity set.
                    h.CategoryTitle = !string.IsNullOrWhiteSpace(cat.TranslationCode)
                                    && categoryTitleByCode.TryGetValue(cat.TranslationCode!, out var title)
                                    && !string.IsNullOrWhiteSpace(title)
                                        ? title
                                        : cat.Title;
                }
                result.Add(h);
            }

            // In-memory sorting by DTO properties
            if (!string.IsNullOrWhiteSpace(sortField))
            {
                // Values are compared as strings, so numbers order as text ("10" before "9"), and
                // null values come first in ascending order. An unknown property name gives null
                // for every row, and the stable sort leaves the order unchanged.
                result = sortDesc
                    ? result.OrderByDescending(x => ReflectionHelper.TypeHelper(x, sortField!)?.ToString()).ToList()
                    : result.OrderBy(x => ReflectionHelper.TypeHelper(x, sortField!)?.ToString()).ToList();
            }

            if (sortInMemory)
            {
                // Paging happens only after the full result has been sorted, so the page reflects
                // the overall order.
                result = result.Skip(skip).Take(take).ToList();
            }

            return new TNTDataSource<ExtraFieldDTO>
            {
                data = result,
                totalCount = totalCount
            };
        }
        catch (Exception ex)
        {
            // The full exception text is logged, and the bare throw keeps the original stack trace
            // for the caller.
            LandeLor.Logger.Log(ex.ToString());
            throw;
        }
    }

    // Reads a property value by name via reflection
    static class ReflectionHelper
    {
        /// <summary>
        /// GetProperty matches a public property name case-sensitively, so a misspelled or
        /// differently cased name yields null rather than an error.
        /// </summary>
        public static object? TypeHelper(object obj, string prop)
        {
            var type = obj.GetType();
            var pi = type.GetProperty(prop);
            return pi?.GetValue(obj, null);
        }
    }

    public async Task<List<ExtraFieldDTO>> GetExtraFieldsByCategoryAndLanguageAsync(
        int unitId,
        int? categoryId,
        int? languageId)
    {
        try
        {
            var query = SharedDB.context.DmsExtraFields.AsNoTracking()
                .Where(x => x.UnitId == unitId);

            if (categoryId.HasValue && categoryId.Value > 0)
            {
                query = query.Where(x => x.CategoryId == categoryId.Value);
            }

            // Every matching field is loaded in ascending RefId order, with no paging or
            // translation lookup.
            var fields = await query.OrderBy(x => x.RefId).ToListAsync();
            var result = new List<ExtraFieldDTO>();
            foreach (var f in fields)
            {
                var h = ExtraFieldDTO.FromEntity(f);
                result.Add(h);
            }

            return result;
        }
        catch (Exception ex)
        {
            LandeLor.Logger.Log(ex.ToString());
            throw;
        }
    }
}
