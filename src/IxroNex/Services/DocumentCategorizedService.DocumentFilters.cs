/*
 * Applies grid filters in array form to an EF query over DmsFilesFolder and counts documents per
 * first letter of their name. Criteria on tag fields and on extra (meta) fields are moved out of
 * the filter tree by StripTagsFilters and StripMetaFilters and applied straight to the query. Meta
 * criteria run through MetaValues, a loose parse of the stored text (TryParseBool, TryParseDate,
 * TryParseInt, TryParseDouble) and ApplyMetaValueFilter. A criterion inside an "or" or "!" group
 * leaves an empty list in the tree, which FillIdSlot fills with matching ids; it must be filled
 * before the tree reaches DataSourceLoader, because the tree holds that same list object.
 * GetDocumentsByCategorySumsAsync takes its parent ids from one of two tree walks over parent
 * links, all through the shared _dmsDB context.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using DevExtreme.AspNet.Mvc;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Org.BouncyCastle.Utilities;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using LandeLor.Interfaces;

using IxroNex.Models;
using SyviTecDB.Models.ContextGeneral;
using SyviTecDB.Models;
using Microsoft.Extensions.Caching.Distributed;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Text.Json.Nodes;
using Azure;
using Microsoft.AspNetCore.Http;
using static IxroNex.Services.DocumentCategorizedService;
using Microsoft.AspNetCore.Mvc;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        /// <summary>
        /// Keeps documents whose stored value for the field, read as TryParseBool reads it, equals
        /// the criterion's truth value. If the criterion value cannot be read, or the operator is
        /// not one of the four equality forms, q is left as it was. A stored value that reads as
        /// neither true nor false gives null, so that document fails both "=" and "&lt;&gt;".
        /// </summary>
        private void ApplyBoolMetaFilter(ref IQueryable<DmsFilesFolder> q, int extraFieldId, string op, object value)
        {
            if (!TryParseBool(value, out var b)) return;

            switch (op)
            {
                case "=":
                case "==":
                    ApplyMetaValueFilter(ref q, MetaValues(extraFieldId).Where(v => ParseBoolLoose(v.Value) == b));
                    break;

                case "<>":
                case "!=":
                    ApplyMetaValueFilter(ref q, MetaValues(extraFieldId).Where(v => ParseBoolLoose(v.Value) == !b));
                    break;
            }
        }
        /// <summary>
        /// Keeps the documents that have a value of the field among vals; the query is left
        /// unfiltered when vals is null (value unreadable or operator not supported).
        /// </summary>
        private void ApplyMetaValueFilter<T>(ref IQueryable<DmsFilesFolder> q, IEnumerable<(int FileId, T Value)>? vals)
        {
            if (vals == null) return;
            // The ids are loaded into memory and sent back as a Contains list, so the comparison
            // itself runs in memory over the MetaValues rows. An empty vals gives an empty id
            // list, and then no document passes. Documents with no stored value for the field
            // never appear in vals, so even a "<>" criterion drops them.
            var ids = vals.Select(v => v.FileId).Distinct().ToList();
            q = q.Where(ff => ids.Contains(ff.Id));
        }

        /// <summary>
        /// The values of a meta column as the grid shows them (DmsFilesMetaTypes): the value-list
        /// entry, else the trimmed text; empty values are left out.
        /// </summary>
        private List<(int FileId, string Value)> MetaValues(int typeId) => _dmsDB.DmsFilesMetaTypes.AsNoTracking()
            .Where(v => v.TypeId == typeId)
            .Select(v => new { v.Fileid, Raw = (v.ValuelistId ?? 0) > 0 && v.Valuelist != null ? v.Valuelist.Description : v.Value })
            .AsEnumerable().Where(v => !string.IsNullOrWhiteSpace(v.Raw)).Select(v => (v.Fileid, v.Raw!.Trim())).ToList();

        private void ApplyDateMetaFilter(ref IQueryable<DmsFilesFolder> q, int extraFieldId, string op, object value)
        {
            if (!TryParseDate(value, out var d)) return;
            // Dates compare by calendar day. day is the criterion's midnight and next is the
            // midnight after it, so "=" keeps stored values in [day, next) and ">" keeps values
            // from next onward. A stored 15:30 on the criterion's day passes "=", ">=" and "<="
            // but fails ">" and "<". The criterion's own time of day is ignored.
            var day = d.Date; var next = day.AddDays(1);
            // Stored texts that TryParseDate cannot read are dropped here, so they fail every
            // operator. An operator not listed below gives null, which leaves q unfiltered.
            var v0 = MetaValues(extraFieldId).Select(v => (v.FileId, Value: TryParseDate(v.Value, out var x) ? x : (DateTime?)null)).Where(v => v.Value.HasValue);
            ApplyMetaValueFilter(ref q, op switch
            {
                "=" or "==" => v0.Where(v => v.Value >= day && v.Value < next),
                "<>" or "!=" => v0.Where(v => v.Value < day || v.Value >= next),
                ">" => v0.Where(v => v.Value >= next),
                ">=" => v0.Where(v => v.Value >= day),
                "<" => v0.Where(v => v.Value < day),
                "<=" => v0.Where(v => v.Value < next),
                _ => null
            });
        }

        private void ApplyIntMetaFilter(ref IQueryable<DmsFilesFolder> q, int extraFieldId, string op, object value)
        {
            // If the criterion cannot be read as an int, the method returns before any meta values
            // are loaded.
            if (!TryParseInt(value, out var n)) return;
            // As with dates, stored texts that do not parse as int never match, whatever the
            // operator.
            var v0 = MetaValues(extraFieldId).Select(v => (v.FileId, Value: TryParseInt(v.Value, out var x) ? x : (int?)null)).Where(v => v.Value.HasValue);
            ApplyMetaValueFilter(ref q, CompareMetaValues(v0, op, n));
        }

        private void ApplyNumberMetaFilter(ref IQueryable<DmsFilesFolder> q, int extraFieldId, string op, object value)
        {
            if (!TryParseDouble(value, out var dbl)) return;
            // The criterion and every stored value go through double before becoming decimal, so
            // both sides are rounded the same way. For example, a stored "2.50" and a criterion of
            // 2.5 are equal under "=".
            var n = (decimal)dbl;
            var v0 = MetaValues(extraFieldId).Select(v => (v.FileId, Value: TryParseDouble(v.Value, out var x) ? (decimal)x : (decimal?)null)).Where(v => v.Value.HasValue);
            ApplyMetaValueFilter(ref q, CompareMetaValues(v0, op, n));
        }

        /// <summary>The values that compare with n as op says; null for an operator that does not compare.</summary>
        private static IEnumerable<(int FileId, T? Value)>? CompareMetaValues<T>(IEnumerable<(int FileId, T? Value)> v0, string op, T n)
            where T : struct, IComparable<T> => op switch
        {
            "=" or "==" => v0.Where(v => v.Value!.Value.CompareTo(n) == 0),
            "<>" or "!=" => v0.Where(v => v.Value!.Value.CompareTo(n) != 0),
            ">" => v0.Where(v => v.Value!.Value.CompareTo(n) > 0),
            ">=" => v0.Where(v => v.Value!.Value.CompareTo(n) >= 0),
            "<" => v0.Where(v => v.Value!.Value.CompareTo(n) < 0),
            "<=" => v0.Where(v => v.Value!.Value.CompareTo(n) <= 0),
            _ => null
        };

        /// <summary>Text criteria compare without regard to case.</summary>
        private void ApplyStringMetaFilter(ref IQueryable<DmsFilesFolder> q, int extraFieldId, string op, object value)
        {
            // A null criterion becomes an empty string. With "contains", an empty s keeps every
            // document that has a value. With "=", it matches none, because MetaValues has already
            // dropped blank values.
            var s = (value?.ToString() ?? "").Trim().ToLower();
            var v0 = MetaValues(extraFieldId);
            // An operator outside the list gives null, which leaves q unfiltered.
            ApplyMetaValueFilter(ref q, op switch
            {
                "=" or "==" => v0.Where(v => v.Value.ToLower() == s),
                "<>" or "!=" => v0.Where(v => v.Value.ToLower() != s),
                "contains" => v0.Where(v => v.Value.ToLower().Contains(s)),
                "notcontains" => v0.Where(v => !v.Value.ToLower().Contains(s)),
                "startswith" => v0.Where(v => v.Value.ToLower().StartsWith(s)),
                "endswith" => v0.Where(v => v.Value.ToLower().EndsWith(s)),
                _ => null
            });
        }

        /// <summary>A yes/no text read as TryParseBool reads it; anything else is null.</summary>
        private static bool? ParseBoolLoose(string raw) => TryParseBool(raw, out var b) ? b : null;

        /// <summary>Adds every folder and file below parentId (not parentId itself) to ids.</summary>
        private async Task CollectDescendantsAsync(int parentId, HashSet<int> ids)
        {
            // Breadth-first walk. level holds the ids found in the previous round, and one query
            // per round fetches all of their children at once.
            var level = new List<int> { parentId };
            while (level.Count > 0)
            {
                var children = await _dmsDB.DmsFilesFolders.AsNoTracking()
                    .Where(f => f.ParentId != null && level.Contains(f.ParentId.Value))
                    .Select(f => f.Id)
                    .ToListAsync();
                // ids.Add returns false for an id already collected, so only new ids feed the next
                // round. This way an id reached twice is queried once, and a loop in the parent
                // links ends instead of repeating. The walk stops when a round finds nothing new.
                level = children.Where(ids.Add).ToList();
            }
        }

        private static bool TryParseDouble(object v, out double result)
        {
            // On any failure result stays 0 and false is returned.
            result = 0;
            if (v == null) return false;
            // Boxed numeric types are taken directly, with no text round trip; a decimal may lose
            // digits when it becomes a double.
            if (v is double d) { result = d; return true; }
            if (v is float f) { result = f; return true; }
            if (v is int i) { result = i; return true; }
            if (v is long l) { result = l; return true; }
            if (v is decimal dec) { result = (double)dec; return true; }

            // Anything else is parsed as text. Invariant culture is tried first, with thousands
            // separators disallowed, so "1,5" fails there instead of becoming 15. It then falls to
            // the current culture, where a comma decimal separator reads it as 1.5. "1.5" is read
            // by the invariant step.
            var s = v.ToString();

            // încercăm invariant (.) și cultura curentă
            return double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)
                || double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out result);
        }

        private static bool TryParseInt(object v, out int result)
        {
            result = 0;
            if (v == null) return false;
            if (v is int i) { result = i; return true; }
            // A long outside the int range falls through to text parsing, where both attempts
            // fail; 5000000000 gives false.
            if (v is long l && l >= int.MinValue && l <= int.MaxValue) { result = (int)l; return true; }

            var s = v.ToString();
            // Invariant culture is tried first, and the current culture only when that fails.
            return int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result)
                || int.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out result);
        }


        private static bool TryParseDate(object v, out DateTime result)
        {
            result = default;
            if (v == null) return false;
            // A DateTime is taken as is, keeping its Kind.
            if (v is DateTime d) { result = d; return true; }
            var s = v.ToString();
            // The invariant parse with RoundtripKind keeps the kind an ISO 8601 text states, such
            // as Utc for a trailing Z. The current-culture parse that follows reads that culture's
            // day and month order.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
        }

        private static bool TryParseBool(object v, out bool result)
        {
            result = false;
            if (v == null) return false;
            // A real bool is taken directly; every other value is compared as trimmed, lower-cased
            // invariant text.
            if (v is bool b) { result = b; return true; }

            // A boxed int 1 becomes "1" and reads as true, while 2 matches neither list and
            // returns false. A ToString result of null also lands in default.
            var s = v.ToString()?.Trim().ToLowerInvariant();
            switch (s)
            {
                case "true":
                case "1":
                case "yes":
                case "da":
                    result = true; return true;

                case "false":
                case "0":
                case "no":
                case "nu":
                    result = false; return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks a grid filter in array form. A criterion is a three-item list [field, operator,
        /// value]; anything else is a group of criteria and "and"/"or" strings. Criteria whose
        /// field is a key in metaFieldIds are moved into metaFilters and removed from the tree;
        /// inside an "or" or "!" group one keeps its place as a slot the caller fills with the ids
        /// it matches. Returns null when nothing is left.
        /// </summary>
        private object StripMetaFilters(object filter, Dictionary<string, int> metaFieldIds, List<MetaFilter> metaFilters, bool inOr = false)
        {
            // A leaf is exactly three items, with a string field and a string operator. Any other
            // list is walked below as a group.
            if (filter is IList f && f.Count == 3 && f[0] is string fieldName && f[1] is string op)
            {
                if (metaFieldIds.TryGetValue(fieldName, out var extraFieldId))
                {
                    // Inside an "or" group, dropping the criterion would change the group: [A,
                    // "or", M] would shrink to A and only keep rows matching A. So an empty list
                    // keeps M's place instead. The same list object sits in metaFilters and in the
                    // returned tree, so filling it later updates the tree.
                    var slot = inOr ? new List<object>() : null;
                    metaFilters.Add(new MetaFilter(extraFieldId, op, f[2], slot));
                    // Null (no slot) tells the caller to drop this criterion. The caller then tidies
                    // the operator that was left dangling.
                    return slot; // îndepărtăm acest criteriu
                }
                // Criteria on other fields go back unchanged.
                return filter;
            }

            if (filter is IList list)
            {
                // Once inOr is true it is passed to every nested level, so a criterion at any
                // depth under an "or" or "!" gets a slot.
                inOr = inOr || list.Cast<object>().Any(t => t is string o && (o == "or" || o == "!"));
                List<object> newTokens = new List<object>();
                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i];
                    // "and" and "or" are copied. Other strings, such as "!", go through the
                    // recursive call, which returns them unchanged because they are not lists.
                    if (item is string s && (s == "and" || s == "or")) { newTokens.Add(s); continue; }

                    // A null result drops the item. An empty slot is not null, so it stays as a
                    // token.
                    var strip = StripMetaFilters(item, metaFieldIds, metaFilters, inOr);
                    if (strip != null) newTokens.Add(strip);
                }

                // For example, [A, "and", M] outside an "or" group becomes [A, "and"]. Cleanup
                // turns that into [A], and the single item is returned on its own rather than as a
                // one-item group.
                newTokens = CleanupLogicOperators(newTokens);

                // Null tells the parent level to drop this whole group.
                if (newTokens.Count == 0) return null;
                if (newTokens.Count == 1) return newTokens[0];
                return newTokens;
            }
            return filter;
        }

        private List<object> CleanupLogicOperators(List<object> tokens)
        {
            // Removes "and"/"or" tokens left without an operand on one side: leading ones, one at
            // the last index, and one following another operator. For example, ["and", A, "or",
            // "and", B, "or"] becomes [A, "or", B]. Only "and" and "or" count as operators here.
            var clean = new List<object>();
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                bool isOp = (t is string s && (s == "and" || s == "or"));

                if (isOp)
                {
                    if (clean.Count == 0) continue;
                    if (i == tokens.Count - 1) continue;
                    if (clean.Last() is string prevS && (prevS == "and" || prevS == "or")) continue;

                    clean.Add(t);
                }
                else
                {
                    clean.Add(t);
                }
            }

            // Catches an operator kept because it was not at the last index but was followed only
            // by operators. [A, "or", "and"] keeps "or", skips "and", and then drops "or" here,
            // giving [A].
            if (clean.Count > 0 && clean.Last() is string lastS && (lastS == "and" || lastS == "or"))
                clean.RemoveAt(clean.Count - 1);

            return clean;
        }

        /// <summary>
        /// Fills a criterion's slot with the ids of matching, as ["Id","=",id] criteria joined by
        /// "or"; with no id it holds a criterion no row passes.
        /// </summary>
        private static void FillIdSlot(List<object> slot, IQueryable<DmsFilesFolder> matching)
        {
            // Runs the matching query now and lists its ids. Ids 5 and 8 give
            // [["Id","=",5],"or",["Id","=",8]], and one id gives [["Id","=",5]]. The "or" goes
            // only between entries because the slot starts empty.
            foreach (var id in matching.Select(x => x.Id).ToList())
            {
                if (slot.Count > 0) slot.Add("or");
                slot.Add(new List<object> { "Id", "=", id });
            }
            // With no ids, the slot itself becomes the three-item criterion instead of a group
            // holding one.
            if (slot.Count == 0) slot.AddRange(new object[] { "Id", "<", 0 });
        }
        private async Task<bool> IsAdminAsync(int userId)
        {
            // A user id with no row, or a null IsAdmin, gives false.
            bool isAdmin = await _dmsDB.UsersViews
                .AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => u.IsAdmin ?? false)
                .FirstOrDefaultAsync();

            return isAdmin;
        }
        private async Task<HashSet<int>> GetSystemTreeIdsAsync(int unitId)
        {
            // 1. Citim rădăcina Sistemului din setări
            var sistemKey = "PO_HOME_FOLDER";
            // The root is found through the person code held in this setting, not through unitId.
            var integrationToken = _dmsDB.GeneralSettings
                .Where(x => x.SettingKey == sistemKey)
                .Select(x => x.SettingDefaultValue)
                .FirstOrDefault();

            // A missing setting throws rather than returning an empty set, so the caller's
            // empty-result path does not cover this case.
            if (string.IsNullOrWhiteSpace(integrationToken))
                throw new InvalidOperationException("Cheia 'PO_HOME_FOLDER' nu este setată! Nu pot determina folderul de sistem.");

            // 2. Căutăm rădăcina 
            var root = await _dmsDB.DmsFilesFolders.AsNoTracking()
        .Where(f => f.People.Any(p => p.Code == integrationToken))
        .OrderByDescending(f => f.DmsDocumentType.Code == "PO")
        .ThenBy(f => f.ParentId)
        .Select(f => new { f.Id, f.ParentId })
        .FirstOrDefaultAsync();

            // Among the folders linked to that code, those whose document type code is "PO" sort
            // first, since true comes before false when descending. Ties go to the lowest
            // ParentId, and the first row is the root. Having no such folder, or a root with no
            // parent, throws.
            if (root == null)
                throw new InvalidOperationException($"Nu s-a găsit niciun folder Sistem asociat acestui utilizator (token: {integrationToken})");

            if (root.ParentId == null)
                throw new InvalidOperationException("Folderul de sistem invalid: parent gol.");

            // 3. Descendenți unitate
            var unitDescendants = new HashSet<int>();
            // Collects every descendant of the root at any depth.
            await CollectDescendantsAsync(root.Id, unitDescendants);

            // 4. Identificăm TOATE nodurile Sistem
            var systemIds = new HashSet<int>();

            // From each descendant, parents are followed for at most three steps until a node
            // whose parent is the root is reached. That direct child of the root is added. Each
            // step is one database query.
            foreach (var childId in unitDescendants)
            {
                int guard = 0;
                int? current = childId;

                while (current != null && guard < 3)
                {
                    var parentId = await _dmsDB.DmsFilesFolders.AsNoTracking()
                        .Where(f => f.Id == current)
                        .Select(f => f.ParentId)
                        .FirstOrDefaultAsync();

                    if (parentId == root.Id)
                    {
                        systemIds.Add(current.Value);
                        break;
                    }

                    current = parentId;
                    guard++;
                }
            }

            // Every direct child of the root is itself a descendant, found on its first step, so
            // the set holds all of the root's direct children. The caller uses these as parent
            // ids, so only items sitting directly inside them are counted.
            return systemIds;
        }

        /// <summary>
        /// Moves Tags/TagsText criteria out of the grid filter and applies them directly to q. Only
        /// the remaining criteria are written back to loadOptions.Filter, so the loader never sees
        /// a field the entity does not have; one inside an "or" or "!" group is written back as
        /// the ids it matches.
        /// </summary>
        private void ApplyTagFiltersAndStripFromLoadOptions(
          ref IQueryable<DmsFilesFolder> q,
          DataSourceLoadOptionsBase loadOptions)
        {
            // With no filter there is nothing to strip or apply.
            if (loadOptions.Filter == null) return;

            var tagFilters = new List<TagFilter>();
            // tagFilters now holds each tag criterion in tree order. The returned tree already
            // contains the slot lists, so filling them below also changes what is written back. If
            // every criterion was stripped, the tree is null and the loader gets no filter.
            var filterWithoutTags = StripTagsFilters(loadOptions.Filter, tagFilters);

            foreach (var tf in tagFilters)
            {
                // The operator is matched without regard to case, and the value is lower-cased to
                // compare with lower-cased tag names.
                var op = (tf.Op ?? "").Trim().ToLowerInvariant();
                var val = (tf.Value?.ToString() ?? "").Trim().ToLower();

                // The query before this criterion is kept so it can be restored after a slot is
                // filled.
                var unfiltered = q;
                // A blank value clears the operator, so no case matches. A criterion outside an
                // "or" group then filters nothing, and a slot then receives every id in q.
                if (string.IsNullOrWhiteSpace(val))
                    op = "";

                // Each case compares the lower-cased tag Name, with null read as empty. "=" keeps
                // documents with at least one tag of that name, and "<>" keeps those with none,
                // including documents that have no tags. An unknown operator leaves q unchanged.
                switch (op)
                {
                    case "=":
                    case "==":
                        q = q.Where(ff => ff.Tags.Any(t => (t.Name ?? "").ToLower() == val));
                        break;

                    case "<>":
                    case "!=":
                        q = q.Where(ff => !ff.Tags.Any(t => (t.Name ?? "").ToLower() == val));
                        break;

                    case "contains":
                        q = q.Where(ff => ff.Tags.Any(t => (t.Name ?? "").ToLower().Contains(val)));
                        break;

                    case "notcontains":
                        q = q.Where(ff => !ff.Tags.Any(t => (t.Name ?? "").ToLower().Contains(val)));
                        break;

                    case "startswith":
                        q = q.Where(ff => ff.Tags.Any(t => (t.Name ?? "").ToLower().StartsWith(val)));
                        break;

                    case "endswith":
                        q = q.Where(ff => ff.Tags.Any(t => (t.Name ?? "").ToLower().EndsWith(val)));
                        break;
                }
                // For a slot, the ids matching the narrowed q fill the slot and q is then
                // restored, so the criterion acts only through those ids inside its group. The
                // narrowed q also carries earlier non-slot tag criteria. Without a slot, q stays
                // narrowed, which ANDs the criterion with the rest of the filter.
                if (tf.Slot != null) { FillIdSlot(tf.Slot, q); q = unfiltered; }
            }

            // ✅ setezi filter-ul rămas după strip
            loadOptions.Filter = filterWithoutTags as IList;
        }

        // ✅ Strip criterii Tags/TagsText + colectare
        // A criterion inside an "or" or "!" group keeps its place as a slot filled with the ids it matches.
        private object StripTagsFilters(object filter, List<TagFilter> tagFilters, bool inOr = false)
        {
            // This is the same leaf test as in StripMetaFilters.
            if (filter is IList f &&
                f.Count == 3 &&
                f[0] is string field &&
                f[1] is string op)
            {
                // Both field names are matched without regard to case. The operator and value are
                // stored raw and normalized later in ApplyTagFiltersAndStripFromLoadOptions.
                if (string.Equals(field, "TagsText", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(field, "Tags", StringComparison.OrdinalIgnoreCase))
                {
                    // Slots work here as in StripMetaFilters, so an "or" or "!" group keeps its
                    // shape.
                    var slot = inOr ? new List<object>() : null;
                    tagFilters.Add(new TagFilter(op, f[2], slot));
                    return slot;
                }

                return filter;
            }

            if (filter is IList list)
            {
                // inOr carries down to nested levels, as in StripMetaFilters.
                inOr = inOr || list.Cast<object>().Any(t => t is string o && (o == "or" || o == "!"));
                var newTokens = new List<object>();

                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i];

                    if (item is string s && (s == "and" || s == "or"))
                    {
                        newTokens.Add(s);
                        continue;
                    }

                    var strip = StripTagsFilters(item, tagFilters, inOr);
                    if (strip != null) newTokens.Add(strip);
                }

                // The same operator cleanup as for meta criteria, so a stripped criterion leaves
                // no dangling "and"/"or".
                newTokens = CleanupLogicOperators(newTokens);

                if (newTokens.Count == 0) return null;
                if (newTokens.Count == 1) return newTokens[0];
                return newTokens;
            }

            return filter;
        }

        public async Task<object> GetDocumentsByCategorySumsAsync(int unitId, int userId,int categoryId,DevExtreme.AspNet.Data.DataSourceLoadOptionsBase loadOptions,  bool onlyMine = false)
        {
            bool isAdmin = await IsAdminAsync(userId);

            var unit = await _dmsDB.DmsUnits.FirstOrDefaultAsync(u => u.Id == unitId);
            string unitToken = unit?.IntegrationToken;

            // 1) Determinăm ID-urile foldere “rădăcină” în funcție de DocumentCategorizeded
            HashSet<int> unitRootIds;
            // Category 3 takes the system tree, and every other category id takes the unit's
            // registry tree. Each return path gives the same shape: items, totalCount and
            // totalDocsSuma.
            if (categoryId == 3) // Sistem ->caut copii
            {
                unitRootIds = await GetSystemTreeIdsAsync(unitId);
                // GetSystemTreeIdsAsync throws on a missing setting or root, so this check covers
                // only a root with no children.
                if (unitRootIds.Count == 0)
                    return new { items = new List<object>(), totalCount = 0 ,totalDocsSuma=0};
            }
            else //registratura 
            {
                // rădăcina unității = folderul cu People.Code == unit.IntegrationToken (fără tip document)
                unitRootIds = await GetRegistraturaTreeIdsAsync(unitId);
                // The set is empty when the unit, its token or its unit folder is missing.
                if (unitRootIds.Count == 0)
                    return new { items = new List<object>(), totalCount = 0 , totalDocsSuma = 0 };
            }

            // 2) Bază query
            var baseQ = _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(f =>
                    !f.IsInTrash &&
                    f.ParentId != null &&
                    unitRootIds.Contains(f.ParentId.Value));

            // A document counts as the user's when the user is among its People, or when "[id]"
            // appears in the assigned-persons text. The brackets stop user 7 from matching "[17]".
            if (onlyMine)
            {
                baseQ = baseQ.Where(f =>
                    f.People.Any(p => p.Id == userId) ||
                    (f.AssignedPersonsModifieds != null && f.AssignedPersonsModifieds.Contains("[" + userId + "]")));
            }
           
          

            // grupăm pe prima literă (în BD), exact ca la Alfabetic
            var groupsQ = baseQ
                .GroupBy(f => f.Name == null ? "" : f.Name.Substring(0, 1).ToUpper())
                .Select(g => new
                {
                    key = g.Key,
                    count = g.Count()
                })
                .Where(g => g.count > 0); // pentru Sistem — un grup valid nu e gol


            // With no sort from the client, groups are ordered by key ascending. Key is the
            // upper-cased first letter of the name, or "" for a null name.
            if (loadOptions.Sort == null || loadOptions.Sort.Length == 0)
            {
                loadOptions.Sort = new[]
                {
                    new SortingInfo { Selector = "key", Desc = false }
                };
            }

            // 3) DataSourceLoader (include filter/sort/page ca să fie consistente)
            var result = await DataSourceLoader.LoadAsync(groupsQ, loadOptions);

            // 4) Transformăm: adăugăm 'prefix' = key (litera)
            if (result.data is IEnumerable<object> items)
            {
                // result.data is the page of groups after the loader's filter, sort and paging.
                // Any filter from loadOptions applies to the group fields key and count.
                var list = items.ToList();
                var enriched = new List<object>();

                foreach (var it in list)
                {
                    // Groups are anonymous objects, so key and count are read by reflection. An
                    // item lacking either property is passed through unchanged.
                    var keyProp = it.GetType().GetProperty("key");
                    var countProp = it.GetType().GetProperty("count");

                    if (keyProp == null || countProp == null)
                    {
                        enriched.Add(it);
                        continue;
                    }

                    var keyVal = keyProp.GetValue(it) as string ?? "";
                    var countVal = Convert.ToInt32(countProp.GetValue(it) ?? 0);

                    // keyExpr-ul frontului este "key", deci grupul principal va fi key
                    // prefix îl păstrăm ca alias, poate fi util in UI
                    enriched.Add(new
                    {
                        key = keyVal,        // ← ACEASTA E IMPORTANTA
                        prefix = keyVal,     // ← doar pentru compatibilitatea cu codul tău vechi
                        count = countVal
                    });
                }

                // totalDocsSuma adds the counts of only the groups in this page; groups A:3 and
                // B:5 give 8. totalCount is whatever the loader reports for the groups.
                return new
                {
                    items = enriched,
                    totalCount = result.totalCount,
                    totalDocsSuma = list.Sum(x =>
                        Convert.ToInt32(x.GetType().GetProperty("count")?.GetValue(x) ?? 0)
                    )
                };
            }

            // fallback total
            return new
            {
                items = new List<object>(),
                totalCount = 0,
                totalDocsSuma = 0
            };
        }

        private async Task<HashSet<int>> GetRegistraturaTreeIdsAsync(int unitId)
        {
            // Only the unit's token is read.
            var unit = await _dmsDB.DmsUnits.AsNoTracking()
                .Where(u => u.Id == unitId)
                .Select(u => new { u.IntegrationToken })
                .FirstOrDefaultAsync();

            // An empty set makes the caller return an empty result.
            if (unit == null || string.IsNullOrWhiteSpace(unit.IntegrationToken))
                return new HashSet<int>();

            // rădăcina unității: folder care are People.Code == unit.IntegrationToken
            var unitFolderIds = await _dmsDB.DmsFilesFolders.AsNoTracking()
                .Where(f => f.IsFolder == true && f.People.Any(p => p.IsUnit && p.Code == unit.IntegrationToken))
                .Select(f => f.Id)
                .ToListAsync();

            // Unit folders must be folders linked to a person marked as a unit whose code is the
            // token; if there are none the set is empty.
            if (unitFolderIds.Count == 0)
                return new HashSet<int>();

            // TOT arborele din registratură (folder + fișiere)
            var allIds = new HashSet<int>(unitFolderIds);

            // expand “multi-level” fără CTE
            var guard = 0;
            // Each round re-queries the children of the whole set, not just the newest ids, and
            // stops once the set stops growing.
            while (true)
            {
                // Ten rounds at most, so the set reaches ten levels below the unit folders and
                // deeper nodes are left out.
                if (++guard > 10) break; // guard de performanță (arbore foarte adânc)

                var children = await _dmsDB.DmsFilesFolders.AsNoTracking()
                    .Where(f => f.ParentId != null && allIds.Contains(f.ParentId.Value))
                    .Select(f => f.Id)
                    .ToListAsync();

                var before = allIds.Count;
                foreach (var c in children) allIds.Add(c);

                if (allIds.Count == before) break; // nu mai crește
            }

            // The set includes the unit folders themselves. The caller uses it as parent ids, so
            // items directly in a unit folder or in any folder found count.
            return allIds;
        }

    }
}
