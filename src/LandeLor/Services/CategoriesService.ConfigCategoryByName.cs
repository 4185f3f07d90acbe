/*
 * Builds query filters for document-management categories and serves category configuration,
 * retention and translation operations through the shared _dmsDB context. A filter condition's
 * selector picks a predicate, which is passed to a string, integer or retention helper; each
 * helper composes expression trees and returns a narrowed IQueryable, not a materialized list.
 * GetConfigCategoryByName loads the categories that match and builds each DTO from extra
 * per-category lookups. The translation methods read, add, update or delete
 * DmsCategoriesTranslations rows and commit with _dmsDB.Instance.SaveChangesAsync. Retention runs
 * send each qualifying category to ApplyRetentionForCategory and add up the counts it returns.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Xml;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using TimeZoneConverter;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Narrows the query by one condition. An empty selector or value, or an unknown selector,
        /// returns the query unchanged, so a bad condition filters nothing rather than failing.
        /// </summary>
        private IQueryable<DmsCategory> ApplyCategoryFilterCondition(
            IQueryable<DmsCategory> query,
            CategoryFilterCondition condition)
        {
            var selector = condition.Selector?.Trim();
            // A missing operator defaults to "contains". Lowercasing here is why the helpers
            // compare against lowercase operator strings such as "notcontains".
            var op = (condition.Operator ?? "contains").Trim().ToLower();
            var value = condition.Value?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(selector) || string.IsNullOrWhiteSpace(value))
                return query;

            // String selectors match against this lowercased copy, lowered on both sides, so the
            // match ignores case. Integer selectors get the trimmed original value instead.
            var search = value.ToLower();

            // Selector names are matched exactly, including case, after trimming. For example,
            // "Name" falls through to default and returns the query unfiltered.
            switch (selector)
            {
                case "id":
                    return ApplyIntFilter(query, c => c.Id, op, value);

                 case "name":
                     // Matches the category's own name or any of its translated names, so a search
                     // also finds categories by a name in another language.
                     return ApplyStringFilter(
                         query,
                         c => (c.Name != null && c.Name.ToLower().Contains(search)) ||
                              c.DmsCategoriesTranslations.Any(t => t.Name != null && t.Name.ToLower().Contains(search)),
                         op, search);

                case "abbreviation":
                    return ApplyStringFilter(
                        query,
                        c => c.Abbreviation != null && c.Abbreviation.ToLower().Contains(search),
                        op, search);

                case "documentTypeName":
                    return ApplyStringFilter(
                        query,
                        c => c.DocumentTypes != null
                            && c.DocumentTypes.Name != null
                            && c.DocumentTypes.Name.ToLower().Contains(search),
                        op, search);

                 case "secondaryRegisterName":
                     // Only active secondary registers count. A category matches if at least one
                     // of its active registers has a matching name.
                     return ApplyStringFilter(
                         query,
                         c => _dmsDB.DmsSecondaryRegisters
                             .Any(sr => sr.CategoryId == c.Id
                                 && sr.IsActive == true
                                 && sr.RegisterName != null
                                 && sr.RegisterName.ToLower().Contains(search)),
                         op, search);

                case "classificationName":
                    return ApplyStringFilter(
                        query,
                        c => c.Classification != null
                            && c.Classification.Name != null
                            && c.Classification.Name.ToLower().Contains(search),
                        op, search);

                case "fileFolderCount":
                    // Counts only files and folders whose DeletedDate is null, so soft-deleted
                    // entries do not affect the number being compared.
                    return ApplyIntFilter(query, c => c.DmsFilesFolders.Count(f => f.DeletedDate == null), op, value);

                case "retentionPeriod":
                    return ApplyRetentionFilter(query, op, search);

                default:
                    return query;
            }
        }

        /// <summary>
        /// The predicate already holds the search text. The operator only decides whether it is
        /// negated: "&lt;&gt;" and "notcontains" wrap its body in Not, and every other operator,
        /// "=" included, behaves as contains.
        /// </summary>
        private IQueryable<DmsCategory> ApplyStringFilter(
            IQueryable<DmsCategory> query,
            Expression<Func<DmsCategory, bool>> containsPredicate,
            string op,
            string search)
        {
            return op switch
            {
                "<>" or "notcontains" => query.Where(Expression.Lambda<Func<DmsCategory, bool>>(
                    Expression.Not(containsPredicate.Body), containsPredicate.Parameters)),
                _ => query.Where(containsPredicate)
            };
        }

        private IQueryable<DmsCategory> ApplyIntFilter(
            IQueryable<DmsCategory> query,
            Expression<Func<DmsCategory, int>> selector,
            string op,
            string value)
        {
            // Text that does not parse as an integer leaves the query unfiltered instead of
            // throwing.
            if (!int.TryParse(value, out var intVal))
                return query;

            // The six comparison operators map to matching expression factories. Any other
            // operator falls back to a substring match on the number's decimal text.
            return op switch
            {
                "=" => query.Where(BuildIntComparison(selector, intVal, Expression.Equal)),
                "<>" => query.Where(BuildIntComparison(selector, intVal, Expression.NotEqual)),
                ">" => query.Where(BuildIntComparison(selector, intVal, Expression.GreaterThan)),
                ">=" => query.Where(BuildIntComparison(selector, intVal, Expression.GreaterThanOrEqual)),
                "<" => query.Where(BuildIntComparison(selector, intVal, Expression.LessThan)),
                "<=" => query.Where(BuildIntComparison(selector, intVal, Expression.LessThanOrEqual)),
                _ => query.Where(BuildIntContains(selector, value))
            };
        }

        private Expression<Func<DmsCategory, bool>> BuildIntComparison(
            Expression<Func<DmsCategory, int>> selector,
            int value,
            Func<Expression, Expression, BinaryExpression> comparison)
        {
            // The new comparison reuses the selector's body and parameter, so the resulting lambda
            // is bound to the same DmsCategory parameter as the selector.
            var body = comparison(selector.Body, Expression.Constant(value));
            return Expression.Lambda<Func<DmsCategory, bool>>(body, selector.Parameters);
        }

        private Expression<Func<DmsCategory, bool>> BuildIntContains(
            Expression<Func<DmsCategory, int>> selector,
            string value)
        {
            // Calls are resolved by method name: ToString() on the selected int, then
            // string.Contains on the result. For example, a value of "12" matches ids 12, 112 and
            // 1205.
            var toStringMethod = Expression.Call(selector.Body, "ToString", null);
            var body = Expression.Call(toStringMethod, "Contains", null, Expression.Constant(value));
            return Expression.Lambda<Func<DmsCategory, bool>>(body, selector.Parameters);
        }

        private IQueryable<DmsCategory> ApplyRetentionFilter(
            IQueryable<DmsCategory> query,
            string op,
            string search)
        {
            // Checked before any parsing and whatever the operator: any search text that is part
            // of "permanent" (for example "perm") selects categories whose retention is null or 0.
            if ("permanent".Contains(search))
                return query.Where(c => c.RetentionPeriod == null || c.RetentionPeriod == 0);

            var days = ParseRetentionDays(search);
            // Text that holds no number leaves the query unfiltered.
            if (days == null)
                return query;

            return op switch
            {
                "=" => query.Where(c => c.RetentionPeriod == days.Value),
                "<>" => query.Where(c => c.RetentionPeriod != days.Value),
                ">" => query.Where(c => c.RetentionPeriod > days.Value),
                ">=" => query.Where(c => c.RetentionPeriod >= days.Value),
                "<" => query.Where(c => c.RetentionPeriod < days.Value),
                "<=" => query.Where(c => c.RetentionPeriod <= days.Value),
                _ => query.Where(c => c.RetentionPeriod != null && c.RetentionPeriod.ToString().Contains(days.Value.ToString()))
            };
        }

        private static int? ParseRetentionDays(string value)
        {
            // Only the first run of digits counts. For "1 an 6 luni", the number is 1.
            var digitMatch = System.Text.RegularExpressions.Regex.Match(value, @"\d+");
            // A digit run too long for an int also returns null, because TryParse fails.
            if (!digitMatch.Success || !int.TryParse(digitMatch.Value, out var number))
                return null;

            // The "an" check comes first. Worked example: "2 ani" gives 2 × 365.25 = 730.5, and
            // Math.Round's default rounds halves to even, giving 730.
            if (value.Contains("an"))
                return (int)Math.Round(number * 365.25);
            // For example, "3 luni" gives 3 × 30.44 = 91.32, which rounds to 91. Text with neither
            // marker is taken as a number of days.
            if (value.Contains("lun"))
                return (int)Math.Round(number * 30.44);

            return number;
        }
        public async Task<PELVAVIODataSource<ConfigCategoryDTO>> GetConfigCategoryByName(
     int unitId,
     string name,
     int? languageId = null)
        {


            // Matches categories of the given unit whose name contains the text as a substring.
            var query =
              _dmsDB.DmsCategories
                  .Where(u =>
                      u.UnitId == unitId &&
                      u.Name != null &&
                      u.Name.Contains(name));



            if (query == null)
                return new PELVAVIODataSource<ConfigCategoryDTO>();

            var records = new List<ConfigCategoryDTO>();
            // All matching categories are loaded first. Each one then triggers its own queries for
            // required document-type entries, active secondary register ids and the template file,
            // so the number of database round trips grows with the number of matches.
            foreach (var c in await query
                .ToListAsync())
            {
                // DocumentTypeXRequired lists XetId values of non-archived entries for the
                // category's document type, loaded synchronously with ToList inside this async
                // loop.
                var categoryDto = new ConfigCategoryDTO
                {
                    Id = c.Id,
                    Name = c.Name ?? string.Empty,
                    Abbreviation = c.Abbreviation,
                    Archived = c.Archived ?? false,
                    IsLeaf = c.IsLeaf ?? false,
                    MainCategoryId = c.MainCategoryId,
                    RootCategoryId = c.RootCategoryId,
                    PosId = c.PosId ?? null,
                    RetentionPeriod = c.RetentionPeriod,
                    AddMicroworkflows = c.AddMicroworkflows,
                    IsDirectoryCreate = c.IsDirectoryCreate,
                    CreateConditionRule = c.CreateConditionRule,
                    FilePrefixRule = c.FilePrefixRule,
                    DocumentTypeId = c.DocumentTypesId,

                    DocumentTypeXRequired =
    _dmsDB.DmsDocumentTypeXeds
        .Where(xed =>
            xed.Archived != true &&
            xed.DocumentTypeId == c.DocumentTypesId)
        .Select(xed => xed.XetId)
        .ToList()


                };

                // filter SecondaryRegisterIds based on IsActive
                categoryDto.SecondaryRegisterIds = await _dmsDB.DmsSecondaryRegisters
     .Where(sec => sec.CategoryId == c.Id && sec.IsActive == true)
     .Select(sec => sec.Id)
     .ToListAsync();
                // The inner join on TemplateFileId returns the linked file row, or null when no
                // template is set or the referenced file does not exist.
                var template = await _dmsDB.DmsCategories
      .Where(cc => cc.Id == c.Id)
      .Join(
          _dmsDB.DmsFiles,
          cc => cc.TemplateFileId,
          v => v.Id,
          (cc, v) => v
      )
      .FirstOrDefaultAsync();


                // Without a template, TemplateFileId and TemplateFileName keep the DTO's defaults.
                if (template != null)
                {
                    categoryDto.TemplateFileId = template.Id;
                    categoryDto.TemplateFileName = template.Name;
                }

                // Writes each finished DTO to standard output as indented JSON.
                Console.WriteLine(JsonConvert.SerializeObject(categoryDto, Newtonsoft.Json.Formatting.Indented));

                records.Add(categoryDto);
            }

            return new PELVAVIODataSource<ConfigCategoryDTO>
            {
                Records = records
            };
        }
        /// <summary>
        /// With an id, only that category is processed, and it must have ApplyRetentionPolicy set
        /// and a retention period above 0. Otherwise, or if it does not exist, the result is 0.
        /// Without an id, every qualifying category is processed and the per-category counts are
        /// summed.
        /// </summary>
        public async Task<int> ApplyCategoryRetentionPolicy(int? categoryId = null)
        {
            if (categoryId != null)
            {
                var category = await _dmsDB.DmsCategories
                    .FirstOrDefaultAsync(c => c.Id == categoryId.Value);
                if (category?.ApplyRetentionPolicy == true &&
                    category.RetentionPeriod.HasValue && category.RetentionPeriod.Value > 0)
                    return await ApplyRetentionForCategory(category);
                return 0;
            }

            var categories = await _dmsDB.DmsCategories
                .Where(c => c.ApplyRetentionPolicy == true &&
                           c.RetentionPeriod != null &&
                           c.RetentionPeriod > 0)
                .ToListAsync();

            if (categories.Count == 0) return 0;

            var total = 0;
            foreach (var cat in categories)
                total += await ApplyRetentionForCategory(cat);

            return total;
        }


        /// <summary>
        /// An Id of 0 means insert, and any other Id means update. Language must be non-null in
        /// both cases because its Id is read directly. Returns false for null input or an Id that
        /// does not exist.
        /// </summary>
        public async Task<bool> InsertCategoryTrans(CategoryTrDTO? categoryTrans)
        {
            if (categoryTrans != null)
            {

                if (categoryTrans.Id == 0)
                {
                    // Reset the identity column to handle any sequence desync in the PostgreSQL database.
                    await _dmsDB.Instance.Database.ExecuteSqlRawAsync(
                        "SELECT setval(pg_get_serial_sequence('\"dms.CategoriesTranslations\"', 'Id'), COALESCE(MAX(\"Id\"), 0) + 1, false) FROM \"dms.CategoriesTranslations\"");

                    // This is the only place where CategoryId is set. Updates leave a translation
                    // attached to its original category.
                    var newEntry = new DmsCategoriesTranslation
                    {
                        LanguageId = categoryTrans.Language.Id,
                        Name = categoryTrans.Name,
                        CategoryId = categoryTrans.CategoryId
                    };
                    _dmsDB.DmsCategoriesTranslations.Add(newEntry);
                }
                else
                {

                    var existing = await _dmsDB.DmsCategoriesTranslations
                        .FirstOrDefaultAsync(ct => ct.Id == categoryTrans.Id);
                    if (existing != null)
                    {
                        existing.Name = categoryTrans.Name;
                        existing.LanguageId = categoryTrans.Language.Id;
                    }
                    else
                    {
                        return false;
                    }
                }
                // One save commits either the insert or the update.
                await _dmsDB.Instance.SaveChangesAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a row was found and removed. A missing id gives false, not an
        /// exception.
        /// </summary>
        public async Task<bool> DeleteCategoryTrans(int categoryTrId)
        {
            var cateTr = await _dmsDB.DmsCategoriesTranslations
            .FirstOrDefaultAsync(c => c.Id == categoryTrId);

            if (cateTr != null)
            {
                _dmsDB.DmsCategoriesTranslations.Remove(cateTr);
                await _dmsDB.Instance.SaveChangesAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike the other lookups, a missing id throws here. A null LanguageId becomes 0, and the
        /// language name and CategoryId are not filled in.
        /// </summary>
        public async Task<CategoryTrDTO> GetCategoryTranslationById(int cId)
        {
            var cPosition = await _dmsDB.DmsCategoriesTranslations
            .FirstOrDefaultAsync(p => p.Id == cId);

            if (cPosition == null)
                throw new Exception("Category Translation not found");

            var positionDto = new CategoryTrDTO
            {
                Id = cPosition.Id,
                Name = cPosition.Name,
                Language = new GeneralObjDTO
                {
                    Id = cPosition.LanguageId ?? 0
                },
            };

            return positionDto;

        }

        public async Task<List<CategoryTrDTO>> GetTranslationsForSelectedCategoryAsync(int categoryId)
        {
            // This is an inner join with LanguagesViews, so translations whose LanguageId has no
            // matching language row are left out. A null language Id maps to 0.
            var translations = await _dmsDB.DmsCategoriesTranslations
             .Where(t => t.CategoryId == categoryId)
         .Join(
             _dmsDB.LanguagesViews,
             translation => translation.LanguageId,
             language => language.Id,
             (translation, language) => new CategoryTrDTO
             {
                 Id = translation.Id,
                 Name = translation.Name,
                 Language = new GeneralObjDTO
                 {
                     Id = language.Id ?? 0,
                     Name = language.NativeName
                 }
             }

                ).ToListAsync();
            return translations;

        }

        /// <summary>
        /// Returns the current wall-clock time in Europe/Bucharest. TZConvert resolves the IANA
        /// zone name on both Windows and other platforms.
        /// </summary>
        private DateTime OraRomaniei()
        {
            var tz = TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }

        /// <summary>
        /// The category must belong to the given unit. Only the link to the template is cleared,
        /// and the file row is not touched here. Any exception, including a failed save, is
        /// reported as false.
        /// </summary>
        public async Task<bool> RemoveTemplateFileFromCategory(int categoryId, int unitId)
        {
            try
            {
                var category = await _dmsDB.DmsCategories
                    .FirstOrDefaultAsync(c => c.Id == categoryId && c.UnitId == unitId);

                if (category != null)
                {
                    category.TemplateFileId = null;
                    await _dmsDB.Instance.SaveChangesAsync();
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }



        /// <summary>Soft-deletes the category's files past its retention period; returns how many.</summary>
        private Task<int> ApplyRetentionForCategory(DmsCategory category) => DeleteExpiredFilesAsync(category.Id);
    }
}
