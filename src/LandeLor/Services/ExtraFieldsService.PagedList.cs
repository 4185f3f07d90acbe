/*
 * Serves one page of extra-field definitions to a grid. The query is narrowed to a unit and to
 * fields that have a category, and optionally to one category and a grid filter. It is then
 * counted, sorted, paged and projected to DTOs. The filter string is parsed as JSON, and each
 * [field, operation, value] triple becomes a typed expression tree added as a Where clause. The
 * sort takes a field name from the grid and falls back to display order. Both helpers are static
 * and only build on the query passed in, so nothing reaches the database until the count and the
 * list are awaited.
 */
using DevExtreme.AspNet.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService(IApplicationDbContext dmsDB, LandeLor.Authenticator.IDmsAuthDirectory authDirectory, IHttpClientFactory httpClientFactory,
        IHttpContextAccessor httpContextAccessor, IConfiguration configuration, IMessagingService messagingService, INotificationService notificationService) : IExtraFieldsService
    {
        /// <summary>
        /// Of the injected services, GetExtraFieldsAsync uses only _dmsDB.
        /// </summary>
        private readonly IApplicationDbContext _dmsDB = dmsDB;
        private readonly LandeLor.Authenticator.IDmsAuthDirectory _authDirectory = authDirectory;
        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
        private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
        private readonly IConfiguration _configuration = configuration;
        private readonly IMessagingService _messagingService = messagingService;
        private readonly INotificationService _notificationService = notificationService;

        public async Task<TNTDataSource<ExtraFieldDTO>> GetExtraFieldsAsync(int? unitId, int? categoryId, int? languageId, int skip, int take, string? sortField, bool sortDesc, string? filter)
        {
            // Rows with a null CategoryId are excluded here, so fields without a category never
            // reach the grid.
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

            // Counted after filtering but before sorting and paging, so TotalCount is every
            // matching row and not the size of the page.
            var total = await query.CountAsync();

            // Ordering is applied before Skip/Take so that each page is a slice of one stable
            // order.
            query = ApplyExtraFieldSort(query, sortField, sortDesc);

            // The category name prefers the translation for languageId and falls back to the base
            // name when no translation row exists. ValueList keeps empty entries, so "A;;B"
            // becomes ["A", "", "B"].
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

            // The DTO carries only the requested page, while the total lets the grid size its
            // pager.
            return new TNTDataSource<ExtraFieldDTO>
            {
                Data = list,
                TotalCount = total
            };
        }
        /// <summary>
        /// The DevExtreme grid filter ([field, operation, value] triples joined by "and"): text
        /// fields by "contains"/"startswith"/"=" ignoring case, the others by "=". An unreadable
        /// filter leaves the query as it is.
        /// </summary>
        private static IQueryable<DmsExtraField> ApplyExtraFieldDxFilter(IQueryable<DmsExtraField> query, string filter)
        {
            try
            {
                using var doc = JsonDocument.Parse(filter);
                // For [["name","contains","Inv"],"and",["required","=",true]] this loops twice:
                // Name contains "inv", then Required equals true. Each pass adds its own Where, so
                // the conditions combine as AND.
                foreach (var c in FilterTriples(doc.RootElement))
                {
                    var row = System.Linq.Expressions.Expression.Parameter(typeof(DmsExtraField), "x");
                    // A name that is not a DmsExtraField property throws ArgumentException here,
                    // which the catch below swallows.
                    var member = System.Linq.Expressions.Expression.Property(row, c.Field);
                    System.Linq.Expressions.Expression test;
                    if (member.Type == typeof(string))
                    {
                        // A null column is coalesced to "" and lowercased, and the value is
                        // lowercased too, so matching ignores case on both sides.
                        var lower = System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Coalesce(member, System.Linq.Expressions.Expression.Constant("")), nameof(string.ToLower), null);
                        var value = System.Linq.Expressions.Expression.Constant((c.Value ?? "").ToLower());
                        // Any operation other than "contains" or "startswith" is built as an
                        // equality test.
                        test = c.Op switch
                        {
                            "contains" => System.Linq.Expressions.Expression.Call(lower, nameof(string.Contains), null, value),
                            "startswith" => System.Linq.Expressions.Expression.Call(lower, nameof(string.StartsWith), null, value),
                            _ => System.Linq.Expressions.Expression.Equal(lower, value)
                        };
                    }
                    else
                    {
                        // For a nullable column such as int?, the text is converted to int. The
                        // constant is then typed as int? so that both operands of Equal match.
                        var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
                        // Invariant culture makes "1.5" parse the same way whatever the server
                        // culture is. A JSON true arrives as the text "true" and converts to bool
                        // true.
                        object? value = c.Value == null ? null : Convert.ChangeType(c.Value, type, System.Globalization.CultureInfo.InvariantCulture);
                        test = System.Linq.Expressions.Expression.Equal(member, System.Linq.Expressions.Expression.Constant(value, member.Type));
                    }
                    query = query.Where(System.Linq.Expressions.Expression.Lambda<Func<DmsExtraField, bool>>(test, row));
                }
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException) { }
            return query;
        }

        private static IEnumerable<(string Field, string Op, string? Value)> FilterTriples(JsonElement e)
        {
            // Non-array elements, such as the "and" strings between conditions, yield nothing.
            if (e.ValueKind != JsonValueKind.Array) yield break;
            // A three-element array whose first two items are strings is taken as one condition.
            if (e.GetArrayLength() == 3 && e[0].ValueKind == JsonValueKind.String && e[1].ValueKind == JsonValueKind.String)
            {
                var name = e[0].GetString()!;
                // The field gets an upper-case first letter ("name" becomes "Name") and the
                // operation is lowercased. A string value is passed as is and JSON null as null.
                // Other values pass their raw JSON text, so 5 becomes "5".
                yield return (char.ToUpperInvariant(name[0]) + name[1..], e[1].GetString()!.ToLowerInvariant(), e[2].ValueKind == JsonValueKind.String ? e[2].GetString() : e[2].ValueKind == JsonValueKind.Null ? null : e[2].GetRawText());
                yield break;
            }
            // Otherwise each child is searched recursively, which flattens nested groups into one
            // sequence in document order.
            foreach (var child in e.EnumerateArray())
                foreach (var t in FilterTriples(child)) yield return t;
        }

        /// <summary>Sorted by the named field (any DmsExtraField member), else by display order; ties by id.</summary>
        private static IQueryable<DmsExtraField> ApplyExtraFieldSort(IQueryable<DmsExtraField> query, string? sortField, bool sortDesc)
        {
            // The grid sends camelCase names, so "displayOrder" becomes "DisplayOrder" to match
            // the C# property.
            var name = string.IsNullOrWhiteSpace(sortField) ? nameof(DmsExtraField.DisplayOrder) : char.ToUpperInvariant(sortField[0]) + sortField[1..];
            // A name that is not a DmsExtraField property falls back to DisplayOrder.
            if (typeof(DmsExtraField).GetProperty(name) == null) name = nameof(DmsExtraField.DisplayOrder);
            var ordered = sortDesc ? query.OrderByDescending(x => EF.Property<object>(x, name)) : query.OrderBy(x => EF.Property<object>(x, name));
            // Rows with equal sort values are ordered by Id, so paging returns the same rows for
            // the same request.
            return ordered.ThenBy(x => x.Id);
        }
    }
}
