/*
 * Updates an existing extra field (metadata definition) of a unit from a DTO and keeps its stored
 * values consistent with the new definition. Changing the category deletes the stored values, and
 * changing the type converts them. Changing the columns of a Table field re-normalizes each filled
 * table. Every change is saved with one SaveChangesAsync, and Calculated fields are then
 * recomputed per folder. The private helpers read a value as text, convert it to a type's
 * canonical text, write it back into the right column, and validate single values against a
 * field's rules.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class ExtraFieldsService : IExtraFieldsService
{
    public async Task<bool> CreateUpdateExtraFieldFromDtoAsync(ExtraFieldDTO extraField, int unitId)
    {
        // Pentru CALCULATED: elimina orice constrangeri utilizator – sunt auto-calculate
        if (extraField.TypeCode == (int)ExtraFieldTypeCode.Calculated)
        {
            // The sources are checked while the DTO still holds the caller's input. The constraint
            // properties are then cleared, so the stored definition of a Calculated field never
            // carries user-entered requirements.
            await CalculatedMetadata.ValidateSourcesAsync(
                _dmsDB, unitId, extraField.Category?.Id, extraField.Id, extraField.DataSourceProperties);
            extraField.DefaultValue = null;
            extraField.Required = false;
            extraField.IsApiDriven = false;
            extraField.ValidationType = null;
            extraField.MinLength = null;
            extraField.MaxLength = null;
        }
        // Tipurile extinse își normalizează `DefaultValue` înainte de salvare.
        if (ExtendedMetadata.IsExtended(extraField.TypeCode))
        {
            extraField.DefaultValue = ExtendedMetadata.Normalize(
                extraField.TypeCode.Value, extraField.DefaultValue, extraField.DataSourceProperties);
        }

        // Try to get it from the database
        var extraF = await _dmsDB.DmsExtraFields.FirstOrDefaultAsync(ef =>
            ef.Id == extraField.Id && ef.UnitId == unitId);

        // If a field already exists
        if (extraF != null)
        {
            // A DTO with no category yields null, so removing the category from a categorized
            // field counts as a change.
            bool IsCategoryChanged = extraF.CategoryId != extraField.Category?.Id;

            // Un câmp mutat în altă categorie sau care nu mai e numeric nu poate rămâne sursă a unei sume.
            if (IsCategoryChanged
                || extraField.TypeCode is not ((int)ExtraFieldTypeCode.Integer or (int)ExtraFieldTypeCode.Decimal))
            {
                // This runs before any value is touched. If the field is still summed elsewhere,
                // the update stops with nothing changed in the context.
                await EnsureNotSumSourceAsync(extraF.Id, unitId);
            }

            if (IsCategoryChanged)
            {
                // Pentru ca valoarea extraFieldValue sa nu ramana orfana deoarece ii schimbam categoria
                // value's haven't been migrated, so we delete them, as they are no longer needed anyways
                var exists = await _dmsDB.DmsExtraFieldValues.Where(ef => ef.ExtraFieldId == extraF.Id && ef.UnitId == unitId).ToListAsync();
                // The rows are only marked deleted here; they are removed by the SaveChangesAsync
                // at the end, together with the definition change.
                _dmsDB.DmsExtraFieldValues.RemoveRange(exists);
            }
            else if (extraF.TypeCode != extraField.TypeCode)
            {
                // Normalizează valorile existente în tipul nou; ClearIncompatibleValues permite
                // curățarea valorilor care nu mai pot fi convertite.
                var exists = await _dmsDB.DmsExtraFieldValues.Where(ef => ef.ExtraFieldId == extraF.Id && ef.UnitId == unitId).ToListAsync();
                // Conversion runs in two passes. Nothing is written until every value has been
                // tried, so a refused conversion leaves all values intact.
                var converted = new List<(DmsExtraFieldValue Value, string? NewValue, bool Success)>(exists.Count);
                foreach (var value in exists)
                {
                    var currentValue = GetExtraFieldValueAsString(value, extraF.TypeCode);
                    // For example, Integer 42 to Decimal gives "42" and succeeds. Decimal 3.5 to
                    // Integer fails because 3.5 is not a whole number.
                    var success = TryNormalizeExtraFieldValue(currentValue, extraField.TypeCode, out var newValue);
                    if (ExtendedMetadata.IsExtended(extraField.TypeCode))
                    {
                        try
                        {
                            // For extended target types the generic result is replaced. Calculated
                            // values become null because they are recomputed, and any other
                            // extended type takes the canonical text from Normalize.
                            newValue = extraField.TypeCode == (int?)ExtraFieldTypeCode.Calculated
                                ? null
                                : ExtendedMetadata.Normalize(
                                    extraField.TypeCode!.Value, currentValue, extraField.DataSourceProperties);
                            success = true;
                        }
                        catch (ArgumentException)
                        {
                            // An ArgumentException from Normalize marks only this value as
                            // unconvertible and does not stop the loop.
                            success = false;
                        }
                    }
                    converted.Add((value, newValue, success));
                }

                var unsuccessful = converted.Count(value => !value.Success);
                if (unsuccessful > 0 && !extraField.ClearIncompatibleValues)
                {
                    // This is thrown before any value is applied or saved, so the caller can retry
                    // with ClearIncompatibleValues set.
                    throw new ExtraFieldTypeConversionException(unsuccessful);
                }

                foreach (var value in converted)
                {
                    // A failed value is passed as null, which empties every column, so it is
                    // cleared instead of kept in its old type.
                    ApplyConvertedExtraFieldValue(
                        value.Value,
                        value.Success ? value.NewValue : null,
                        extraField.TypeCode);
                }
            }

            // Mapare coloane: schema veche -> schema nouă; coloanele noi cer valori compatibile.
            if (extraF.TypeCode == (int?)ExtraFieldTypeCode.Table
                && extraField.TypeCode == (int?)ExtraFieldTypeCode.Table
                && extraF.DataSourceProperties != extraField.DataSourceProperties)
            {
                // The comparison is plain string inequality, so any textual difference in
                // DataSourceProperties triggers this pass. Each filled table is rewritten to fit
                // the new columns.
                var exists = await _dmsDB.DmsExtraFieldValues
                    .Where(v => v.ExtraFieldId == extraF.Id && v.UnitId == unitId).ToListAsync();
                foreach (var value in exists)
                {
                    try
                    {
                        value.StringValue = ExtendedMetadata.Normalize(
                            (int)ExtraFieldTypeCode.Table, value.StringValue, extraField.DataSourceProperties);
                    }
                    catch (ArgumentException)
                    {
                        // A single incompatible table aborts the whole update. Tables already
                        // rewritten in this loop are tracked but not saved.
                        throw new ArgumentException(
                            "Coloanele noi nu sunt compatibile cu tabelele deja completate. " +
                            "Păstrează coloanele existente sau creează o metadată nouă.");
                    }
                }
            }

            // Update the fields properties
            extraF.Name = extraField.Name;
            // The DTO properties are copied as they come. For Calculated fields the constraints
            // were already nulled at the top.
            extraF.TypeCode = extraField.TypeCode;
            extraF.Required = extraField.Required;
            extraF.CategoryId = extraField.Category?.Id;
            // The list items are stored as one text joined with ';'.
            extraF.ValueList = string.Join(';', extraField.ValueList);
            extraF.FileFolderTab = extraField.FileFolderTab;
            extraF.DisplayOrder = extraField.DisplayOrder;
            extraF.UiTypeCode = extraField.UiTypeCode;
            extraF.DataSourceCode = extraField.DataSourceCode;
            extraF.MinLength = extraField.MinLength;
            extraF.MaxLength = extraField.MaxLength;
            extraF.ValidationType = extraField.ValidationType;
            extraF.Regex = extraField.Regex;
            extraF.DefaultValue = extraField.DefaultValue;
            extraF.DefaultUseCurrentDate = extraField.DefaultUseCurrentDate;
            extraF.DataSourceProperties = extraField.DataSourceProperties;
            extraF.SumEnabled = extraField.SumEnabled;

            // About external api data stuff
            extraF.IsApiDriven = extraField.IsApiDriven;
            extraF.ApiMethod = extraField.ApiMethod;
            extraF.ApiUrl = extraField.ApiUrl;
            extraF.ApiBodyTemplate = extraField.ApiBodyTemplate;
            extraF.ApiHeadersJson = extraField.ApiHeadersJson;
            extraF.ApiResponsePath = extraField.ApiResponsePath;
            extraF.ApiKey = extraField.ApiKey;
            extraF.ApiAutoFillOnLoad = extraField.ApiAutoFillOnLoad;
            extraF.ApiOverwriteExistingValue = extraField.ApiOverwriteExistingValue;

            // Alertare
            extraF.AlertEnabled = extraField.AlertEnabled;
            extraF.AlertDaysBefore = extraField.AlertDaysBefore;
            extraF.AlertChannels = extraField.AlertChannels;

            // A null flag also counts as disabled, so the field's pending alerts are removed then
            // too.
            if (extraField.AlertEnabled != true)
            {
                // Câmpul nu mai e alertabil: curățăm alertele pending rămase
                var pending = await _dmsDB.DmsExtraFieldPendingAlerts
                    .Where(a => a.ExtraFieldId == extraF.Id).ToListAsync();
                _dmsDB.DmsExtraFieldPendingAlerts.RemoveRange(pending);
            }

            // Only the first translation found for the field is renamed.
            var translation = await _dmsDB.DmsExtraFieldsTranslations
                .FirstOrDefaultAsync(t => t.ExtraFieldId == extraF.Id);
            if (translation != null)
                translation.Name = extraField.Name;

            // This saves value deletions, conversions, table rewrites, the new definition and
            // alert removals together.
            await _dmsDB.Instance.SaveChangesAsync();

            // Modificarea unui câmp CALCULATED (formulă/surse/types) -> recalcul pe firmă
            // (bounded by sources + this field, independent of total file count).
            if (extraField.TypeCode == (int)ExtraFieldTypeCode.Calculated)
            {
                // The IDs are the formula sources plus the field itself. For example, sources 5
                // and 7 for field 9 give [5, 7, 9], and the folders are those holding a value for
                // any of them.
                var sourceIds = CalculatedMetadata.SourceIds(extraField.DataSourceProperties).Append(extraField.Id).ToArray();
                var folderIds = await _dmsDB.DmsExtraFieldValues
                    .Where(v => v.UnitId == unitId && sourceIds.Contains(v.ExtraFieldId ?? 0))
                    .Select(v => v.FileFolderId).Distinct().ToListAsync();
                // Only this field is recomputed, once per affected folder. The results are saved
                // by the second SaveChangesAsync.
                foreach (var folderId in folderIds)
                    await CalculatedMetadata.UpdateStoredAsync(_dmsDB, folderId, unitId, new[] { extraField.Id });
                await _dmsDB.Instance.SaveChangesAsync();
            }

            return true;
        }

        // An unknown Id, or one belonging to another unit, returns false; this method inserts no
        // new field.
        return false;
    }
    /// <summary>Refuses to change or delete a field that a Sum field of the unit adds up.</summary>
    private async Task EnsureNotSumSourceAsync(int extraFieldId, int unitId)
    {
        // The candidates are loaded untracked and filtered in memory, because SourceIds has to
        // parse DataSourceProperties.
        var sums = await _dmsDB.DmsExtraFields.AsNoTracking()
            .Where(x => x.UnitId == unitId && x.TypeCode == (int)ExtraFieldTypeCode.Calculated && x.Id != extraFieldId)
            .ToListAsync();
        // Only the first Calculated field that lists this ID is named in the error.
        var sum = sums.FirstOrDefault(x => CalculatedMetadata.SourceIds(x.DataSourceProperties).Contains(extraFieldId));
        if (sum != null)
            throw new ArgumentException($"Metadata este folosită de suma '{sum.Name}'. Scoate-o mai întâi din sumă.");
    }

    /// <summary>The stored value as text, read from the column of its type.</summary>
    private static string? GetExtraFieldValueAsString(DmsExtraFieldValue value, int? typeCode) => typeCode switch
    {
        (int)ExtraFieldTypeCode.Integer => value.IntValue?.ToString(CultureInfo.InvariantCulture),
        (int)ExtraFieldTypeCode.Decimal or (int)ExtraFieldTypeCode.Calculated => value.NumberValue?.ToString(CultureInfo.InvariantCulture),
        (int)ExtraFieldTypeCode.DateTime => value.DateTimeValue?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        (int)ExtraFieldTypeCode.YesNo => value.BooleanValue?.ToString(),
        _ => value.StringValue
    };

    /// <summary>
    /// The text in the canonical form of the type; false when it cannot be read as that type.
    /// An empty value converts to null.
    /// </summary>
    private static bool TryNormalizeExtraFieldValue(string? value, int? typeCode, out string? newValue)
    {
        newValue = null;
        // Empty or whitespace input always succeeds with null, so a blank value never blocks a
        // type change.
        if (string.IsNullOrWhiteSpace(value)) return true;
        var inv = CultureInfo.InvariantCulture;
        switch (typeCode)
        {
            case (int)ExtraFieldTypeCode.Integer:
                // The text is parsed as decimal, so "12.0" becomes "12". A fraction, or a value
                // outside the long range, is rejected before the cast, which therefore cannot
                // overflow.
                if (!decimal.TryParse(value, NumberStyles.Number, inv, out var i) || i != decimal.Truncate(i) || i < long.MinValue || i > long.MaxValue) return false;
                newValue = ((long)i).ToString(inv); return true;
            case (int)ExtraFieldTypeCode.Decimal:
                if (!decimal.TryParse(value, NumberStyles.Number, inv, out var d)) return false;
                newValue = d.ToString(inv); return true;
            case (int)ExtraFieldTypeCode.DateTime:
                // The text is read with invariant culture, and the result keeps only the date
                // part, so any time of day is dropped.
                if (!DateTime.TryParse(value, inv, DateTimeStyles.None, out var date)) return false;
                newValue = date.ToString("yyyy-MM-dd", inv); return true;
            case (int)ExtraFieldTypeCode.YesNo:
                // bool.TryParse ignores case, so "true" and "TRUE" both become "True".
                if (!bool.TryParse(value, out var b)) return false;
                newValue = b.ToString(); return true;
            default:
                // Text-like and extended types keep the text unchanged.
                newValue = value; return true;
        }
    }

    /// <summary>Stores the converted text in the column of the new type and clears the others.</summary>
    private static void ApplyConvertedExtraFieldValue(DmsExtraFieldValue value, string? newValue, int? typeCode)
    {
        var inv = CultureInfo.InvariantCulture;
        // All five columns are cleared first, so no old-type value can linger next to the new one.
        value.StringValue = null; value.IntValue = null; value.NumberValue = null; value.DateTimeValue = null; value.BooleanValue = null;
        if (newValue == null) return;
        switch (typeCode)
        {
            // These parses read back text produced by TryNormalizeExtraFieldValue in invariant
            // culture, so they match its format.
            case (int)ExtraFieldTypeCode.Integer: value.IntValue = long.Parse(newValue, inv); break;
            case (int)ExtraFieldTypeCode.Decimal: value.NumberValue = decimal.Parse(newValue, inv); break;
            case (int)ExtraFieldTypeCode.DateTime: value.DateTimeValue = DateTime.Parse(newValue, inv); break;
            case (int)ExtraFieldTypeCode.YesNo: value.BooleanValue = bool.Parse(newValue); break;
            default: value.StringValue = newValue; break;
        }
    }

    /// <summary>
    /// Refuses a value that breaks the field's rules: required, length, pattern, type; an extended
    /// value is replaced by its canonical form.
    /// </summary>
    private static void ValidateExtraFieldValue(ExtraFieldDTO e)
    {
        if (ExtendedMetadata.IsExtended(e.TypeCode))
        {
            // For extended types Normalize alone checks the value, including whether it is
            // required, and the canonical form replaces the DTO value.
            e.Value = ExtendedMetadata.Normalize(e.TypeCode!.Value, e.Value, e.DataSourceProperties, e.Required ?? false);
            return;
        }
        if (string.IsNullOrWhiteSpace(e.Value))
        {
            // An empty value is rejected only when Required is true; otherwise it is accepted
            // without further checks.
            if (e.Required == true) throw new ArgumentException($"Metadata '{e.Name}' este obligatorie.");
            return;
        }
        // Unset bounds compare as false, so they never reject. For example, with MinLength 3 the
        // value "ab" fails because 3 > 2.
        if (e.MinLength > e.Value.Length || e.MaxLength < e.Value.Length)
            throw new ArgumentException($"Lungimea valorii metadatei '{e.Name}' nu este permisă.");
        if (!string.IsNullOrEmpty(e.Regex) && !System.Text.RegularExpressions.Regex.IsMatch(e.Value, e.Regex))
            throw new ArgumentException(e.MatchErrorMessage ?? $"Valoarea metadatei '{e.Name}' nu are formatul cerut.");
        // The type check runs last and discards the canonical text, so e.Value keeps the caller's
        // form.
        if (!TryNormalizeExtraFieldValue(e.Value, e.TypeCode, out _))
            throw new ArgumentException($"Valoarea '{e.Value}' nu corespunde tipului metadatei '{e.Name}'.");
    }
}
