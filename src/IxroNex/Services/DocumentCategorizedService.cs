/*
 * Returns the active, displayed documents of one unit and category as a DevExtreme load result,
 * with extra per-file data added to each row of the loaded page. A tag filter, if given, and an
 * owner filter first narrow the file ids. Filters on ExtraField_ columns are then taken out of
 * loadOptions and applied to the query before DataSourceLoader pages, sorts and applies the
 * remaining filters, so that step must run before LoadAsync. Only the rows of the loaded page are
 * enriched: their meta values are appended to Memo, IsPending is set from active sign flows, and
 * on mobile FileRemittances gets a remittance summary.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using DocumentFormat.OpenXml;
using iText.Kernel.Pdf;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using LandeLor.Models.DocumentManageement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Web;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Services;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOKronosys.Authenticator.Client;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        /// <summary>
        /// Every query in the shown methods reads through this context; read-only lookups use
        /// AsNoTracking.
        /// </summary>
        private readonly IApplicationDbContext _dmsDB;
        private readonly IDmsAuthDirectory _authDirectory;
        private readonly IAzureBlobService _azureBlobService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IFileService _fileService;
        private readonly IConfiguration _configuration;
        private readonly IMessagingService _messagingService;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IUserService _authUserService;

        public DocumentCategorizedService(
            IApplicationDbContext documentManagementSystemDB,
            IDmsAuthDirectory authDB,
            IAzureBlobService azureBlobService,
            IHttpContextAccessor httpContextAccessor,
            IConfiguration configuration,
            IMessagingService messagingService,
            IServiceScopeFactory scopeFactory,
            IHttpClientFactory httpClientFactory,
            IUserService authUserService
            )
        {
            _dmsDB = documentManagementSystemDB;
            _authDirectory = authDB;
            _azureBlobService = azureBlobService;
            _httpContextAccessor = httpContextAccessor;
            _configuration = configuration;
            _messagingService = messagingService;
            _scopeFactory = scopeFactory;
            _httpClientFactory = httpClientFactory;
            _authUserService = authUserService;
        }

        /// <summary>
        /// Narrows file ids, builds the query, loads one page, and then adds data only to that
        /// page's rows, so the extra queries grow with the page size and not with the whole
        /// category.
        /// </summary>
        public async Task<object> GetDocumentsByCategoryAsync(
            int unitId,
            int userId,
            int categoryId,
            DataSourceLoadOptionsBase loadOptions,
            bool isMobile = false,
            List<int> tagIds = null,
            bool onlyMine = false)
        {
            var units = await _dmsDB.DmsUnits
                .Where(w => w.Active == 1)
                .ToListAsync();

            var categories = await _dmsDB.DmsCategoriesFolders
                .Where(w => w.Active == 1)
                .ToListAsync();

            var BuildPath = UnitCategoryPathHelper.BuildCompleteUnitCategoryPath(units, categories);

            // 0- Tags: si viene tagIds, filtrar documentos que TENGAN alguno de esos tags
            List<Int32> fileIdsWithTags = null;
            // A null or empty tagIds means no tag filter; a non-empty list keeps files linked to
            // any one of the given keyword ids.
            if (tagIds != null && tagIds.Count > 0)
            {
                fileIdsWithTags = await _dmsDB.DmsFilesKeyWords
                    .Where(x => tagIds.Contains(x.KeyWordId))
                    .Select(x => x.FileId)
                    .Distinct()
                    .ToListAsync();

                // Si no hay ninguno con esos tags, short-circuit
                if (fileIdsWithTags.Count == 0)
                    return new { data = new object[] { }, totalCount = 0, summary = new object[] { }, groupCount = 0 };
            }

            // 1. IDs válidos (query A)
            var fileIds = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(x =>
                    x.CategoryId == categoryId &&
                    x.UnitId == unitId &&
                    x.Active == 1 &&
                    x.Display == 1 &&
                    x.Status == "1" &&
                    (!onlyMine || (x.EmployeeIdCreate != null && x.EmployeeIdCreate == userId)))
                .Select(x => x.Id)
                .Distinct()
                .ToListAsync();

            // Reaching this with a non-null fileIdsWithTags means it is non-empty, because an
            // empty match already returned; the id list is intersected with the tagged ids in
            // memory through a HashSet.
            if (fileIdsWithTags != null && fileIdsWithTags.Count > 0)
            {
                var keepSet = new HashSet<int>(fileIdsWithTags);
                fileIds = fileIds.Where(id => keepSet.Contains(id)).ToList();
            }

            // With no ids left, an empty list still goes through DataSourceLoader so the caller
            // gets a normal load result built from loadOptions.
            if (fileIds.Count == 0)
                return DataSourceLoader.Load(new List<DmsFilesFolder>(), loadOptions);

            // 2) Meta defs
            var metaDefs = await _dmsDB.DmsTypesExtraFieldsMeta
                .Where(x => x.Active == 1 && x.Categoryid == categoryId)
                .OrderBy(x => x.SortOrder ?? int.MaxValue)
                .ThenBy(x => x.Description)
                .AsNoTracking()
                .Select(x => new MetaColumnDto
                {
                    Id = x.Id,
                    DataField = "ExtraField_" + x.Id,
                    Caption = x.Description,
                    TypeCode = x.TypeCode,
                    Format = x.Format
                })
                .ToListAsync();

            // 2.5 META FILTERS
            IQueryable<DmsFilesFolder> q0 =
                _dmsDB.DmsFilesFolders.Where(x => fileIds.Contains(x.Id));

            // Must run before LoadAsync: it rewrites loadOptions.Filter so DevExtreme never sees
            // ExtraField_ columns, which are not properties of DmsFilesFolder.
            ApplyMetaFiltersAndStripFromLoadOptions(ref q0, metaDefs, loadOptions);

            // 3) LoadResult (solo paginación/sort/filtros DevExtreme)
            var result = await DataSourceLoader.LoadAsync(q0, loadOptions);

            // If data is not a sequence of DmsFilesFolder, items is empty and the result goes back
            // without any enrichment.
            var items = (result.data as IEnumerable<DmsFilesFolder>)?.ToList()
                        ?? new List<DmsFilesFolder>();

            if (items.Count == 0)
                return result;

            // 4) Traer valores meta (query B)
            Dictionary<int, Dictionary<int, MetaBagValue>> metaValuesByFile =
                new Dictionary<int, Dictionary<int, MetaBagValue>>();

            // Meta values are read only for the rows of the loaded page.
            var fileIdsLoaded = items.Select(x => x.Id).ToList();

            // With no meta definitions for the category, Memo is left as it is for every row.
            if (metaDefs.Count > 0 && fileIdsLoaded.Count > 0)
            {
                var metaIds = metaDefs.Select(x => x.Id).ToList();

                // Include loads Valuelist so list-type values can show their description instead
                // of an id.
                var vals = await _dmsDB.DmsFilesMetaTypes
                    .AsNoTracking()
                    .Include(v => v.Valuelist)
                    .Where(v => fileIdsLoaded.Contains(v.Fileid) && metaIds.Contains(v.TypeId))
                    .ToListAsync();

                // POPULATE VALUES
                var metaDefById = metaDefs.ToDictionary(d => d.Id, d => d);

                // Builds fileId -> (typeId -> parsed value); a second value for the same file and
                // type overwrites the first.
                foreach (var v in vals)
                {
                    Dictionary<int, MetaBagValue> perFile;
                    // The per-file dictionary is created before the empty-value check, so a file
                    // whose values are all blank still gets an entry, and its Memo later gets the
                    // markers with nothing between them.
                    if (!metaValuesByFile.TryGetValue(v.Fileid, out perFile))
                    {
                        perFile = new Dictionary<int, MetaBagValue>();
                        metaValuesByFile[v.Fileid] = perFile;
                    }

                    MetaColumnDto def;
                    // Values are already filtered by metaIds, so a definition is expected here;
                    // the fallback has a null TypeCode, which normalizes to "string".
                    if (!metaDefById.TryGetValue(v.TypeId, out def))
                        def = new MetaColumnDto { TypeCode = null, Format = null };

                    string normalizedType = NormalizeTypeCode(def.TypeCode);

                    string raw = string.Empty;

                    // A list choice takes precedence over free text; a value with neither a list
                    // choice nor non-blank text is skipped and gets no entry.
                    if ((v.ValuelistId ?? 0) > 0 && v.Valuelist != null)
                        raw = v.Valuelist.Description ?? string.Empty;
                    else if (!string.IsNullOrWhiteSpace(v.Value))
                        raw = v.Value.Trim();
                    else
                        continue;

                    var mbv = new MetaBagValue
                    {
                        RawValue = raw,
                        TypeCode = def.TypeCode,
                        NormalizedType = normalizedType,
                        Format = def.Format
                    };

                    // A failed parse leaves the typed field null while RawValue still holds the
                    // text; "string" and "list" keep only the raw text.
                    switch (normalizedType)
                    {
                        case "date":
                            DateTime dt;
                            if (DateTime.TryParse(raw, out dt))
                                mbv.DateValue = dt;
                            break;

                        // An int fills NumberValue as well, so number-based readers also see
                        // integer fields.
                        case "int":
                            int i;
                            if (int.TryParse(raw, out i))
                            {
                                mbv.IntValue = i;
                                mbv.NumberValue = i;
                            }
                            break;

                        case "number":
                            decimal dec;
                            if (decimal.TryParse(raw, out dec))
                                mbv.NumberValue = dec;
                            break;

                        case "bool":
                            mbv.BoolValue = ParseBoolLoose(raw);
                            break;
                    }

                    perFile[v.TypeId] = mbv;
                }

                // POPULATE META KEYS FOR SEARCH OPERATIONS AND KeyValues FOR RESPONSE
                const string META_KEYS = "\n__meta_keys|";
                // Memo gets a "\n__meta_keys|" block of space-separated JSON objects, one per
                // value, then a "\n__kv|{...}" block of typeId=value pairs.
                const string KV_KEY = "\n__kv|{";
                const string KV_END = "}";

                // Rows with no entry in metaValuesByFile keep their Memo unchanged.
                foreach (var f in items)
                {
                    Dictionary<int, MetaBagValue> perFile;
                    if (!metaValuesByFile.TryGetValue(f.Id, out perFile))
                        continue;

                    var sb = new StringBuilder();

                    var parts = new List<string>(perFile.Count);
                    foreach (var kv in perFile)
                    {
                        var mbv = kv.Value;

                        // dateValueUtc goes through ToUniversalTime, which treats an
                        // Unspecified-kind date from TryParse as local time.
                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            typeId = kv.Key,
                            raw = (mbv.RawValue ?? string.Empty).Trim(),
                            type = mbv.NormalizedType,
                            intValue = mbv.IntValue,
                            numberValue = mbv.NumberValue,
                            dateValueUtc = (mbv.DateValue == null) ? null : (DateTime?)mbv.DateValue.Value.ToUniversalTime(),
                            boolValue = mbv.BoolValue,
                            format = mbv.Format
                        });

                        parts.Add(json);
                    }

                    sb.Append(META_KEYS);
                    sb.Append(string.Join(" ", parts));

                    sb.Append(KV_KEY);
                    // Values are URL-encoded so ';' and '=' inside them cannot break the pairs;
                    // for example typeId 7 with raw "A B" gives "7=A+B", and the block reads
                    // "\n__kv|{7=A+B}".
                    sb.Append(string.Join(";",
                        perFile.Select(k => $"{k.Key}={System.Web.HttpUtility.UrlEncode(k.Value.RawValue)}")
                    ));
                    sb.Append(KV_END);

                    // The blocks go after any existing Memo text, so text already in Memo comes
                    // first.
                    f.Memo = string.IsNullOrEmpty(f.Memo) ? sb.ToString() : (f.Memo + sb);
                }
            }

            // Check rooms pending to sign 
            foreach (var f in items)
            {
                // One query per row: a file counts as pending when a sign flow with model "file"
                // and Status 1 exists for its id.
                var pendingFlow = await _dmsDB.DmsFowSignFlows
                    .AsNoTracking()
                    .FirstOrDefaultAsync(w => w.File_Id == f.Id && w.File_model == "file" && w.Status == 1);

                if (pendingFlow != null)
                {
                    f.IsPending = 1;
                }
                else
                {
                    f.IsPending = 0;
                }
            }

            // Enrich customer Remittances
            if (isMobile)
            {
                // Mobile only: reads all keyword rows for the page in one query and groups them by
                // file, so the per-row loop below runs without further database calls.
                var fileIdsAll = items.Select(x => x.Id).Distinct().ToList();
                if (fileIdsAll.Count > 0)
                {
                    var allTags = await _dmsDB.DmsFilesKeyWords
                        .AsNoTracking()
                        .Where(t => fileIdsAll.Contains(t.FileId))
                        .ToListAsync();

                    var tagsByFile = allTags
                        .GroupBy(t => t.FileId)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    // Keyword rows in tag group "CUST" carry a customer id in KeyWordId; those
                    // customers are loaded once and keyed by the id as a string.
                    var allCustomerIds = allTags
                        .Where(t => string.Equals(t.TagGroupId, "CUST", StringComparison.OrdinalIgnoreCase))
                        .Select(t => t.KeyWordId)
                        .Distinct()
                        .ToList();

                    var customersById = allCustomerIds.Count > 0
                        ? (await _dmsDB.DmsCustomers
                            .AsNoTracking()
                            .Where(c => allCustomerIds.Contains(c.Id))
                            .Select(c => new
                            {
                                c.Id,
                                c.Code,
                                c.NameComplete,
                                c.Tier,
                                c.CurrencyCode,
                                c.Address1
                            })
                            .ToListAsync())
                           .ToDictionary(c => c.Id.ToString(), c => (dynamic)c)
                        : new Dictionary<string, dynamic>();

                    foreach (var f in items)
                    {
                        List<DmsFilesKeyWord> tags;
                        // A row with no keyword rows, or with none of TagId 1111 carrying data,
                        // gets an empty string instead of null.
                        if (!tagsByFile.TryGetValue(f.Id, out tags))
                        {
                            f.FileRemittances = string.Empty;
                            continue;
                        }

                        var remIds = tags
                            .Where(t => t.TagId == 1111 && !string.IsNullOrWhiteSpace(t.TagData))
                            .Select(t => t.TagData.Trim())
                            .ToList();

                        if (remIds.Count == 0)
                        {
                            f.FileRemittances = string.Empty;
                            continue;
                        }

                        var custTags = tags
                            .Where(t => string.Equals(t.TagGroupId, "CUST", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        string remittances = string.Empty;

                        // With one remittance, or with no customer tags, the first remittance id
                        // is used; for example "R1" with one customer tag of code "C01 " and name
                        // "North" gives "R1 -> <C01> North". With two or more remittances and any
                        // customer tag, the result is "Remesas: R1, R2".
                        if (remIds.Count == 1 || custTags.Count == 0)
                        {
                            remittances = remIds[0];

                            // A customer is added only when exactly one CUST tag exists and its
                            // customer was found in the lookup.
                            if (custTags.Count == 1 && customersById.TryGetValue(custTags[0].KeyWordId.ToString(), out var cust))
                            {
                                remittances += $" -> <{cust.Code.Trim()}> {cust.NameComplete.Trim()}";
                            }
                        }
                        else
                        {
                            var remIdsList = string.Join(", ", remIds);
                            remittances = $"Remesas: {remIdsList}";
                        }

                        f.FileRemittances = remittances;
                    }
                }
            }

            // The same result object is returned; its rows were changed in place by the steps
            // above.
            return result;
        }

        /// <summary>
        /// Splits the filter into meta conditions and regular ones, applies each meta condition to
        /// q by the type of its definition, and writes the rest back into loadOptions.
        /// </summary>
        private void ApplyMetaFiltersAndStripFromLoadOptions(
            ref IQueryable<DmsFilesFolder> q,
            List<MetaColumnDto> metaDefs,
            DataSourceLoadOptionsBase loadOptions)
        {
            // Without a filter nothing is extracted and loadOptions stays as it came in.
            if (loadOptions.Filter == null) return;

            // Maps column names such as "ExtraField_12" back to definition ids so StripMetaFilters
            // can spot meta conditions in the filter tree.
            var dfToId = metaDefs.ToDictionary(m => m.DataField, m => m.Id);
            var idToDef = metaDefs.ToDictionary(d => d.Id, d => d);

            var extracted = new List<MetaFilter>();
            var stripped = StripMetaFilters(loadOptions.Filter, dfToId, extracted);

            foreach (var mf in extracted)
            {
                MetaColumnDto def;
                // A condition whose id has no definition in this category is dropped: it has
                // already been stripped from the filter, but no query filter is added for it.
                if (!idToDef.TryGetValue(mf.ExtraFieldId, out def))
                    continue;

                // Keeps the query as it was before this condition, so a slotted condition can be
                // undone below.
                var unfiltered = q;
                var normalizedType = NormalizeTypeCode(def.TypeCode);
                // The operator is trimmed and lower-cased, and a null operator becomes empty,
                // before it is passed on.
                var op = (mf.Op ?? "").Trim().ToLowerInvariant();

                switch (normalizedType)
                {
                    case "date":
                        ApplyDateMetaFilter(ref q, mf.ExtraFieldId, op, mf.Value);
                        break;

                    case "int":
                        ApplyIntMetaFilter(ref q, mf.ExtraFieldId, op, mf.Value);
                        break;

                    case "number":
                        ApplyNumberMetaFilter(ref q, mf.ExtraFieldId, op, mf.Value);
                        break;

                    case "bool":
                        ApplyBoolMetaFilter(ref q, mf.ExtraFieldId, op, mf.Value);
                        break;

                    // List fields are filtered as strings, as are unknown types.
                    case "list":
                    default:
                        ApplyStringMetaFilter(ref q, mf.ExtraFieldId, op, mf.Value);
                        break;
                }
                // For a condition with a Slot, the filtered query is passed to FillIdSlot and q is
                // set back to its state before that condition, so this condition does not stay on
                // the main query.
                if (mf.Slot != null) { FillIdSlot(mf.Slot, q); q = unfiltered; }
            }

            // No queremos que DevExtreme intente filtrar por ExtraField_XXX
            loadOptions.Filter = stripped as System.Collections.IList;
        }

        /// <summary>
        /// Maps a definition's TypeCode to the type name used for parsing and filtering; codes 3
        /// and 9 both give "number", and null or any other code gives "string".
        /// </summary>
        private static string NormalizeTypeCode(int? typeCode)
        {
            // Regla de negocio:
            // - null / desconocido -> string
            return typeCode switch
            {
                1 => "string",
                2 => "int",
                3 => "number",
                9 => "number",
                4 => "date",
                5 => "list",
                6 => "bool",
                _ => "string"
            };
        }
    }
}
