/*
 * Computes and stores sum-type metadata: a sum field's configuration lists source field ids. The
 * integer or number values of those fields for one file or folder are rounded to four places and
 * added. UpdateStoredAsync loads a unit's field definitions and its stored and locally tracked
 * values, then picks the sum fields (type code 9) that apply. It checks their sources and writes
 * each total into a new or existing value entity without saving. ValidateSourcesAsync checks a
 * configuration before it is kept, and Format renders a total as text.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text.Json;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
namespace LandeLor.Services
{
 public static partial class CalculatedMetadata
 {
  public static decimal Calculate(string configuration, Func<int, decimal?> value)
  {
   // Each value is rounded before summing and missing values count as 0, so 1.23456 plus null
   // gives 1.2346. The range check limits the total to 14 integer and 4 decimal digits, and either
   // overflow becomes an ArgumentException.
   try { var total = SourceIds(configuration).Sum(id => decimal.Round(value(id) ?? 0m, 4, MidpointRounding.AwayFromZero)); if (total < -99999999999999.9999m || total > 99999999999999.9999m) throw new OverflowException(); return total; }
   catch (OverflowException ex) { throw new ArgumentException("Rezultatul sumei depășește limita numerică permisă.", ex); }
  }
  /// <summary>
  /// Invariant culture and "0.####" give a dot separator and no trailing zeros, e.g. 12.5000
  /// becomes "12.5".
  /// </summary>
  /// <summary>The ids of the summed fields: a JSON array, or an object with "sourceIds".</summary>
  public static int[] SourceIds(string configuration)
  {
   if (string.IsNullOrWhiteSpace(configuration)) return [];
   // A root object uses its "sourceIds" property, and anything else is read as the root itself. A
   // non-array gives no ids, and a non-integer element makes GetInt32 throw.
   using var doc = JsonDocument.Parse(configuration); var ids = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("sourceIds", out var p) ? p : doc.RootElement;
   return ids.ValueKind == JsonValueKind.Array ? ids.EnumerateArray().Select(x => x.GetInt32()).ToArray() : [];
  }
  public static string Format(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
  public static async Task ValidateSourcesAsync(IApplicationDbContext db, int unitId, int? categoryId, int fieldId, string configuration)
  {
   // The count must equal ids.Length, so a duplicate id, the field's own id, or a field of another
   // type, category or unit makes validation fail.
   var ids = SourceIds(configuration); var count = await db.DmsExtraFields.CountAsync(x => ids.Contains(x.Id) && x.Id != fieldId && x.UnitId == unitId && x.CategoryId == categoryId && (x.TypeCode == 2 || x.TypeCode == 3));
   if (count != ids.Length) throw new ArgumentException("Suma poate aduna doar metadate de tip Integer sau Număr din aceeași categorie și unitate.");
  }
  public static async Task UpdateStoredAsync(IApplicationDbContext db, int? fileFolderId, int unitId, IEnumerable<int> activeFieldIds = null)
  {
   var definitions = await db.DmsExtraFields.Where(x => x.UnitId == unitId).ToListAsync();
   var stored = await db.DmsExtraFieldValues.Where(x => x.UnitId == unitId && x.FileFolderId == fileFolderId).ToListAsync();
   // Tracked unsaved values are merged in so pending edits count, and Distinct drops entities
   // found in both sets. Deleted entries are skipped, and if a field has several values the last
   // one wins.
   var values = stored.Concat(db.DmsExtraFieldValues.Local.Where(x => x.UnitId == unitId && x.FileFolderId == fileFolderId)).Distinct().Where(x => x.ExtraFieldId.HasValue && ((IDbContext)db).Instance.Entry(x).State != Microsoft.EntityFrameworkCore.EntityState.Deleted).GroupBy(x => x.ExtraFieldId).ToDictionary(g => g.Key, g => g.Last());
   int? categoryId = null;
   if (fileFolderId.HasValue) categoryId = await db.DmsFilesFolders.Where(x => x.Id == fileFolderId && x.UnitId == unitId).Select(x => x.CategoryId).FirstOrDefaultAsync();
   var active = activeFieldIds?.ToHashSet() ?? new HashSet<int>();
   // With no folder, categoryId is null, so sums without a category apply. A folder without a
   // category adds sums only through stored or active ids.
   foreach (var definition in definitions.Where(x => x.TypeCode == 9 && (values.ContainsKey(x.Id) || active.Contains(x.Id) || x.CategoryId == categoryId && (fileFolderId == null || categoryId != null))))
   {
    var ids = SourceIds(definition.DataSourceProperties); if (ids.Any(id => !definitions.Any(x => x.Id == id && x.CategoryId == definition.CategoryId && x.TypeCode is 2 or 3))) throw new ArgumentException($"Verifică metadatele selectate pentru suma '{definition.Name}'.");
    // IntValue is used when set, otherwise NumberValue.
    var result = Calculate(definition.DataSourceProperties, id => values.TryGetValue(id, out var v) ? v.IntValue is null ? v.NumberValue : v.IntValue : null);
    if (!values.TryGetValue(definition.Id, out var value)) { value = new DmsExtraFieldValue { UnitId = unitId, FileFolderId = fileFolderId, ExtraFieldId = definition.Id }; db.DmsExtraFieldValues.Add(value); values[definition.Id] = value; }
    // The other slots are cleared so the total is the value's only content.
    value.NumberValue = result; value.StringValue = null; value.IntValue = null; value.DateTimeValue = null; value.BooleanValue = null;
   }
  }
 }
}
