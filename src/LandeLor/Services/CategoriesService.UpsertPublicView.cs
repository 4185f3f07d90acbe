/*
 * Stores and reads per-unit public view configurations for a registry, and filters rows held in
 * memory. UpsertPublicViewAsync finds a config by key, or by unit and category, and rebuilds its
 * column setup from the request. It checks percent widths, writes codes, headers and columns as
 * JSON, and saves. GetPublicViewByKeyAsync reads that JSON back, removing the
 * "__public_connections__" marker from the code list and turning it into a flag. The filter
 * helpers take either a nested list or a JSON string, turn strings into nested lists of plain
 * values, and evaluate them recursively with and/or. The closing lookups return name-ordered
 * id/name lists of document types, classifications and payment fees.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using DevExtreme.AspNet.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>Creează sau actualizează configurația de vedere publică pentru un registratură</summary>
        /// <param name="dto"></param>
        /// <param name="unitId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<string> UpsertPublicViewAsync(PublicViewConfigDto dto, int unitId, int userId)
        {
            // Both null and 0 become null, so requests with either value address the same
            // general-registry config for the unit.
            int? catId = (dto.CategoryId == null || dto.CategoryId == 0) ? (int?)null : dto.CategoryId; // NULL = general
            // A blank or whitespace key counts as absent and switches the lookup below from key
            // mode to category mode.
            var requestedKey = string.IsNullOrWhiteSpace(dto.Key) ? null : dto.Key.Trim();

            DmsPublicViewConfig entity;

            // In key mode only Key and UnitId are matched, and the entity's CategoryId is later
            // overwritten with catId. In category mode the row with the highest Id wins when
            // several share the same unit and category.
            if (requestedKey != null)
            {
                // ACTUALIZARE EXPLICITĂ după KEY
                entity = await _dmsDB.DmsPublicViewConfigs
                    .FirstOrDefaultAsync(x => x.Key == requestedKey && x.UnitId == unitId);
            }
            else
            {
                // CREARE/UPDATE ori la registratura generală (CategoryId == NULL),
                // ori pe CategoryId specific (>0)
                entity = await _dmsDB.DmsPublicViewConfigs
                    .Where(x => x.UnitId == unitId && x.CategoryId == catId)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync();
            }

            // The key comes from the found entity, then the requested key, then a new GUID in "N"
            // format (32 hex digits, no hyphens). It is returned to the caller so a newly created
            // config can be addressed later.
            var key = entity?.Key ?? requestedKey ?? Guid.NewGuid().ToString("N");

            if (entity == null)
            {
                // Only the identity fields are set here; every other column is assigned below, on
                // the same path for new and existing rows.
                entity = new DmsPublicViewConfig
                {
                    Key = key,
                    UnitId = unitId,
                    CreatedBy = userId
                };
                // Add only marks the row for insert; nothing reaches the database until
                // SaveChangesAsync at the end.
                _dmsDB.DmsPublicViewConfigs.Add(entity);
            }

            // Curățăm codurile
            var codes = (dto.SelectedCodes ?? new List<string>()).Distinct().ToList();

            // === Construim ColumnConfig (sursa principală) ===
            // preferăm dto.ColumnConfig; dacă lipsește, îl derivăm din Headers/Widths
            List<ColumnConfigItem> items = null;

            // Items follow the order of the deduplicated codes, not of dto.ColumnConfig, and
            // entries for unselected codes are dropped. Codes are deduplicated case-sensitively,
            // but byCode is matched ignoring case, so "abc" and "ABC" both stay and both take the
            // same source entry. Without ColumnConfig, the fallback branch pairs code i with
            // Headers[i] and Widths[i]. For example, codes [A,B] with Widths [60,40] give A=60
            // percent and B=40 percent.
            if (dto.ColumnConfig != null && dto.ColumnConfig.Count > 0)
            {
                // normalizăm doar codurile existente în selecția curentă
                var byCode = dto.ColumnConfig
                    .Where(c => !string.IsNullOrWhiteSpace(c.Code))
                    .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First()) // dacă sunt duplicate, luăm primul
                    .ToDictionary(c => c.Code, c => c, StringComparer.OrdinalIgnoreCase);

                items = codes.Select(code =>
                {
                    // Blank text fields are stored as null, and a width of zero or less is
                    // dropped, so the output never holds empty strings or non-positive widths.
                    if (byCode.TryGetValue(code, out var src))
                    {
                        return new ColumnConfigItem
                        {
                            Code = code,
                            Header = string.IsNullOrWhiteSpace(src.Header) ? null : src.Header.Trim(),
                            Width = (src.Width.HasValue && src.Width.Value > 0) ? src.Width : null,
                            WidthUnit = string.IsNullOrWhiteSpace(src.WidthUnit) ? null : src.WidthUnit.Trim(),
                            Wrap = src.Wrap,
                            Chip = src.Chip,
                            AccentColor = string.IsNullOrWhiteSpace(src.AccentColor) ? null : src.AccentColor.Trim(),
                            AlwaysVisible = src.AlwaysVisible
                        };
                    }
                    else
                    {
                        // cod nou (nu avea header anterior) -> item minimal
                        return new ColumnConfigItem { Code = code };
                    }
                }).ToList();
            }
            else if ((dto.Headers != null && dto.Headers.Count > 0) || (dto.Widths != null && dto.Widths.Count > 0))
            {
                // Backward-compat: derivăm ColumnConfig din Headers/Widths (dacă vine percent din front)
                items = codes.Select((code, i) => new ColumnConfigItem
                {
                    Code = code,
                    Header = (dto.Headers != null && i < dto.Headers.Count && !string.IsNullOrWhiteSpace(dto.Headers[i])) ? dto.Headers[i].Trim() : null,
                    Width = (dto.Widths != null && i < dto.Widths.Count && dto.Widths[i] > 0) ? dto.Widths[i] : (int?)null,
                    WidthUnit = (dto.Widths != null && i < dto.Widths.Count && dto.Widths[i] > 0) ? "percent" : null
                }).ToList();
            }

            // === Validări lățime: dacă există lățimi în percent, toate coloanele le au și suma = 100 ===
            if (items != null && items.Count > 0)
            {
                // Only percent-unit widths are collected. Widths 30, 30 and 40 on three columns
                // pass; 50, 50 and none on three columns fail because 2 ≠ 3. No percent widths at
                // all also passes. When neither source produced items, this check is skipped.
                var percentWidths = items
                    .Where(i => string.Equals(i.WidthUnit, "percent", StringComparison.OrdinalIgnoreCase) && i.Width.HasValue)
                    .Select(i => i.Width.Value)
                    .ToList();

                // OK dacă nu există deloc lățimi în percent, sau dacă TOATE coloanele sunt percent și suma e 100
                if (percentWidths.Count > 0 && (percentWidths.Count != items.Count || percentWidths.Sum() != 100))
                {
                    // Thrown before SaveChangesAsync, so this call saves nothing, though a new
                    // entity has already been added to the context.
                    throw new InvalidOperationException("Dacă se setează lățimi procentuale, toate coloanele trebuie să aibă o lățime și suma trebuie să fie 100%.");
                }
            }

            // === Persistăm ===

            entity.CategoryId = catId;
            // A copy is used so the marker never enters codes. The marker is added last, and
            // GetPublicViewByKeyAsync filters it out again and turns it into
            // PublicConnectionsEnabled.
            var storedCodes = codes.ToList();
            if (dto.PublicConnectionsEnabled) storedCodes.Add("__public_connections__");
            entity.SelectedCodesJson = System.Text.Json.JsonSerializer.Serialize(storedCodes);

            // Headers and column config are replaced only when new non-empty data arrives.
            // Selected codes are always replaced, so a kept ColumnConfigJson may still list codes
            // no longer selected.
            entity.HeadersJson = (dto.Headers != null && dto.Headers.Count > 0)
                ? System.Text.Json.JsonSerializer.Serialize(dto.Headers)
                : entity.HeadersJson; // păstrează vechile seturi dacă front-ul nu le trimite

            // salvăm ColumnConfig (sursa principală) dacă am construit-o
            entity.ColumnConfigJson = (items != null && items.Count > 0)
                ? System.Text.Json.JsonSerializer.Serialize(items)
                : entity.ColumnConfigJson; // dacă nu am reușit, păstrăm ultima cunoscută

            // These settings are copied from the request every time. IsActive is forced to true,
            // so an upsert also reactivates a config, and a missing Version becomes "1.0".
            entity.RefreshSec = dto.RefreshSec;
            entity.FileFolderId = dto.FileFolderId;
            entity.UseLabelsAsHeaders = dto.UseLabelsAsHeaders;
            entity.PublicFilesEnabled = dto.PublicFilesEnabled;
            entity.AnonymizePublicFiles = dto.AnonymizePublicFiles;
            entity.IsActive = true;
            entity.Version = dto.Version ?? "1.0";

            // Saves either the insert or the update tracked above in one call; the returned key is
            // the one chosen earlier.
            await _dmsDB.Instance.SaveChangesAsync();
            return key;
        }

        private static object? GetRowValue(System.Dynamic.ExpandoObject row, string selector)
        {
            // Reads through the dictionary view of the expando; an unknown selector yields null
            // rather than throwing.
            var d = row as IDictionary<string, object>;
            return d.TryGetValue(selector, out var v) ? v : null;
        }

        private object ResolvePublicPreviewFilter(DataSourceLoadOptionsBase loadOptions)
        {
            // The load options filter is used first. Only when it is absent or cannot be parsed is
            // the raw "filter" query parameter of the current request tried, and null means no
            // filter.
            if (TryNormalizeFilter(loadOptions.Filter, out var filter))
                return filter;

            var filterQuery = _httpContextAccessor.HttpContext?.Request.Query["filter"].ToString();
            if (string.IsNullOrWhiteSpace(filterQuery))
                return null;

            return TryNormalizeFilter(filterQuery, out filter) ? filter : null;
        }

        /// <summary>
        /// A null input fails, a string is parsed as JSON, and any other object is passed through
        /// unchanged as already normalized.
        /// </summary>
        private static bool TryNormalizeFilter(object rawFilter, out object filter)
        {
            filter = null;

            if (rawFilter == null)
                return false;

            if (rawFilter is string rawJson)
            {
                if (string.IsNullOrWhiteSpace(rawJson))
                    return false;

                try
                {
                    using var doc = JsonDocument.Parse(rawJson);
                    filter = ParseFilterJsonElement(doc.RootElement);
                    // A JSON root of null becomes a null filter, which is reported as failure.
                    return filter != null;
                }
                catch
                {
                    // Any parse error is swallowed, so callers treat malformed JSON the same as no
                    // filter.
                    return false;
                }
            }

            filter = rawFilter;
            return true;
        }

        /// <summary>
        /// Turns JSON into plain values that MatchesFilter can walk: arrays become
        /// List&lt;object&gt;, strings, booleans and null map directly, and objects fall back to
        /// their raw JSON text.
        /// </summary>
        private static object ParseFilterJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Array:
                    var items = new List<object>();
                    foreach (var item in element.EnumerateArray())
                        items.Add(ParseFilterJsonElement(item));
                    return items;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // The narrowest type that fits is used: 5 gives int, 3000000000 gives long,
                    // 1.5 gives decimal, and only values outside decimal range become double.
                    if (element.TryGetInt32(out var intValue)) return intValue;
                    if (element.TryGetInt64(out var longValue)) return longValue;
                    if (element.TryGetDecimal(out var decimalValue)) return decimalValue;
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    return element.ToString();
            }
        }

        private static bool MatchesFilter(IDictionary<string, object> row, object filter)
        {
            // A string filter is parsed again here, so both JSON text and parsed lists are
            // accepted.
            if (filter is string jsonFilter &&
                TryNormalizeFilter(jsonFilter, out var normalizedFilter) &&
                normalizedFilter != null)
            {
                filter = normalizedFilter;
            }

            // A filter that is not a list, or is an empty list, matches every row.
            if (filter is not IList list || list.Count == 0)
                return true;

            // A leaf is a three-item list with a string field and a string operator, for example
            // ["Status","=","Open"]. A field the row does not contain is evaluated as null.
            if (list.Count == 3 &&
                list[0] is string field &&
                list[1] is string op)
            {
                row.TryGetValue(field, out var val);
                return EvaluateCondition(val, op, list[2]);
            }

            // Groups are combined strictly left to right without precedence, and "and" is used
            // until an "or" token appears. For example, [A,"or",B,"and",C] evaluates as (A or B)
            // and C.
            bool? result = null;
            string nextOp = null;

            foreach (var item in list)
            {
                if (item is string s && (s.Equals("and", StringComparison.OrdinalIgnoreCase) ||
                                         s.Equals("or", StringComparison.OrdinalIgnoreCase)))
                {
                    nextOp = s.ToLowerInvariant();
                }
                else
                {
                    // A non-list element that is not "and" or "or" counts as true and does not
                    // narrow the result.
                    var childResult = item is IList
                        ? MatchesFilter(row, item)
                        : true;

                    if (!result.HasValue)
                        result = childResult;
                    else if (nextOp == "or")
                        result = result.Value || childResult;
                    else
                        result = result.Value && childResult;
                }
            }

            // A group made only of operator tokens leaves result unset and matches.
            return result ?? true;
        }

        private static bool EvaluateCondition(object? value, string op, object? compare)
        {
            // The operator is trimmed and lowercased, so "Contains" and " = " are accepted, and a
            // null operator becomes empty.
            op = (op ?? "").Trim().ToLowerInvariant();

            // A null value, including a field missing from the row, matches only the not-equal
            // operators.
            if (value == null)
            {
                switch (op)
                {
                    case "<>":
                    case "!=":
                        return true;
                    default:
                        return false;
                }
            }

            var valueStr = value.ToString() ?? "";
            var compareStr = compare?.ToString() ?? "";

            // DateTime values compare the calendar day for equality but the full timestamp for
            // ordering. For a value at 15:30 and a compare value at midnight of the same day, "="
            // is true and ">" is true.
            if (value is DateTime dt && DateTime.TryParse(compareStr, out var dtCompare))
            {
                switch (op)
                {
                    case "=":
                    case "==": return dt.Date == dtCompare.Date;
                    case "<>":
                    case "!=": return dt.Date != dtCompare.Date;
                    case ">": return dt > dtCompare;
                    case ">=": return dt >= dtCompare;
                    case "<": return dt < dtCompare;
                    case "<=": return dt <= dtCompare;
                }
            }
            else if (decimal.TryParse(valueStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number) &&
                     decimal.TryParse(compareStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var numberCompare))
            {
                switch (op)
                {
                    case "=":
                    case "==": return number == numberCompare;
                    case "<>":
                    case "!=": return number != numberCompare;
                    case ">": return number > numberCompare;
                    case ">=": return number >= numberCompare;
                    case "<": return number < numberCompare;
                    case "<=": return number <= numberCompare;
                }
            }
            else
            {
                // Text comparison is made case-insensitive by lowercasing both sides. The
                // contains, startswith and endswith operators exist only in this branch.
                valueStr = valueStr.ToLowerInvariant();
                compareStr = compareStr.ToLowerInvariant();

                switch (op)
                {
                    case "=":
                    case "==": return valueStr == compareStr;
                    case "<>":
                    case "!=": return valueStr != compareStr;
                    case "contains": return valueStr.Contains(compareStr);
                    case "notcontains": return !valueStr.Contains(compareStr);
                    case "startswith": return valueStr.StartsWith(compareStr);
                    case "endswith": return valueStr.EndsWith(compareStr);
                }
            }

            // Any operator not listed in the branch that was chosen ends here and does not match.
            return false;
        }

        /// <summary>
        /// Null values sort first, before any other value.
        /// </summary>
        private static int CompareValues(object a, object b)
        {
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;

            try
            {
                // b is converted to a's type first; for a=5 and b="7", ChangeType yields 7 and the
                // result is negative. A failed conversion falls through to the string comparison.
                if (a is IComparable aComparable)
                    return aComparable.CompareTo(Convert.ChangeType(b, a.GetType()));
            }
            catch
            {
            }

            // The fallback orders by text ignoring case, which puts "10" before "9".
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Încarcă o configurație de vedere publică ca DTO.
        /// Filtrează după unitate + Key + IsActive.
        /// Extrage col. alese, header-e, lățimi, opțiuni de prezentare.
        /// Calculează RegistryName pentru generală sau categorie (dacă are CategoryId).
        /// Trimite în frontend</summary>
        /// <param name="key"></param>
        /// <param name="unitId"></param>
        /// <returns></returns>
        public async Task<PublicViewConfigDto> GetPublicViewByKeyAsync(string key, int unitId)
        {
            // Only active configs match, and the key must belong to the given unit.
            var entity = await _dmsDB.DmsPublicViewConfigs
                .FirstOrDefaultAsync(x => x.Key == key && x.UnitId == unitId && x.IsActive);

            // A missing or inactive config returns null. The registry name is a fixed label for
            // the general registry; for a category it is looked up within the same unit and is
            // null if no category matches.
            if (entity == null) return null;

            // numele afișat
            var registryName = entity.CategoryId == null
                ? "Registratură generală"
                : await _dmsDB.DmsCategories.AsNoTracking()
                      .Where(x => x.Id == entity.CategoryId.Value && x.UnitId == unitId)
                      .Select(x => x.Name)
                      .FirstOrDefaultAsync();

            // An empty stored column config is returned as null, not as an empty list.
            var colCfg = string.IsNullOrEmpty(entity.ColumnConfigJson)
                ? null
                : JsonSerializer.Deserialize<List<ColumnConfigItem>>(entity.ColumnConfigJson);

            // SelectedCodesJson is deserialized twice: once without the connections marker to fill
            // the code list, and once to set PublicConnectionsEnabled from the marker's presence.
            // A null value is read as "[]".
            return new PublicViewConfigDto
            {
                Key = entity.Key,
                CategoryId = entity.CategoryId,
                RegistryName = registryName,                // <-- ADĂUGAT
                SelectedCodes = (string.IsNullOrEmpty(entity.SelectedCodesJson)
                                  ? new List<string>()
                                  : JsonSerializer.Deserialize<List<string>>(entity.SelectedCodesJson) ?? new List<string>())
                                  .Where(code => code != "__public_connections__").ToList(),
                Headers = string.IsNullOrEmpty(entity.HeadersJson) ? null
                          : JsonSerializer.Deserialize<List<string>>(entity.HeadersJson),
                ColumnConfig = colCfg,                      
                RefreshSec = entity.RefreshSec,
                FileFolderId = entity.FileFolderId,
                UseLabelsAsHeaders = entity.UseLabelsAsHeaders,
                PublicFilesEnabled = entity.PublicFilesEnabled,
                IsActive = entity.IsActive,
                AnonymizePublicFiles = entity.AnonymizePublicFiles,
                PublicConnectionsEnabled = (System.Text.Json.JsonSerializer.Deserialize<List<string>>(entity.SelectedCodesJson ?? "[]") ?? new List<string>()).Contains("__public_connections__"),
                Version = entity.Version
            };
        }

        /// <summary>Încarcă tipurile documentelor (id și nume) pentru folosire în config publică.</summary>
        /// <returns></returns>
        public async Task<List<GeneralObjDTO>> GetDocumentTypesAsync()
        {
            // Not scoped by unit: every document type is returned, projected to id and name,
            // ordered by name.
            var types = await _dmsDB.DmsDocumentTypes
                .OrderBy(x => x.Name)
                .Select(x => new GeneralObjDTO
                {
                    Id = x.Id,
                    Name = x.Name
                })
                .ToListAsync();

            return types;
        }

        /// <summary>Încarcă tipurile de clasificăriă (id și nume) pentru folosire în config publică.</summary>
        /// <returns></returns>
        public async Task<List<GeneralObjDTO>> GetCategoryClassificationsAsync()
        {
            // Like the document types, every classification is returned ordered by name, without a
            // unit filter.
            var types = await _dmsDB.DmsCategoryClassifications
                .OrderBy(x => x.Name)
                .Select(x => new GeneralObjDTO
                {
                    Id = x.Id,
                    Name = x.Name
                })
                .ToListAsync();

            return types;
        }

        /// <summary>Încarcă taxele UAT definite (Id, Nume, Cod, optional Sumă).</summary>
        public async Task<List<PaymentFeeDto>> GetPaymentFeesAsync(int unitId, bool onlyActive = true)
        {
            // Scoped to the unit and read without change tracking, since the rows are only
            // projected.
            var q = _dmsDB.DmsPaymentFees.AsNoTracking()
                .Where(x => x.UnitId == unitId);

            // With the default onlyActive=true, inactive fees are left out; passing false returns
            // every fee of the unit.
            if (onlyActive)
                q = q.Where(x => x.IsActive);

            // The projection copies each fee field into the DTO, ordered by name, so an empty unit
            // yields an empty list.
            var fees = await q
                .OrderBy(x => x.Name)
                .Select(x => new PaymentFeeDto
                {
                    Id = x.Id,
                    UnitId = x.UnitId,
                    Code = x.Code,
                    Name = x.Name,
                    Amount = x.Amount,
                    PaymentNotice = x.PaymentNotice,
                    IsActive = x.IsActive
                })
                .ToListAsync();

            return fees;
        }
    }
}
