/*
 * Lists a unit's document categories for configuration screens, either as a full name-ordered list
 * or as one searched, filtered, sorted and paged grid page. Both queries skip soft-deleted rows
 * (those with DeletedDate set) and project each category, with the names of its related flow
 * template, template file, document type and classification, into ConfigCategoryDTO. The paged
 * path narrows the entity query in a fixed order: language, free-text search, then a
 * DevExtreme-style filter JSON parsed recursively into conditions. Only after projection is it
 * sorted, counted and paged. The Or extension at the end joins two predicates so the search can
 * span several columns.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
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
        /// The database context that both queries start from, through its DmsCategories set.
        /// </summary>
        private readonly IApplicationDbContext _dmsDB;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly OnlineFormTaxService _onlineFormTaxService;
        private readonly PELVAVIOPelrelin.Authenticator.Client.IUnitService _authUnitService;
        private readonly LandeLor.Authenticator.IDmsAuthDirectory _authDirectory;
        private readonly IAzureBlobService _azureBlobService;

        /// <summary>
        /// Receives its collaborators by constructor injection and keeps them for the service's
        /// lifetime; no argument is checked, so a null is stored as given.
        /// </summary>
        public CategoriesService(IApplicationDbContext dmsDB, IHttpContextAccessor httpContextAccessor, OnlineFormTaxService onlineFormTaxService,
            PELVAVIOPelrelin.Authenticator.Client.IUnitService authUnitService, LandeLor.Authenticator.IDmsAuthDirectory authDirectory, IAzureBlobService azureBlobService)
        {
            _dmsDB = dmsDB;
            _httpContextAccessor = httpContextAccessor;
            _onlineFormTaxService = onlineFormTaxService;
            _authUnitService = authUnitService;
            _authDirectory = authDirectory;
            _azureBlobService = azureBlobService;
        }

        public async Task<List<ConfigCategoryDTO>> GetSimpleCategoryList(int unitId)
        {
            // Ordering by Name and then Id gives categories with the same name a fixed order from
            // call to call; navigation properties are null-checked so a category without a flow
            // template, file, type or classification yields null names instead of failing.
            var list = await _dmsDB.DmsCategories
                .Where(c => c.UnitId == unitId && c.DeletedDate == null)
                .OrderBy(c => c.Name)
                .ThenBy(c => c.Id)
                .Include(c => c.FlowTamplate)
                .Include(c => c.TemplateFile)
                .Include(c => c.DocumentTypes)
                .Include(c => c.Classification)
                .Include(c => c.OnlineFormPaymentFee)
                .Select(c => new ConfigCategoryDTO
                {
                    Id = c.Id,
                    DepartmentIds = c.DepartmentIds.ToList(),
                    Name = c.Name,
                    Abbreviation = c.Abbreviation,
                    RetentionPeriod = c.RetentionPeriod,
                    UnitId = c.UnitId,
                    FlowTamplateId = c.FlowTamplateId,
                    FlowTemplateName = c.FlowTamplate != null ? c.FlowTamplate.Name : null,
                    TemplateFileId = c.TemplateFileId,
                    TemplateFileName = c.TemplateFile != null ? c.TemplateFile.Name : null,
                    DocumentTypeId = c.DocumentTypesId,
                    DocumentTypeName = c.DocumentTypes != null ? c.DocumentTypes.Name : null,
                    ClassificationId = c.ClassificationId,
                    ClassificationName = c.Classification != null ? c.Classification.Name : null,
                    HasOnlineForm = c.HasOnlineForm,
                    OnlineFormRequiresPayment = c.OnlineFormRequiresPayment,
                    OnlineFormPaymentFeeId = c.OnlineFormPaymentFeeId,
                    OnlineFormDraftRetentionDays = c.OnlineFormDraftRetentionDays,
                    OnlineFormRequiresAttachments = c.OnlineFormRequiresAttachments,
                    OnlineFormMode = c.OnlineFormMode,
                    AllowedSignatureTypes = ParseSignatureTypesFromDb(c.AllowedSignatureTypes),
                    AllowedAddFileMethods = ParseAddFileMethodsFromDb(c.AllowedAddFileMethods),
                    DefaultTemplateFillMode = c.DefaultTemplateFillMode,
                    OnlineFormRequiredAttachmentCategoryIds = ParseIdsFromDb(c.OnlineFormRequiredAttachmentCategoryIds)
                })
                .ToListAsync();

            // Department details are filled in only after the category query has been
            // materialized, working on the DTOs already in the list with the same unitId.
            await PopulateCategoryDepartmentsAsync(list, unitId);
            return list;
        }

        /// <summary>
        /// Returns one page of categories plus the total number of matches; on any exception it
        /// returns success false with the exception message, an empty page and totalCount 0 instead
        /// of throwing.
        /// </summary>
        public async Task<PELVAVIODataSource<ConfigCategoryDTO>> GetConfigCategoryList(int unitId, int skip, int take, string search, int? languageId = null, string? filter = null, string sortField = "name", bool sortDesc = false)
        {
            try
            {
                // Each later step adds another Where to this base query, so language, search and
                // grid filter conditions all combine with AND.
                var dmsCategory = _dmsDB.DmsCategories
                    .Where(o => o.UnitId == unitId && o.DeletedDate == null);

                //English?
                if (languageId == 2)
                {
                    // With languageId 2, categories that have no English name (NameEn null) are
                    // left out; any other value, including null, adds no condition.
                    dmsCategory = dmsCategory.Where(o => (o.NameEn != null));
                }

                // 搜尋
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Escape LIKE wildcards with a backslash, named as the escape character, so user text
                    // matches literally. "\" must be replaced first, or the escapes added for "%"
                    // and "_" would be escaped again. Example: "5%_a" becomes "%5\%\_a%".
                    var pattern = (search ?? string.Empty).ToLower();
                    pattern = pattern.Replace("\\", "\\\\")
                                    .Replace("%", "\\%")
                                    .Replace("_", "\\_");
                    pattern = "%" + pattern + "%";

                    // Both the column and the pattern are lower-cased, so matching ignores case,
                    // and the "\" passed as escape character pairs with the escaping done above.
                    Expression<Func<DmsCategory, bool>> searchCondition = o => EF.Functions.Like(o.Name.ToLower(), pattern, "\\");

                    // A category matches when the text appears in its name, its abbreviation or
                    // its classification's name; a null abbreviation or classification only fails
                    // that branch. Example: "ab" matches a Name of "Lab Reports" or an
                    // Abbreviation of "AB-1".
                    searchCondition = searchCondition.Or(o =>
                        (o.Abbreviation != null && EF.Functions.Like(o.Abbreviation.ToLower(), pattern, "\\")) ||
                        (o.Classification != null && o.Classification.Name != null && EF.Functions.Like(o.Classification.Name.ToLower(), pattern, "\\")));

                    dmsCategory = dmsCategory.Where(searchCondition);
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // The grid filter runs on the entity query, before projection, so its
                    // conditions work against DmsCategory columns rather than DTO fields.
                    dmsCategory = ApplyCategoryDxFilter(dmsCategory, filter);
                }

                // FileFolderCount counts only the category's folders that belong to the same unit
                // and are not soft-deleted; CreatedPerson is the creator's id converted to text.
                var configCategoryList = dmsCategory
                    .Include(o => o.FlowTamplate)
                    .Include(o => o.TemplateFile)
                    .Include(o => o.DocumentTypes)
                    .Include(o => o.Classification)
                    .Include(o => o.SecondaryRegister)
                    .Include(o => o.DmsFilesFolders)
                    .Select(o => new ConfigCategoryDTO
                    {
                        Id = o.Id,
                        Name = o.Name,
                        Abbreviation = o.Abbreviation,
                        Description = o.Description,
                        RetentionPeriod = o.RetentionPeriod,
                        UnitId = o.UnitId,
                        FlowTamplateId = o.FlowTamplateId,
                        DepartmentIds = o.DepartmentIds.ToList(),
                        FlowTemplateName = o.FlowTamplate != null ? o.FlowTamplate.Name : null,
                        TemplateFileId = o.TemplateFileId,
                        TemplateFileName = o.TemplateFile != null ? o.TemplateFile.Name : null,
                        DocumentTypeId = o.DocumentTypesId,
                        DocumentTypeName = o.DocumentTypes != null ? o.DocumentTypes.Name : null,
                        ClassificationId = o.ClassificationId,
                        ClassificationName = o.Classification != null ? o.Classification.Name : null,
                        SecondaryRegisterId = o.SecondaryRegisterId,
                        SecondaryRegisterName = o.SecondaryRegister != null ? o.SecondaryRegister.RegisterName : null,
                        CreatedPerson = o.CreatedBy.ToString(),
                        CreatedDate = o.CreatedDate,
                        Active = o.Active,
                        ActStartDate = o.ActStartDate,
                        ActEndDate = o.ActEndDate,
                        FileFolderCount = o.DmsFilesFolders.Where(o => o.UnitId == unitId && o.DeletedDate == null).Count(),
                        HasOnlineForm = o.HasOnlineForm,
                        OnlineFormRequiresPayment = o.OnlineFormRequiresPayment, 
                        OnlineFormPaymentFeeId = o.OnlineFormPaymentFeeId, 
                        OnlineFormDraftRetentionDays = o.OnlineFormDraftRetentionDays,
                        OnlineFormRequiresAttachments = o.OnlineFormRequiresAttachments,
                        OnlineFormMode = o.OnlineFormMode,
                        AllowedSignatureTypes = ParseSignatureTypesFromDb(o.AllowedSignatureTypes),
                        AllowedAddFileMethods = ParseAddFileMethodsFromDb(o.AllowedAddFileMethods),
                        DefaultTemplateFillMode = o.DefaultTemplateFillMode,
                        OnlineFormRequiredAttachmentCategoryIds = ParseIdsFromDb(o.OnlineFormRequiredAttachmentCategoryIds)
                    });

                // Sorting happens on the projected DTOs, so keys such as FileFolderCount or
                // ClassificationName are the computed values, not raw columns.
                configCategoryList = ApplyCategorySort(configCategoryList, sortField, sortDesc);
                // The count is taken after all filters but before Skip/Take, so totalCount covers
                // every match. Example: 45 matches with skip 40 and take 10 give 5 rows in data
                // and totalCount 45.
                var count = configCategoryList.Count();

                return new PELVAVIODataSource<ConfigCategoryDTO>
                {
                    data = await configCategoryList.Skip(skip).Take(take).ToListAsync(),
                    totalCount = count,
                    success = true
                };
            }
            catch (Exception ex)
            {
                // The failure result carries no partial data, so callers tell success from failure
                // only by the success flag and message.
                return new PELVAVIODataSource<ConfigCategoryDTO>
                {
                    data = new List<ConfigCategoryDTO>(),
                    totalCount = 0,
                    message = ex.Message,
                    success = false
                };
            }
        }


        /// <summary>
        /// Field keys are matched exactly after trimming and are case-sensitive; a null key means
        /// "name", and an unknown key such as "Name" falls to the default, which sorts by name
        /// ascending and ignores sortDesc. Ties are broken by Name ascending even when sorting
        /// descending, except for "name", which reverses Id as well, and "id", which adds no
        /// tie-breaker.
        /// </summary>
        private IQueryable<ConfigCategoryDTO> ApplyCategorySort(IQueryable<ConfigCategoryDTO> query, string sortField, bool sortDesc)
        {
            var normalizedSortField = (sortField ?? "name").Trim();
            return normalizedSortField switch
            {
                "id" => sortDesc
                    ? query.OrderByDescending(c => c.Id)
                    : query.OrderBy(c => c.Id),
                "documentTypeName" => sortDesc
                    ? query.OrderByDescending(c => c.DocumentTypeName).ThenBy(c => c.Name)
                    : query.OrderBy(c => c.DocumentTypeName).ThenBy(c => c.Name),
                "abbreviation" => sortDesc
                    ? query.OrderByDescending(c => c.Abbreviation).ThenBy(c => c.Name)
                    : query.OrderBy(c => c.Abbreviation).ThenBy(c => c.Name),
                "retentionPeriod" => sortDesc
                    ? query.OrderByDescending(c => c.RetentionPeriod).ThenBy(c => c.Name)
                    : query.OrderBy(c => c.RetentionPeriod).ThenBy(c => c.Name),
                "fileFolderCount" => sortDesc
                    ? query.OrderByDescending(c => c.FileFolderCount).ThenBy(c => c.Name)
                    : query.OrderBy(c => c.FileFolderCount).ThenBy(c => c.Name),
                "secondaryRegisterName" => sortDesc
                    ? query.OrderByDescending(c => c.SecondaryRegisterName).ThenBy(c => c.Name)
                    : query.OrderBy(c => c.SecondaryRegisterName).ThenBy(c => c.Name),
                "classificationName" => sortDesc
                    ? query.OrderByDescending(c => c.ClassificationName).ThenBy(c => c.Name)
                    : query.OrderBy(c => c.ClassificationName).ThenBy(c => c.Name),
                "name" => sortDesc
                    ? query.OrderByDescending(c => c.Name).ThenByDescending(c => c.Id)
                    : query.OrderBy(c => c.Name).ThenBy(c => c.Id),
                _ => query.OrderBy(c => c.Name).ThenBy(c => c.Id)
            };
        }


        /// <summary>
        /// 將 DevExtreme filter JSON 條件應用到 IQueryable（遞迴解析 filter array）
        /// 格式範例：[["name","contains","搜尋詞"],"and",["active","=",true]]
        /// </summary>
        private IQueryable<DmsCategory> ApplyCategoryDxFilter(IQueryable<DmsCategory> query, string filter)
        {
            // Any exception here is swallowed, and the query is returned without the grid filter.
            try
            {
                // The collected conditions hold strings copied out of the document, not
                // JsonElements, so the query does not depend on the document after it is disposed
                // at the end of this block.
                using var doc = JsonDocument.Parse(filter);

                // Groups joined by "and" narrow the query, groups joined by "or" match any
                // operand, and ["!", ...] excludes the rows its operand matches.
                query = ApplyCategoryDxFilterNode(query, doc.RootElement);
            }
            catch
            {
                // filter 解析失敗時忽略，回傳原始 query
            }

            return query;
        }

        /// <summary>
        /// Walks one node of the filter array and returns the query narrowed by it; nested groups
        /// are handled by calling itself on each operand.
        /// </summary>
        private IQueryable<DmsCategory> ApplyCategoryDxFilterNode(IQueryable<DmsCategory> query, JsonElement element)
        {
            // A non-array node, such as a bare string or number, or an empty array adds no
            // condition.
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() == 0)
                return query;

            // Negation: the operand is applied to the current query and its Ids become a subquery,
            // and rows whose Id is in it are removed. Example: ["!",["active","=",true]] keeps
            // only rows that the active condition does not match. A "!" with no operand is
            // ignored.
            if (element[0].ValueKind == JsonValueKind.String && element[0].GetString() == "!")
            {
                if (element.GetArrayLength() < 2)
                    return query;
                var excludedIds = ApplyCategoryDxFilterNode(query, element[1]).Select(c => c.Id);
                return query.Where(o => !excludedIds.Contains(o.Id));
            }

            // A simple condition is an array of at least three items whose selector and operator
            // are strings; items after the third are ignored, and the collector, given such an
            // array, adds exactly this one condition.
            if (element.GetArrayLength() >= 3
                && element[0].ValueKind == JsonValueKind.String
                && element[1].ValueKind == JsonValueKind.String)
            {
                var conditions = new List<CategoryFilterCondition>();
                CollectCategoryFilterConditions(element, conditions);
                foreach (var cond in conditions)
                {
                    query = ApplyCategoryFilterCondition(query, cond);
                }
                return query;
            }

            // Any "or" among a group's string items makes the whole group an OR, so
            // [A,"and",B,"or",C] is read as A or B or C; other strings, and items that are neither
            // arrays nor strings, are skipped.
            bool isOr = false;
            var operands = new List<JsonElement>();
            foreach (var child in element.EnumerateArray())
            {
                if (child.ValueKind == JsonValueKind.String)
                {
                    if (string.Equals(child.GetString(), "or", StringComparison.OrdinalIgnoreCase))
                        isOr = true;
                }
                else if (child.ValueKind == JsonValueKind.Array)
                {
                    operands.Add(child);
                }
            }

            // Without "or", each operand narrows the query in turn, giving AND; a group with no
            // array operands returns the query unchanged.
            if (!isOr || operands.Count == 0)
            {
                foreach (var operand in operands)
                {
                    query = ApplyCategoryDxFilterNode(query, operand);
                }
                return query;
            }

            // Each OR operand filters the same input query on its own, and the resulting Id sets
            // are merged with Union, so a row is kept when any operand matches it.
            var matchedIds = ApplyCategoryDxFilterNode(query, operands[0]).Select(c => c.Id);
            for (int i = 1; i < operands.Count; i++)
            {
                matchedIds = matchedIds.Union(ApplyCategoryDxFilterNode(query, operands[i]).Select(c => c.Id));
            }
            return query.Where(o => matchedIds.Contains(o.Id));
        }

        /// <summary>
        /// 遞迴收集 DevExtreme filter array 中的所有簡單條件 [field, op, value]
        /// </summary>
        private void CollectCategoryFilterConditions(JsonElement element, List<CategoryFilterCondition> conditions)
        {
            // Called on a group, the recursion flattens conditions from every nesting level into
            // one list, regardless of "and", "or" or "!", since string children add nothing.
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() == 0)
                return;

            // 簡單條件格式：["name", "contains", "文字"] 或 ["active", "=", true]
            if (element.GetArrayLength() >= 3
                && element[0].ValueKind == JsonValueKind.String
                && element[1].ValueKind == JsonValueKind.String)
            {
                // A missing selector becomes an empty string and a missing operator becomes
                // "contains".
                string selector = element[0].GetString() ?? "";
                string op = element[1].GetString() ?? "contains";
                // Only the third item is read as the value; non-scalar values come back as an
                // empty string.
                string value = GetJsonElementText(element[2]);

                conditions.Add(new CategoryFilterCondition
                {
                    Selector = selector,
                    Operator = op,
                    Value = value
                });
            }
            else
            {
                foreach (var child in element.EnumerateArray())
                {
                    CollectCategoryFilterConditions(child, conditions);
                }
            }
        }

        /// <summary>
        /// 從 JsonElement 取得純文字值
        /// </summary>
        private static string GetJsonElementText(JsonElement element)
        {
            // Numbers keep their raw JSON text, so 1.50 stays "1.50" and 1e3 stays "1e3"; booleans
            // become lowercase words, and null, objects and arrays become "", which cannot be told
            // apart from an empty string value.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "",
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => ""
            };
        }
    }

    /// <summary>
    /// The right-hand lambda is not rewritten: it is invoked with the left lambda's parameter, so
    /// the combined expression has a single parameter and both sides test the same element.
    /// </summary>
    internal static class CategoryExpressionExtensions
    {
        /// <summary>Either condition, on the same row.</summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right) =>
            Expression.Lambda<Func<T, bool>>(Expression.OrElse(left.Body, Expression.Invoke(right, left.Parameters[0])), left.Parameters);
    }
}
