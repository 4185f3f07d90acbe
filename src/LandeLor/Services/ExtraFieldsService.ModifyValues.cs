/*
 * Saves custom metadata values for one file or folder within a unit, accepting either of two DTO
 * shapes. Each overload walks its list, skips any field whose stored descriptor has type code 9,
 * and refreshes extended-type settings from the descriptor. It then updates the tracked value row
 * or stages a new one, writing the parsed value into the typed column chosen by the type code.
 * Date values also go through UpdatePendingAlertAsync, which stages or moves the field's pending
 * alert. The loop never saves; CalculatedMetadata.UpdateStoredAsync runs on the same context
 * afterwards, and one SaveChangesAsync commits what was staged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Returns true only after the save succeeds; every failure surfaces as a wrapped
        /// exception, never as false. A value row is identified by the file/folder id, field id and
        /// unit id together, and the unit id also scopes the descriptor lookup.
        /// </summary>
        public async Task<bool> ModifyExtraFieldsValues(int filesFolderId, List<ExtraFieldDTO> extraList, int unitId)
        {
            try
            {
                foreach (var e in extraList)
                {
                    // Per-field try, so the wrapping message names the ExtraFieldId and TypeCode
                    // that failed. It still aborts the whole call, so fields handled earlier in
                    // the list are not saved by this call either.
                    try
                    {
                        // Module-calculated custom properties are computed and saved on the server after
                        // the descriptors are updated; never let a browser-provided value override them.
                        var calculatedField = await _dmsDB.DmsExtraFields
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Id == e.Id && x.UnitId == unitId);

                        // The null-conditional yields null, not 9, when no descriptor matches this
                        // unit. Such fields are not skipped and continue with the TypeCode the
                        // client sent.
                        if (calculatedField?.TypeCode == 9)
                            continue;

                        // Refresh extended metadata from the authoritative descriptor before validation/save.
                        if (calculatedField != null && ExtendedMetadata.IsExtended(calculatedField.TypeCode))
                        {
                            // The switch below dispatches on e.TypeCode, so for extended types the
                            // stored code replaces the client's. Non-extended types keep the code
                            // from the request.
                            e.TypeCode = calculatedField.TypeCode;
                            e.DataSourceProperties = calculatedField.DataSourceProperties;
                            e.Required = calculatedField.Required;
                            // For extended types this validation runs before the empty-value
                            // branches below, so it also sees empty values.
                            ValidateExtraFieldValue(e);
                        }

                        // Tracked query (no AsNoTracking), so assignments to existingValue below
                        // are picked up by the final save.
                        var existingValue = await _dmsDB.DmsExtraFieldValues
                            .FirstOrDefaultAsync(ex => ex.FileFolderId == filesFolderId &&
                                                      ex.ExtraFieldId == e.Id &&
                                                      ex.UnitId == unitId);

                        if (existingValue != null)
                        {
                            // If Value is empty, delete the metadata and the pending alert (if exists)
                            if (string.IsNullOrEmpty(e.Value))
                            {
                                // An empty or null value removes the whole row rather than
                                // blanking a column. The removal is only staged until the save at
                                // the end.
                                _dmsDB.DmsExtraFieldValues.Remove(existingValue);
                                // The alert is matched by field and file/folder only, without the
                                // unit id.
                                var pending = await _dmsDB.DmsExtraFieldPendingAlerts
                                    .FirstOrDefaultAsync(a => a.ExtraFieldId == e.Id && a.FileFolderId == filesFolderId);
                                if (pending != null)
                                    _dmsDB.DmsExtraFieldPendingAlerts.Remove(pending);
                            }
                            else
                            {
                                // Validation happens before parsing. The parsers below use
                                // TryParse, so a value that fails to parse leaves that typed
                                // column as it was instead of throwing.
                                ValidateExtraFieldValue(e);
                                // Each code writes one typed column; the other columns of the row
                                // are not cleared. Any code not listed writes nothing and leaves
                                // the row unchanged.
                                switch (e.TypeCode)
                                {
                                    case 1: // Text
                                    case 10: // Name
                                    case 11: // ComboBox
                                        existingValue.StringValue = e.Value;
                                        break;
                                    case 2: // Integer
                                        // Integer parsing uses the current culture and no decimal
                                        // point. "12" stores 12, while "12.0" fails and the column
                                        // keeps its old value.
                                        if (long.TryParse(e.Value, out long intVal)) existingValue.IntValue = intVal;
                                        break;
                                    case 3: // Float
                                    case 9: // ModuleCalculated
                                        // NumberStyles.Any with the invariant culture takes a dot
                                        // as the decimal separator and commas as group separators.
                                        // For example, "1,234.5" stores 1234.5.
                                        if (decimal.TryParse(e.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal floatVal))
                                            existingValue.NumberValue = floatVal;
                                        break;
                                    case 4: // DateTime
                                        // Only the exact yyyy-MM-dd form is accepted; any time
                                        // part makes the parse fail and nothing is written.
                                        if (DateTime.TryParseExact(e.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateVal))
                                        {
                                            // The parsed value has Kind Unspecified. It is rebuilt
                                            // as midnight UTC with the same year, month and day,
                                            // not converted, so the stored calendar day cannot
                                            // shift with the server's time zone.
                                            var dateUtc = new DateTime(dateVal.Year, dateVal.Month, dateVal.Day, 0, 0, 0, DateTimeKind.Utc);
                                            existingValue.DateTimeValue = dateUtc;
                                            // If a pending alert for this ExtraField exists, update its TimeExecution
                                            await UpdatePendingAlertAsync(e.Id, filesFolderId, unitId, dateUtc);
                                        }
                                        break;
                                    case 5: // File
                                        existingValue.StringValue = e.Value;
                                        break;
                                    case 6: // YesNo
                                        // bool.TryParse accepts only "true" or "false", in any
                                        // letter case. Values such as "1" or "yes" leave the
                                        // column unchanged.
                                        if (bool.TryParse(e.Value, out bool boolVal)) existingValue.BooleanValue = boolVal;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // If Value is empty, do NOT create new metadata
                            if (string.IsNullOrEmpty(e.Value))
                                continue;
                            // A new row is created only for a non-empty value, and the value is
                            // validated before the row is built.
                            ValidateExtraFieldValue(e);
                            var newValue = new DmsExtraFieldValue
                            {
                                UnitId = unitId,
                                ExtraFieldId = e.Id,
                                FileFolderId = filesFolderId
                            };
                            switch (e.TypeCode)
                            {
                                case 1: // Text
                                case 10: // Name
                                case 11: // ComboBox
                                    newValue.StringValue = e.Value;
                                    break;
                                case 2: // Integer
                                    if (long.TryParse(e.Value, out long intVal)) newValue.IntValue = intVal;
                                    break;
                                case 3: // Float
                                case 9: // ModuleCalculated
                                    if (decimal.TryParse(e.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal floatVal))
                                        newValue.NumberValue = floatVal;
                                    break;
                                case 4: // DateTime
                                    if (DateTime.TryParseExact(e.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateVal))
                                    {
                                        var dateUtc = new DateTime(dateVal.Year, dateVal.Month, dateVal.Day, 0, 0, 0, DateTimeKind.Utc);
                                        newValue.DateTimeValue = dateUtc;
                                        // If a pending alert for this ExtraField exists, update its TimeExecution
                                        await UpdatePendingAlertAsync(e.Id, filesFolderId, unitId, dateUtc);
                                    }
                                    break;
                                case 5: // File
                                    newValue.StringValue = e.Value;
                                    break;
                                case 6: // YesNo
                                    if (bool.TryParse(e.Value, out bool boolVal)) newValue.BooleanValue = boolVal;
                                    break;
                            }
                            // Staged insert. Its typed column stays empty if the parser above
                            // rejected the value.
                            _dmsDB.DmsExtraFieldValues.Add(newValue);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The outer catch wraps this exception again, so the final message nests
                        // the per-field context inside the general one.
                        throw new Exception($"ModifyExtraFieldsValues: eroare la procesarea metadatelor. FileFolderId={filesFolderId}, UnitId={unitId}, ExtraFieldId={e?.Id}, TypeCode={e?.TypeCode}. Message: {ex.Message}. InnerException: {ex.InnerException?.Message}", ex);
                    }
                }
                try
                {
                    // All Ids from the input are passed, including those skipped in the loop. The
                    // call runs before the save, on the same context that holds the staged
                    // changes.
                    await CalculatedMetadata.UpdateStoredAsync(_dmsDB, filesFolderId, unitId, extraList.Select(x => x.Id));
                    // The save goes through _dmsDB.Instance here, while the workflow overload
                    // calls SaveChangesAsync on _dmsDB directly.
                    await _dmsDB.Instance.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    throw new Exception($"ModifyExtraFieldsValues: eroare la SaveChangesAsync. FileFolderId={filesFolderId}, UnitId={unitId}. Message: {ex.Message}. InnerException: {ex.InnerException?.Message}", ex);
                }
                // Reached only if the save did not throw.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"ModifyExtraFieldsValues: eroare la salvarea metadatelor. FileFolderId={filesFolderId}, UnitId={unitId}. Message: {ex.Message}. InnerException: {ex.InnerException?.Message}", ex);
            }
        }

        /// <summary>
        /// Workflow variant of the same flow, with these differences. The type code is read from
        /// ExtraFieldTypeCode, and validation runs only for extended types. Empty values are
        /// neither deleted nor skipped, and code 9 is in the string group of the switch.
        /// </summary>
        public async Task<bool> ModifyExtraFieldsValues(int fileFolderId, List<ExtraFieldWorkflowDTO> extraFieldsList, int unitId)
        {
            try
            {
                foreach (var f in extraFieldsList)
                {
                    // Tracked, so changes to existingValue are saved by the final
                    // SaveChangesAsync.
                    var existingValue = await _dmsDB.DmsExtraFieldValues
                        .FirstOrDefaultAsync(ex => ex.FileFolderId == fileFolderId &&
                                                  ex.ExtraFieldId == f.Id &&
                                                  ex.UnitId == unitId);

                    // Unlike the other overload, the descriptor is loaded with tracking here.
                    var extraFieldDef = await _dmsDB.DmsExtraFields
                        .FirstOrDefaultAsync(ef => ef.Id == f.Id && ef.UnitId == unitId);

                    // Module-calculated custom properties are computed and stored server-side by
                    // CalculatedMetadata.UpdateStoredAsync — never trust browser-provided values.
                    if (extraFieldDef?.TypeCode == 9)
                        continue;

                    // Refresh extended metadata from the authoritative descriptor before saving.
                    if (extraFieldDef != null && ExtendedMetadata.IsExtended(extraFieldDef.TypeCode))
                    {
                        f.ExtraFieldTypeCode = extraFieldDef.TypeCode;
                        f.DataSourceProperties = extraFieldDef.DataSourceProperties;
                        f.IsRequired = extraFieldDef.Required;
                        // ValidateExtraFieldValue takes an ExtraFieldDTO, so one is built from the
                        // descriptor's settings and the workflow value.
                        ValidateExtraFieldValue(new ExtraFieldDTO
                        {
                            Id = f.Id,
                            TypeCode = extraFieldDef.TypeCode,
                            DataSourceProperties = extraFieldDef.DataSourceProperties,
                            Required = extraFieldDef.Required,
                            UnitId = unitId,
                            Value = f.Value
                        });
                    }

                    // Null or empty values get no special case here. String codes store them as
                    // they are, while the numeric, date and boolean parsers fail and leave the
                    // column unchanged.
                    if (existingValue != null)
                    {
                        // Codes 9, 10 and 11 share the string column with Text and File. Any
                        // unlisted code writes nothing.
                        switch (f.ExtraFieldTypeCode)
                        {
                            case 1: // Text
                                existingValue.StringValue = f.Value;
                                break;
                            case 2: // Integer
                                if (long.TryParse(f.Value, out long intVal))
                                    existingValue.IntValue = intVal;
                                break;
                            case 3: // Float
                                if (decimal.TryParse(f.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal floatVal))
                                    existingValue.NumberValue = floatVal;
                                break;
                            case 4: // DateTime
                                if (DateTime.TryParseExact(f.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateVal))
                                {
                                    var dateUtc = new DateTime(dateVal.Year, dateVal.Month, dateVal.Day, 0, 0, 0, DateTimeKind.Utc);
                                    existingValue.DateTimeValue = dateUtc;
                                    // If a pending alert for this ExtraField exists, update its TimeExecution
                                    await UpdatePendingAlertAsync(f.Id, fileFolderId, unitId, dateUtc);
                                }
                                break;
                            case 5: // File
                                existingValue.StringValue = f.Value;
                                break;
                            case 6: // YesNo
                                if (bool.TryParse(f.Value, out bool boolVal))
                                    existingValue.BooleanValue = boolVal;
                                break;
                            case 9: // ModuleCalculated
                            case 10: // Name
                            case 11: // ComboBox
                                existingValue.StringValue = f.Value;
                                break;
                        }
                    }
                    else
                    {
                        // A row is staged even when Value is empty. For numeric, date and boolean
                        // codes it then carries only its key columns.
                        var newValue = new DmsExtraFieldValue
                        {
                            UnitId = unitId,
                            ExtraFieldId = f.Id,
                            FileFolderId = fileFolderId
                        };
                        switch (f.ExtraFieldTypeCode)
                        {
                            case 1: // Text
                                newValue.StringValue = f.Value;
                                break;
                            case 2: // Integer
                                if (long.TryParse(f.Value, out long intVal))
                                    newValue.IntValue = intVal;
                                break;
                            case 3: // Float
                                if (decimal.TryParse(f.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal floatVal))
                                    newValue.NumberValue = floatVal;
                                break;
                            case 4: // DateTime
                                if (DateTime.TryParseExact(f.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateVal))
                                {
                                    var dateUtc = new DateTime(dateVal.Year, dateVal.Month, dateVal.Day, 0, 0, 0, DateTimeKind.Utc);
                                    newValue.DateTimeValue = dateUtc;
                                    // If a pending alert for this ExtraField exists, update its TimeExecution
                                    await UpdatePendingAlertAsync(f.Id, fileFolderId, unitId, dateUtc);
                                }
                                break;
                            case 5: // File
                                newValue.StringValue = f.Value;
                                break;
                            case 6: // YesNo
                                if (bool.TryParse(f.Value, out bool boolVal))
                                    newValue.BooleanValue = boolVal;
                                break;
                            case 9: // ModuleCalculated
                            case 10: // Name
                            case 11: // ComboBox
                                newValue.StringValue = f.Value;
                                break;
                        }
                        _dmsDB.DmsExtraFieldValues.Add(newValue);
                    }
                }
                // Sum fields are recalculated from the staged values, then everything staged in the
                // loop is committed in one save.
                await CalculatedMetadata.UpdateStoredAsync(_dmsDB, fileFolderId, unitId, extraFieldsList.Select(x => x.Id));
                // One save commits the updates, the inserts and any alert changes staged in the
                // loop.
                await _dmsDB.SaveChangesAsync();
                return true;
            }
            catch (Exception e)
            {
                // Only one wrapping level here, so the message has no per-field id or type code.
                throw new Exception($"ModifyExtraFieldsValues: eroare la salvarea metadatelor. FileFolderId={fileFolderId}, UnitId={unitId}. Message: {e.Message}. InnerException: {e.InnerException?.Message}", e);
            }
        }
        /// <summary>
        /// Sets the pending alert of a date value to the due date less the field's lead days; an
        /// alert-enabled field without one gets it.
        /// </summary>
        private async Task UpdatePendingAlertAsync(int extraFieldId, int fileFolderId, int unitId, DateTime dueDate)
        {
            // Re-reads the descriptor untracked. If AlertEnabled is null or false, the method
            // returns and any existing alert keeps its old date.
            var field = await _dmsDB.DmsExtraFields.AsNoTracking().FirstOrDefaultAsync(x => x.Id == extraFieldId && x.UnitId == unitId);
            if (field?.AlertEnabled != true) return;
            // Found by field and file/folder only, so an alert row is shared regardless of unit.
            var pending = await _dmsDB.DmsExtraFieldPendingAlerts.FirstOrDefaultAsync(a => a.ExtraFieldId == extraFieldId && a.FileFolderId == fileFolderId);
            if (pending == null)
                _dmsDB.DmsExtraFieldPendingAlerts.Add(pending = new DmsExtraFieldPendingAlert { UnitId = unitId, ExtraFieldId = extraFieldId, FileFolderId = fileFolderId, Channels = field.AlertChannels });
            // .Date drops any time part and keeps the Kind, and missing lead days count as 0. With
            // AlertDaysBefore of 3, the alert date is three days before the due date.
            pending.AlertDate = dueDate.Date.AddDays(-(field.AlertDaysBefore ?? 0));
            // Only staged here; the calling overload's SaveChangesAsync persists it.
            pending.UpdatedAt = DateTime.UtcNow;
        }
    }
}
