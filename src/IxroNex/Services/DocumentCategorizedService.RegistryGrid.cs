/*
 * Builds the rows and the total summaries for a grid of registry folders and documents in one
 * unit, user and category, and fetches configured category lists from an external API. Both grid
 * methods load folders (type id 32 at the top level) and non-folder documents through left joins.
 * Each row's date comes from a predefined template value or from fallback timestamps, and rows are
 * filtered in memory by the optional dateMin/dateMax query parameters. Each row then gets its
 * comma-joined meta field names and tag names, looked up by document id. The grid method passes
 * the merged list to DataSourceLoader, while the sums method applies only the client filter and
 * counts per requested summary. The two category methods share host-based URL resolution, forward
 * the caller's Authorization header and deserialize the JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DevExtreme.AspNet.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models;
using IxroNex.DTOs;
using IxroNex.Services.Contracts;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        /// <summary>
        /// Folders and documents are loaded separately, date-filtered in memory and given meta and
        /// tag names. They are then merged into one in-memory queryable so DataSourceLoader can
        /// apply the grid's filter, sort, group and paging options. When no row survives the
        /// filters, an object with empty data and a zero total is returned instead.
        /// </summary>
        public async Task<object> GetRegistraturaFoldersByCategoryAsync(
    int unitId,
    int userId,
    int categoryId,
    DataSourceLoadOptionsBase loadOptions)
        {
            var db = _dmsDB;

            // ============================================================
            // 1) RESTRICTII DATA
            // ============================================================
            DateTime? dateMin = ReadDateParam("dateMin");
            // Each bound is optional and independent: a missing, blank or unparseable value leaves
            // that side open. Both come from the request query string, not from loadOptions.
            DateTime? dateMax = ReadDateParam("dateMax");

            // ============================================================
            // 2) FOLDERE
            // ============================================================
            var foldersBase =
                from d in db.Dmsdocuments.AsNoTracking()
                where d.UnitId == unitId
                      && d.DocumentsTypeId == 32
                      && (d.IsActive == null || d.IsActive == "1")
                      && d.CategorizedBy == categoryId
                      && (d.DocumentsToId != null && d.DocumentsToId.Value == 0)
                // DataAdd > 2025 (acceptăm și fake MinValue/default)
                where (d.DataAdd.HasValue && d.DataAdd.Value.Year > 2025) || !d.DataAdd.HasValue
                from dw in db.Dmsdocumentsworkflows.AsNoTracking().Where(w => w.DocumentId == d.Id && w.UserId == userId && w.IsDeleted == null).DefaultIfEmpty()
                from da in db.Dmsdocumentsarchives.AsNoTracking().Where(w => w.DocumentId == d.Id && w.IsDeleted == null).DefaultIfEmpty()
                from pPred in db.Dmsdocumentspredefinedtemplates.AsNoTracking()
                        .Where(p => p.DmsdocumentsId == d.Id && p.Name == "INREG_databazafolderuld")
                        .Take(1).DefaultIfEmpty()
                from defTpl in db.Dmsdocuments.AsNoTracking()
                        .Where(t => t.IsTmp == true
                                    && t.UnitId == unitId
                                    && t.DocumentsTypeId == 32
                                    && (t.CategorizedBy == null || t.CategorizedBy == 0)
                                    && t.Description == "INREG_databazafolderuld"
                                    && (t.DataAdd == null || t.DataAdd.Value.Year >= 2025))
                        .OrderBy(t => t.Id)
                        .Take(1)
                        .DefaultIfEmpty()
                from defDm in db.Dmsdocumentsmeta.AsNoTracking().Where(m => m.DocumentId == defTpl.Id).DefaultIfEmpty()
                let defExtraId = defDm != null ? defDm.ExtraFieldId : 1775
                let defDocType = defDm != null ? (defDm.DocumentsType ?? 60) : 60
                select new Dmsdocuments
                {
                    // Every join is a left join, so a folder with no workflow row for this user,
                    // no archive row or no template still appears, with that member null. Each
                    // extra matching workflow, archive or default-template meta row adds another
                    // row for the same folder. _PricipalMeta uses the meta of the lowest-Id
                    // temporary default template; when there is none, the fixed fallback values in
                    // the let clauses apply.
                    _Workflows = dw,
                    _Archives = da,
                    _rowId = d.Id,
                    _Name = d.Name,
                    _CountProiect = 0,
                    _IsTmp = d.IsTmp == true ? 1 : 0,
                    _DocumentsTypeId = d.DocumentsTypeId,
                    _LocationId = d.LocationId,
                    _PartitionTemplate = "INREG_databazafolderuld",
                    _PricipalMeta = new Dmsdocumentsmeta
                    {
                        ExtraFieldId = defExtraId,
                        DocumentsType = defDocType
                    },
                    // ✅ derivată ca în dev: Predefined.Name else CreatedAt
                    _CreatedAt = pPred != null
                        ? ParseDateOrNull(pPred.Value)
                        : d.CreatedAt != default ? d.CreatedAt : (DateTimeOffset?)null
                };

            // _CreatedAt comes from parsing a template string, so the date filters run on the
            // materialized list rather than in SQL. A folder whose template exists but does not
            // parse gets null, and it does not fall back to CreatedAt, so the next step drops it.
            var folders = await foldersBase.ToListAsync();

            // filtru dată folder
            folders = folders.Where(f => f._CreatedAt != null).ToList();

            // Null dates were removed just above, so these comparisons never see null, and both
            // bounds are inclusive. new DateTimeOffset(DateTime) takes its offset from the value's
            // Kind, so an unspecified or local parsed date uses the server's local offset.
            if (dateMin.HasValue)
                folders = folders.Where(f => f._CreatedAt >= new DateTimeOffset(dateMin.Value)).ToList();
            // A date-only dateMax parses to midnight, so rows later on that same day fall outside
            // the range.
            if (dateMax.HasValue)
                folders = folders.Where(f => f._CreatedAt <= new DateTimeOffset(dateMax.Value)).ToList();

            // ============================================================
            // 3) DOCUMENTE
            // ============================================================
            var documentsBase =
                from d in db.Dmsdocuments.AsNoTracking()
                where d.UnitId == unitId
                      && d.DocumentsTypeId != 32
                      && (d.IsActive == null || d.IsActive == "1")
                      && d.CategorizedBy == categoryId
                from j in db.Dmsdocumentsarchivejustifications
                              .AsNoTracking()
                              .Where(x => x.DmsdocumentsarchiveId == d.Id)
                              .DefaultIfEmpty()
                from wf in db.Dmsdocumentsworkflows
                              .AsNoTracking()
                              .Where(x => x.DocumentId == d.Id && x.UserId == userId)
                              .DefaultIfEmpty()
                from s in db.Dmsdocumentsstatuses
                              .AsNoTracking()
                              .Where(x => x.Id == d.DocumentsStatusId)
                              .DefaultIfEmpty()
                from da in db.Dmsdocumentsarchives.AsNoTracking()
                           .Where(a => a.DocumentId == d.Id && a.IsDeleted == null)
                           .DefaultIfEmpty()
                from pPred in db.Dmsdocumentspredefinedtemplates
                           .AsNoTracking()
                           .Where(p => p.DmsdocumentsId == d.Id)
                           .Take(1)
                           .DefaultIfEmpty()
                from fold in db.Dmsdocuments.AsNoTracking().Where(x => x.Id == d.DocumentsToId).DefaultIfEmpty()
                from pFold in db.Dmsdocumentspredefinedtemplates.AsNoTracking()
                        .Where(p => p.DmsdocumentsId == d.DocumentsToId && p.Name == "INREG_databazafolderuld")
                        .Take(1).DefaultIfEmpty()
                select new Dmsdocuments
                {
                    // pPred takes any single template of the document, with no name filter or
                    // ordering. pFold reads the parent folder's INREG_databazafolderuld template,
                    // whose Value becomes _PartitionTemplate, or an empty string when it is
                    // absent. The name gets the "(DECLASIFICAT) " prefix only when the
                    // justification has JustificationMandatory 1 and JustificationId 1. A missing
                    // status becomes Id 0 with the name "Definitiv".
                    _Justifications = j,
                    _Workflows = wf,
                    _Archives = da,
                    _rowId = d.Id,
                    _Name = (j != null && j.JustificationMandatory == 1 && j.JustificationId == 1) ? "(DECLASIFICAT) " + d.Name : d.Name,
                    _IsTmp = d.IsTmp == true ? 1 : 0,
                    _DocumentsTypeId = d.DocumentsTypeId,
                    _LocationId = d.LocationId,
                    _DocumentsToId = d.DocumentsToId,
                    _PartitionTemplate = pFold != null ? pFold.Value : "",
                    _CountProiect = 0,
                    // ✅ fallback: dacă nu e predefined, luăm UpdatedAt, apoi CreatedAt
                    _CreatedAt = (pPred != null ? ParseDateOrNull(pPred.Value) : null)
                        ?? (d.UpdatedAt != default
                            ? d.UpdatedAt
                            : (d.CreatedAt != default ? d.CreatedAt : (DateTimeOffset?)null)),
                    _PricipalStatus = new Dmsdocumentsstatus
                    {
                        Id = s != null ? s.Id : 0,
                        Name = s != null ? s.Name : "Definitiv"
                    }
                };

            // Trace: a template value "abc" fails to parse and gives null, so ?? moves on to
            // UpdatedAt if it is not default, then to CreatedAt. Only when all three fail is
            // _CreatedAt null, and the row is dropped below.
            var documents = await documentsBase.ToListAsync();

            // fallback dată document dacă nu e predefined
            documents = documents.Where(d => d._CreatedAt != null).ToList();

            // filtru dată document (fallback inclus)
            if (dateMin.HasValue)
                documents = documents.Where(d => d._CreatedAt >= new DateTimeOffset(dateMin.Value)).ToList();
            // This runs after the dateMin filter, so a row must satisfy both bounds; with dateMin
            // later than dateMax the list ends up empty.
            if (dateMax.HasValue)
                documents = documents.Where(d => d._CreatedAt <= new DateTimeOffset(dateMax.Value)).ToList();

            // ====== 4) META & TAGS (optimizat: 1-2 query-uri) ======
            var allIds = folders.Select(f => f._rowId)
                .Concat(documents.Select(d => d._rowId))
                .Distinct()
                .ToList();

            // helper local: activ sau NULL
            static bool IsActiveOrNull(string? v) =>
                !(string.Equals(v, "0", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(v, "false", StringComparison.OrdinalIgnoreCase));

            // Both lookups are skipped when no row survived. allIds is deduplicated because join
            // fan-out can repeat a document id. Folders and documents share the same id-keyed
            // dictionaries.
            if (allIds.Count > 0)
            {
                // One query loads every meta row and its ExtraField for all ids. IsActive is then
                // tested in memory: null, "1" or any other text counts as active, while "0" and
                // "false" in any casing do not.
                var metaAll = (await db.Dmsdocumentsmeta
                    .AsNoTracking()
                    .Include(m => m.ExtraField)
                    .Where(m => allIds.Contains(m.DocumentId))
                    .ToListAsync())
                    .Where(m => IsActiveOrNull(m.IsActive))
                    .ToList();

                // nume extra fields (ExtraField?.Name)
                var extraNameByEfId = metaAll
                    .Where(m => m.ExtraFieldId != null)
                    .GroupBy(m => m.ExtraFieldId!.Value)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => x.ExtraField?.Name).FirstOrDefault()
                    );

                // indexăm: DocumentId -> set de nume (case-insensitive)
                var metaNamesByDocId = metaAll
                    .Where(m => m.ExtraFieldId != null)
                    .GroupBy(m => m.DocumentId)
                    .ToDictionary(
                        g => g.Key,
                        g =>
                        {
                            // The set ignores case and names are trimmed before adding, so
                            // "Amount", "amount" and " Amount " collapse to one entry.
                            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var m in g)
                            {
                                if (m.ExtraFieldId == null) continue;
                                // The name comes from extraNameByEfId, which holds the first
                                // ExtraField name seen for that field id among all loaded rows,
                                // not necessarily this row's own navigation.
                                var nm = extraNameByEfId.TryGetValue(m.ExtraFieldId.Value, out var n) ? n : null;
                                // Blank or missing names are skipped. A document whose fields all
                                // lack names ends up with an empty set, and its _Metas becomes
                                // null.
                                if (!string.IsNullOrWhiteSpace(nm)) names.Add(nm.Trim());
                            }
                            return names;
                        });

                // A tag link with no Dmsworktags row yields a null TagName, which the next step
                // discards. Name is preferred over Value.
                var tagsAll = (await (
                        from dt in db.Dmsdocumentstags.AsNoTracking()
                        where allIds.Contains(dt.DocumentId)
                        from t in db.Dmsworktags.AsNoTracking().Where(t => t.Id == dt.TagId).DefaultIfEmpty()
                        select new { dt.DocumentId, dt.IsActive, TagName = t != null ? (t.Name ?? t.Value) : null }
                    ).ToListAsync())
                    .Where(x => IsActiveOrNull(x.IsActive))
                    .ToList();

                var tagNamesByDocId = tagsAll
                    .Where(x => !string.IsNullOrWhiteSpace(x.TagName))
                    .GroupBy(x => x.DocumentId)
                    .ToDictionary(
                        g => g.Key,
                        g => new HashSet<string>(g.Select(x => x.TagName!.Trim()), StringComparer.OrdinalIgnoreCase)
                    );

                // aplicăm pe foldere
                foreach (var f in folders)
                {
                    // HashSet enumeration order is not defined, so the order of names in the
                    // joined string is not guaranteed. A missing or empty set gives null, not an
                    // empty string.
                    f._Metas = (metaNamesByDocId.TryGetValue(f._rowId, out var fm) && fm.Count > 0) ? string.Join(", ", fm) : null;
                    f._Tags = (tagNamesByDocId.TryGetValue(f._rowId, out var ft) && ft.Count > 0) ? string.Join(", ", ft) : null;
                }

                // aplicăm pe documente
                foreach (var d in documents)
                {
                    d._Metas = (metaNamesByDocId.TryGetValue(d._rowId, out var dm) && dm.Count > 0) ? string.Join(", ", dm) : null;
                    d._Tags = (tagNamesByDocId.TryGetValue(d._rowId, out var dt) && dt.Count > 0) ? string.Join(", ", dt) : null;
                }
            }

            // ============================================================
            // 5) GROUPING & paginare
            // ============================================================
            if (folders.Count == 0 && documents.Count == 0)
                return new { data = Array.Empty<object>(), totalCount = 0, summary = Array.Empty<object>() };

            // Folders come before documents. AsQueryable over a List makes DataSourceLoader run
            // LINQ to Objects on rows already in memory.
            var allNodes = folders
                .Concat(documents)
                .AsQueryable();

            // DataSourceLoader applies the loadOptions filter, sort, grouping, skip/take and
            // summaries to the merged rows.
            var grouped = DataSourceLoader.Load(allNodes, loadOptions);

            // When a total count is requested, only data, totalCount and summary are returned.
            // Otherwise the LoadResult object itself goes back.
            if (loadOptions.RequireTotalCount)
            {
                return new
                {
                    data = grouped.data,
                    totalCount = grouped.totalCount,
                    summary = grouped.summary
                };
            }
            return grouped;
        }

        /// <summary>
        /// Converts the current UTC time to the Europe/Bucharest zone. TimeZoneConverter resolves
        /// the IANA id on any OS, and the returned DateTime has an unspecified Kind.
        /// </summary>
        private DateTime OraRomaniei()
        {
            var ro = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ro);
        }

        /// <summary>
        /// Uses the same folder and document selection and date rules as the grid method, without
        /// the default-template, status and parent-folder joins. Only the grid's filter is applied,
        /// and then one entry is built per requested total summary.
        /// </summary>
        public async Task<object> GetRegistraturaFoldersByCategorySumsAsync(
    int unitId,
    int userId,
    int categoryId,
    DataSourceLoadOptionsBase loadOptions)
        {
            var db = _dmsDB;

            // ========= 1) DATE RANGE (dateMin/dateMax) =========
            DateTime? dateMin = ReadDateParam("dateMin");
            DateTime? dateMax = ReadDateParam("dateMax");

            // ========= 2) FOLDERE & DOCUMENTE (BASE) =========
            var foldersBase =
                from d in db.Dmsdocuments.AsNoTracking()
                where d.UnitId == unitId
                      && d.DocumentsTypeId == 32
                      && (d.IsActive == null || d.IsActive == "1")
                      && d.CategorizedBy == categoryId
                      && (d.DocumentsToId != null && d.DocumentsToId.Value == 0)
                where (d.DataAdd.HasValue && d.DataAdd.Value.Year > 2025) || !d.DataAdd.HasValue
                from dw in db.Dmsdocumentsworkflows.AsNoTracking().Where(w => w.DocumentId == d.Id && w.UserId == userId && w.IsDeleted == null).DefaultIfEmpty()
                from da in db.Dmsdocumentsarchives.AsNoTracking().Where(w => w.DocumentId == d.Id && w.IsDeleted == null).DefaultIfEmpty()
                from pPred in db.Dmsdocumentspredefinedtemplates.AsNoTracking()
                            .Where(p => p.DmsdocumentsId == d.Id && p.Name == "INREG_databazafolderuld")
                            .Take(1).DefaultIfEmpty()
                select new Dmsdocuments
                {
                    _rowId = d.Id,
                    _Name = d.Name,
                    _IsTmp = d.IsTmp == true ? 1 : 0,
                    _DocumentsTypeId = d.DocumentsTypeId,
                    _Workflows = dw,
                    _LocationId = d.LocationId,
                    _CreatedAt = pPred != null
                                ? ParseDateOrNull(pPred.Value)
                                : d.CreatedAt != default ? d.CreatedAt : (DateTimeOffset?)null,
                    _Archives = da,
                    _PartitionTemplate = "INREG_databazafolderuld",
                    _CountProiect = 0
                };

            // Document dates fall back to UpdatedAt, then CreatedAt, as in the grid query.
            var documentsBase =
                from d in db.Dmsdocuments.AsNoTracking()
                where d.UnitId == unitId
                      && d.DocumentsTypeId != 32
                      && (d.IsActive == null || d.IsActive == "1")
                      && d.CategorizedBy == categoryId
                from j in db.Dmsdocumentsarchivejustifications.AsNoTracking()
                          .Where(x => x.DmsdocumentsarchiveId == d.Id)
                          .DefaultIfEmpty()
                from wf in db.Dmsdocumentsworkflows.AsNoTracking()
                           .Where(x => x.DocumentId == d.Id && x.UserId == userId)
                           .DefaultIfEmpty()
                from da in db.Dmsdocumentsarchives.AsNoTracking()
                           .Where(a => a.DocumentId == d.Id && a.IsDeleted == null)
                           .DefaultIfEmpty()
                from pPred in db.Dmsdocumentspredefinedtemplates.AsNoTracking()
                           .Where(p => p.DmsdocumentsId == d.Id)
                           .Take(1)
                           .DefaultIfEmpty()
                from pFold in db.Dmsdocumentspredefinedtemplates.AsNoTracking()
                           .Where(p => p.DmsdocumentsId == d.DocumentsToId && p.Name == "INREG_databazafolderuld")
                           .Take(1)
                           .DefaultIfEmpty()
                select new Dmsdocuments
                {
                    _Justifications = j,
                    _rowId = d.Id,
                    _Name = (j != null && j.JustificationMandatory == 1 && j.JustificationId == 1) ? "(DECLASIFICAT) " + d.Name : d.Name,
                    _IsTmp = d.IsTmp == true ? 1 : 0,
                    _DocumentsTypeId = d.DocumentsTypeId,
                    _DocumentsToId = d.DocumentsToId,
                    _Workflows = wf,
                    _LocationId = d.LocationId,
                    _CountProiect = 0,
                    _CreatedAt = (pPred != null ? ParseDateOrNull(pPred.Value) : null)
                                ?? (d.UpdatedAt != default
                                    ? d.UpdatedAt
                                    : (d.CreatedAt != default ? d.CreatedAt : (DateTimeOffset?)null)),
                    _Archives = da,
                    _PartitionTemplate = pFold != null ? pFold.Value : ""
                };

            // The two queries run one after the other because EF Core does not allow concurrent
            // operations on one DbContext instance.
            var dbFolders = await foldersBase.ToListAsync();
            var dbDocs = await documentsBase.ToListAsync();

            // filtru dată folder (fallback inclus)
            dbFolders = dbFolders.Where(f => f._CreatedAt != null).ToList();

            // Folder bounds are inclusive, as in the grid method, and use the server-local offset
            // for unspecified parsed dates.
            if (dateMin.HasValue) dbFolders = dbFolders.Where(f => f._CreatedAt >= new DateTimeOffset(dateMin.Value)).ToList();
            if (dateMax.HasValue) dbFolders = dbFolders.Where(f => f._CreatedAt <= new DateTimeOffset(dateMax.Value)).ToList();

            // fallback dată document
            dbDocs = dbDocs.Where(d => d._CreatedAt != null).ToList();

            if (dateMin.HasValue) dbDocs = dbDocs.Where(d => d._CreatedAt >= new DateTimeOffset(dateMin.Value)).ToList();
            if (dateMax.HasValue) dbDocs = dbDocs.Where(d => d._CreatedAt <= new DateTimeOffset(dateMax.Value)).ToList();

            // ========= 3) META & TAGS (cheie DocumentId) =========
            var allIds = dbFolders.Select(f => f._rowId).Concat(dbDocs.Select(d => d._rowId)).Distinct().ToList();
            // Both indexes start empty, so when allIds is empty every row later gets null metas
            // and tags.
            var metaIndex = new Dictionary<int, HashSet<string>>(); // docId -> set numeCâmp
            var tagIndex = new Dictionary<int, HashSet<string>>(); // docId -> set numeTag

            if (allIds.Count > 0)
            {
                // The field name is projected in SQL, so each row carries its own ExtraField name
                // rather than a name shared per field id.
                var allMeta = await db.Dmsdocumentsmeta
                    .AsNoTracking()
                    .Where(m => allIds.Contains(m.DocumentId))
                    .Select(m => new
                    {
                        m.DocumentId,
                        m.ExtraFieldId,
                        FieldName = m.ExtraField != null ? m.ExtraField.Name : null,
                        m.IsActive
                    })
                    .ToListAsync();

                // The IsActive test keeps null and drops "0" and any casing of "false", matching
                // the grid's rule. Rows without a field id or name are dropped before grouping.
                metaIndex = allMeta
                    .Where(m => m.IsActive != "0" && m.IsActive?.ToLower() != "false" && m.ExtraFieldId != null && m.FieldName != null)
                    .GroupBy(m => m.DocumentId)
                    .ToDictionary(
                        g => g.Key,
                        g => new HashSet<string>(g.Select(x => x.FieldName!.Trim()), StringComparer.OrdinalIgnoreCase)
                    );

                var allTags = await (
                    from dt in db.Dmsdocumentstags.AsNoTracking()
                    where allIds.Contains(dt.DocumentId)
                    from t in db.Dmsworktags.AsNoTracking().Where(t => t.Id == dt.TagId).DefaultIfEmpty()
                    select new
                    {
                        dt.DocumentId,
                        TagName = t != null ? (t.Name ?? t.Value) : null,
                        dt.IsActive
                    }
                ).ToListAsync();

                // Tags without a name are dropped, and the rest are trimmed and deduplicated per
                // document ignoring case.
                tagIndex = allTags
                    .Where(x => x.IsActive != "0" && x.IsActive?.ToLower() != "false" && !string.IsNullOrWhiteSpace(x.TagName))
                    .GroupBy(x => x.DocumentId)
                    .ToDictionary(
                        g => g.Key,
                        g => new HashSet<string>(g.Select(x => x.TagName!.Trim()), StringComparer.OrdinalIgnoreCase)
                    );
            }

            // Concat enumerates folders, then documents, and the assignments change the same
            // objects held in both lists.
            foreach (var row in dbFolders.Concat(dbDocs))
            {
                row._Metas = (metaIndex.TryGetValue(row._rowId, out var mn) && mn.Count > 0) ? string.Join(", ", mn) : null;
                row._Tags = (tagIndex.TryGetValue(row._rowId, out var tn) && tn.Count > 0) ? string.Join(", ", tn) : null;
            }

            // ========= 4) FILTRARE (identic cu grid-ul) =========
            if (loadOptions.Filter != null && loadOptions.Filter.Count > 0)
            {
                // Only Filter is copied into fresh options, so the request's sort, paging,
                // grouping and summaries do not narrow the counts. Folders and documents are
                // filtered separately with the same expression.
                var filterOptions = new DataSourceLoadOptionsBase { Filter = loadOptions.Filter };
                // With no grouping in filterOptions, data holds the filtered rows themselves, so
                // casting back to Dmsdocuments restores the list.
                dbFolders = DataSourceLoader.Load(dbFolders.AsQueryable(), filterOptions).data.Cast<Dmsdocuments>().ToList();
                dbDocs = DataSourceLoader.Load(dbDocs.AsQueryable(), filterOptions).data.Cast<Dmsdocuments>().ToList();
            }

            // ========= 5) SUMS =========
            var results = new List<dynamic>();

            // The selector always receives the filtered dbDocs, and its result is stored in
            // _CountProiect. The entry also carries the summary type, the selector name and a
            // code/label pair that identifies it.
            object LoadSum(int? _DocumentsTypeId, string _Name, Func<List<Dmsdocuments>, object?>? selector, string summaryType = "sum", string fieldName = "")
                => new
                {
                    _CountProiect = selector?.Invoke(dbDocs),
                    _summarytype = summaryType,
                    _fieldName = fieldName,
                    _DocumentsTypeId,
                    _Name
                };

            // A null TotalSummary returns an empty list; otherwise entries follow the order of the
            // requested sections.
            if (loadOptions.TotalSummary != null)
            {
                foreach (var section in loadOptions.TotalSummary)
                {
                    if (section == null) continue;

                    if (section.Selector == "All Records")
                    {
                        // "All Records" gives a count entry with a null value, because no selector
                        // is passed.
                        results.Add(LoadSum(null, "", null, "count", ""));
                    }
                    else if (section.Selector == "_SumCount")
                    {
                        // The value is the folder count, and the docs argument is ignored.
                        // SummaryType "sum" gives code 1 and "TotalF"; any other type gives 2 and
                        // "TotalD".
                        results.Add(LoadSum(section.SummaryType == "sum" ? 1 : 2, section.SummaryType == "sum" ? "TotalF" : "TotalD",
                                            docs => dbFolders.Count, section.SummaryType, section.Selector));
                    }
                    else if (section.Selector == "_CountProiect")
                    {
                        // Counts documents whose type id is outside the seven listed ids. Trace:
                        // type ids 5, 32, 2001 and 7 give a count of 2.
                        results.Add(LoadSum(section.SummaryType == "sum" ? 3 : 4, section.SummaryType == "sum" ? "NumaracubranteF" : "NumaracubranteD",
                                            docs => docs.Where(v =>
                                                        v._DocumentsTypeId != 3 &&
                                                        v._DocumentsTypeId != 32 &&
                                                        v._DocumentsTypeId != 35 &&
                                                        v._DocumentsTypeId != 2001 &&
                                                        v._DocumentsTypeId != 1002 &&
                                                        v._DocumentsTypeId != 2003 &&
                                                        v._DocumentsTypeId != 2004
                                                        ).Count(), section.SummaryType, section.Selector));
                    }
                    else if (section.Selector == "_DECLASIFICAT")
                    {
                        // Counts documents that meet the same justification condition that adds
                        // the "(DECLASIFICAT) " prefix to names.
                        results.Add(LoadSum(section.SummaryType == "sum" ? 5 : 6, section.SummaryType == "sum" ? "ExpandateF" : "ExpandateD",
                                    docs => docs.Where(v => v._Justifications != null
                                                            && v._Justifications.JustificationMandatory == 1
                                                            && v._Justifications.JustificationId == 1).Count(), section.SummaryType, section.Selector));
                    }
                    else
                    {
                        // Any other selector counts all filtered documents and uses the selector
                        // text as the entry's name.
                        results.Add(LoadSum(null, section.Selector, docs => docs.Count, section.SummaryType, section.Selector));
                    }
                }
            }
            return results;
        }

        private DateTime? ReadDateParam(string key)
        {
            // If the key is repeated, only its first value is used; with no HTTP context the
            // result is null.
            var raw = _httpContextAccessor?.HttpContext?.Request?.Query[key].FirstOrDefault();
            // DateTime.TryParse uses the current culture, so the accepted formats depend on the
            // server's culture settings.
            return (!string.IsNullOrWhiteSpace(raw) && DateTime.TryParse(raw, out var d)) ? d : null;
        }

        /// <summary>
        /// Null or unparseable text gives null. The parsed DateTime converts implicitly to
        /// DateTimeOffset, taking the local offset when its Kind is unspecified.
        /// </summary>
        private static DateTimeOffset? ParseDateOrNull(string? value) =>
            DateTime.TryParse(value, out var dt) ? dt : (DateTimeOffset?)null;

        // DTO/record
        // Slot: the place the criterion keeps in an "or" or "!" group, filled with its matching ids.
        sealed record MetaFilter(int ExtraFieldId, string Op, object? Value, List<object>? Slot = null);
        /// <summary>
        /// Has the same shape as MetaFilter without an extra field id, and Op may be null.
        /// </summary>
        sealed record TagFilter(string? Op, object? Value, List<object>? Slot = null);

        /// <summary>
        /// Eleven boolean permission flags, each false until set.
        /// </summary>
        private sealed class MyPermsDto
        {
            public bool CanPreview { get; set; }
            public bool CanOpenExternally { get; set; }
            public bool CanDownload { get; set; }
            public bool CanAddVersion { get; set; }
            public bool CanEdit { get; set; }
            public bool CanDelete { get; set; }
            public bool CanViewVersion { get; set; }
            public bool CanSendWorkflow { get; set; }
            public bool CanSign { get; set; }
            public bool CanShareExtern { get; set; }
            public bool CanConnect { get; set; }
        }

        /// <summary>
        /// Resolves the base URL for the current host, calls the agreements category endpoint with
        /// the caller's credentials and deserializes the reply.
        /// </summary>
        public async Task<ConfiguredCategoriesResponseDto> GetConfiguredAgreementCategoriesAsync()
        {
            var apiBaseUrl = ResolveAlopApiBaseUrl();
            // TrimEnd avoids a double slash when the configured base URL ends with '/'.
            var requestUrl = $"{apiBaseUrl.TrimEnd('/')}/api/agreements/getConfiguredDmsCategoryList";
            var httpClient = _httpClientFactory.CreateClient();

            // The incoming Authorization header is forwarded as-is. If it is missing or does not
            // parse, the request goes out without authentication.
            var authHeader = _httpContextAccessor.HttpContext?.Request?.Headers["Authorization"].FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(authHeader) &&
                System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(authHeader, out var parsedHeader))
            {
                // IHttpClientFactory.CreateClient returns a new HttpClient each call, so this
                // default header affects only this request's client.
                httpClient.DefaultRequestHeaders.Authorization = parsedHeader;
            }

            var response = await httpClient.GetAsync(requestUrl);
            // The body is read before the status check so that the error message can include it.
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status throws a plain Exception carrying the numeric status and
                // the raw body.
                throw new Exception($"Eroare la apelul ALOP API. Status: {(int)response.StatusCode}. Detalii: {json}");
            }

            // Property names are matched ignoring case.
            var result = JsonSerializer.Deserialize<ConfiguredCategoriesResponseDto>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // A body of literal null deserializes to null, which is replaced by a DTO with a null
            // Title and an empty category list.
            return result ?? new ConfiguredCategoriesResponseDto
            {
                Title = null,
                Categories = new List<ConfiguredCategoryDto>()
            };
        }

        private string GetRequiredConfig(string key)
        {
            var value = _configuration[key]?.Trim();
            // Throws when the key is absent or only whitespace, so callers never get an empty URL.
            if (string.IsNullOrWhiteSpace(value))
                throw new Exception($"Lipsește cheia de configurare: {key}");

            // The value is returned already trimmed.
            return value;
        }

        private string ResolveAlopApiBaseUrl()
        {
            // Host excludes the port and is lowercased, so the substring checks below ignore case.
            var host = _httpContextAccessor?.HttpContext?.Request?.Host.Host?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(host))
                throw new Exception("Nu pot determina host-ul curent.");

            // The checks run in order and the first match wins; any host containing "localhost"
            // uses the Dev key.
            if (host == "localhost" || host.Contains("localhost") || host.Contains("dev.docmanager.example"))
                return GetRequiredConfig("AppSettings:ExternalApis:Alop:Dev");

            if (host.Contains("start.docmanager.example"))
                return GetRequiredConfig("AppSettings:ExternalApis:Alop:Start");

            // A host that matches nothing falls back to the Dev key, and a missing config key
            // throws through GetRequiredConfig.
            if (host.Contains("app.platform.example"))
                return GetRequiredConfig("AppSettings:ExternalApis:Alop:Pelrelin");

            // fallback
            return GetRequiredConfig("AppSettings:ExternalApis:Alop:Dev");
        }

        /// <summary>
        /// Follows the same flow as the agreements method, except for the reports endpoint path.
        /// </summary>
        public async Task<ConfiguredCategoriesResponseDto> GetConfiguredReportsCategoriesAsync()
        {
            var apiBaseUrl = ResolveAlopApiBaseUrl();
            var requestUrl = $"{apiBaseUrl.TrimEnd('/')}/api/reports/getConfiguredDmsCategoryList";
            var httpClient = _httpClientFactory.CreateClient();

            var authHeader = _httpContextAccessor.HttpContext?.Request?.Headers["Authorization"].FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(authHeader) &&
                System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(authHeader, out var parsedHeader))
            {
                httpClient.DefaultRequestHeaders.Authorization = parsedHeader;
            }

            var response = await httpClient.GetAsync(requestUrl);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Eroare la apelul ALOP API. Status: {(int)response.StatusCode}. Detalii: {json}");
            }

            var result = JsonSerializer.Deserialize<ConfiguredCategoriesResponseDto>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            return result ?? new ConfiguredCategoriesResponseDto
            {
                Title = null,
                Categories = new List<ConfiguredCategoryDto>()
            };
        }
    }
}
