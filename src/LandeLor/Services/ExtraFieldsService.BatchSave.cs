/*
 * Saves and reads custom metadata for file folders through the _dmsDB context: field definitions
 * (DmsExtraField) and each folder's values for them (DmsExtraFieldValue). The batch save methods
 * stage every change on the context first: definitions, values, pending alerts, history rows and
 * audit logs. Each then commits them with a single SaveChangesAsync at its end, so an exception
 * thrown partway writes nothing. The read methods map definitions and values to ExtraFieldDTO
 * lists, sorted by DisplayOrder with unordered fields last. Private helpers pick the next
 * DisplayOrder and AdvancedFilterOrder, switch table columns on for a category, describe a field
 * for the audit log and total a field's numeric values.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOPelrelin.Authenticator.Client;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Obtiene el próximo valor disponible para DisplayOrder de una unidad.
        /// </summary>
        private async Task<int> GetNextDisplayOrderAsync(int unitId, int categoryId)
        {
            // Reads the highest stored DisplayOrder for this unit and category, skipping rows
            // without one; FirstOrDefaultAsync yields null when no such row exists.
            var maxOrder = await _dmsDB.DmsExtraFields
                .Where(e => e.UnitId == unitId && e.CategoryId == categoryId && e.DisplayOrder != null)
                .OrderByDescending(e => e.DisplayOrder)
                .Select(e => e.DisplayOrder)
                .FirstOrDefaultAsync();

            // Fields added earlier in the same batch are not saved yet, so the tracked ones count too.
            var pendingMaxOrder = _dmsDB.DmsExtraFields.Local
                .Where(e => e.UnitId == unitId && e.CategoryId == categoryId)
                .Max(e => e.DisplayOrder);

            // When no field has an order yet, both maxima are null and numbering starts at 1; with
            // a current maximum of 4 the next value is 5.
            return Math.Max(maxOrder ?? 0, pendingMaxOrder ?? 0) + 1;
        }

        /// <summary>
        /// The overload for fields with no category. It reads only saved rows, not entities tracked
        /// but not yet saved: with a stored maximum of 7 it returns 8, and with none it returns 1.
        /// </summary>
        private async Task<int> GetNextDisplayOrderAsync(int unitId)
        {
            var result = await _dmsDB.DmsExtraFields
                .Where(e => e.UnitId == unitId && e.CategoryId == null && e.DisplayOrder != null)
                .OrderByDescending(e => e.DisplayOrder)
                .Select(e => e.DisplayOrder)
                .FirstOrDefaultAsync();

            // A null maximum (no ordered field) counts as 0, so the first number handed out is 1.
            return (result ?? 0) + 1;
        }


        // ✅ Guardar extras por lote (Create / Update)
        public async Task<bool> SaveExtraFieldForBatchAsync(int filesFolderId, List<ExtraFieldDTO> extraList, int unitId)
        {
            // Check if bacth have alerts
            var hasAlerts = extraList.Any(x => x.NewAlertConfigurationDateValue != null);

            // Check if alerts are disabled at the unit
            if (hasAlerts)
            {
                // The unit-feature check runs only when at least one item carries an alert date. A
                // unit without the enabled alerts feature gets an exception before anything is
                // staged.
                if (!await _dmsDB.DmsUnitActivatedSpecialFeatures.AnyAsync(x => x.FeatureName == LandeLor.Config.FeaturesNames.EXTRA_FIELDS_WITH_ALERTS && x.IsEnabled && x.UnitId == unitId))
                {
                    // The unit is loaded only so its name can appear in the error; a missing unit
                    // gets its own message instead.
                    SyviTecDB.Models.ContextGeneral.DmsUnit? unit = await _dmsDB.DmsUnits.FirstOrDefaultAsync(x => x.Id == unitId);
                    if (unit == null)
                    {
                        // Aborts the whole batch; nothing has been added to the context yet.
                        throw new Exception($"The unit with id {unitId} was not found");
                    }
                    throw new Exception($"Unit {unit.Name} does not have enabled the alert configuration for extra fields");
                }
            }

            // Set advanced search if the batch have extra fields with advanced search configuration
            if (extraList.Exists(x =>
                    x.ShowInAdvancedSearch ||
                    x.ShowAsColumnInTable))
            {
                // Reads the folder's category; the result is null when the folder does not exist
                // or has no category, and the column fill-in is then skipped.
                int? categoryId = await _dmsDB.DmsFilesFolders
                    .Where(x => x.Id == filesFolderId)
                    .Select(x => x.CategoryId)
                    .FirstOrDefaultAsync();

                if (categoryId != null)
                {
                    // The column changes are only staged here; they reach the database with the
                    // SaveChangesAsync at the end of this method.
                    await SetCategoryFilterOptions((int)categoryId);
                }
            }

            // Loads the folder's current values keyed by field id, with their definitions.
            // ToDictionaryAsync throws on a duplicate key, so two values for the same field in one
            // folder make this call fail.
            var existingFields = await _dmsDB.DmsExtraFieldValues
                .Include(x => x.ExtraField)
                .Where(x => x.FileFolderId == filesFolderId)
                .ToDictionaryAsync(x => x.ExtraFieldId, x => x);

            // Fetched once for the whole batch; when it is null, every history row gets a null
            // ChangedByUserId.
            var currentUser = await PELVAVIOAuthClient.GetCurrentUserAsync();

            foreach (var item in extraList)
            {
                // A null ExtraFieldId is looked up as 0, so it falls through to the create branch
                // unless some value has field id 0.
                if (existingFields.TryGetValue(item.ExtraFieldId ?? 0, out var existing))
                {
                    // === EDITAR existente ===
                    var extra = await _dmsDB.DmsExtraFields.FirstOrDefaultAsync(x => x.Id == existing.ExtraFieldId);
                    // Loaded again from the context; a missing definition throws and the batch is
                    // lost, because nothing has been saved yet.
                    if (extra == null)
                        throw new InvalidOperationException($"The metadata field {existing.ExtraFieldId} was not found");

                    // Validar que el valor realmente haya cambiado (name + type + value)
                    bool valueChanged =
                        extra.Name != item.Name ||
                        extra.TypeCode != item.TypeId ||
                        existing.StringValue != item.Value;

                    // Taken before StringValue is overwritten below, because the "before" history
                    // row needs the old text.
                    var valueBefore = existing.StringValue;

                    // Editar el campo no genera historial
                    extra.Name = item.Name;
                    // This rewrites the shared definition, so the new name, type and options show
                    // for every folder that uses this field, not just this one. CategoryId and
                    // DisplayOrder are left as they were.
                    extra.TypeCode = item.TypeId;
                    extra.SelectJsonData = item.SelectJsonData;
                    extra.ShowInAdvancedSearch = item.ShowInAdvancedSearch;
                    extra.ShowAsColumnInTable = item.ShowAsColumnInTable;
                    extra.AdvancedFilterOrder = item.AdvancedFilterOrder;

                    // Relinks the value to the definition just edited; both entities are tracked,
                    // so both edits are saved together.
                    existing.ExtraField = extra;
                    existing.StringValue = item.Value;
                    existing.UpdatedAt = DateTime.UtcNow;
                    // Without a new alert date, an existing value gets only its text and
                    // definition updated: no history row and no alert change.
                    if (item.NewAlertConfigurationDateValue != null)
                    {
                        // Guardar la DmsExtraFieldPendingAlert
                        DmsExtraFieldPendingAlert? newPendingAlert = new DmsExtraFieldPendingAlert()
                        {
                            ExtraFieldValueId = existing.Id,
                            IsDismissed = false
                        };
                        // Stages a fresh pending alert for this value, not dismissed.
                        await _dmsDB.DmsExtraFieldPendingAlerts.AddAsync(newPendingAlert);

                        // Guardar el DmsExtraFieldValueMetadataHistory
                        DmsExtraFieldValueMetadataHistory history = new DmsExtraFieldValueMetadataHistory()
                        {
                            ExtraFieldValueId = existing.Id,
                            ChangedByUserId = currentUser?.Id,
                            ValueBefore = valueBefore,
                            AlertConfigurationDateValueBefore = existing.AlertConfigurationDateValue,
                            AlertConfigurationDateUnitBefore = existing.AlertConfigurationDateUnit,
                            AlertConfigurationWarningBeforeOffsetValueBefore = existing.AlertConfigurationWarningBeforeOffsetValue,
                            AlertConfigurationWarningBeforeOffsetUnitBefore = existing.AlertConfigurationWarningBeforeOffsetUnit,
                        };

                        // When name, type and value are all unchanged, the value's earlier pending
                        // alerts are dismissed. The query runs against the database, so the alert
                        // staged just above is not in the list and stays active.
                        if (!valueChanged)
                        {
                            // Reset DmsExtraFieldPendingAlert entries
                            List<DmsExtraFieldPendingAlert>? pendingAlerts = await _dmsDB.DmsExtraFieldPendingAlerts
                                .Where(x => x.ExtraFieldValueId == existing.Id)
                                .ToListAsync();
                            foreach (DmsExtraFieldPendingAlert pendingAlert in pendingAlerts)
                            {
                                // Only the flag changes; the entities are tracked, so the save at
                                // the end writes it.
                                pendingAlert.IsDismissed = true;
                            }
                        }

                        // Guardar el nuevo DmsExtraFieldValueMetadataHistory
                        DmsExtraFieldValueMetadataHistory newHistory = new DmsExtraFieldValueMetadataHistory()
                        {
                            ExtraFieldValueId = existing.Id,
                            ChangedByUserId = currentUser?.Id,
                            ValueAfter = item.Value,
                            AlertConfigurationDateValueAfter = (DateTime)item.NewAlertConfigurationDateValue,
                            AlertConfigurationDateUnitAfter = item.NewAlertConfigurationDateUnit,
                            AlertConfigurationWarningBeforeOffsetValueAfter = item.NewAlertConfigurationWarningBeforeOffsetValue,
                            AlertConfigurationWarningBeforeOffsetUnitAfter = item.NewAlertConfigurationWarningBeforeOffsetUnit,
                        };

                        // Update DmsExtraFieldValue
                        existing.AlertConfigurationDateValue = item.NewAlertConfigurationDateValue;
                        // The "before" row above has already copied the old alert settings, so
                        // overwriting them here loses nothing.
                        existing.AlertConfigurationDateUnit = item.NewAlertConfigurationDateUnit;
                        existing.AlertConfigurationWarningBeforeOffsetValue = item.NewAlertConfigurationWarningBeforeOffsetValue;
                        existing.AlertConfigurationWarningBeforeOffsetUnit = item.NewAlertConfigurationWarningBeforeOffsetUnit;

                        // Guardar el DmsExtraFieldValueMetadataHistory
                        await _dmsDB.DmsExtraFieldValueMetadataHistories.AddAsync(history);
                        // Each alert change therefore produces two history rows: one with the old
                        // value and alert settings, one with the new ones.
                        await _dmsDB.DmsExtraFieldValueMetadataHistories.AddAsync(newHistory);
                    }
                }
                else
                {
                    // === CREAR nuevo ===
                    DmsExtraFieldValue? newAlert = null;
                    // newAlert is never saved; it only marks that an alert date was sent, which
                    // decides whether the history row below is written.
                    if (item.NewAlertConfigurationDateValue != null)
                    {
                        newAlert = new DmsExtraFieldValue
                        {
                            AlertConfigurationDateValue = (DateTime)item.NewAlertConfigurationDateValue,
                            AlertConfigurationDateUnit = item.NewAlertConfigurationDateUnit,
                            AlertConfigurationWarningBeforeOffsetValue = item.NewAlertConfigurationWarningBeforeOffsetValue,
                            AlertConfigurationWarningBeforeOffsetUnit = item.NewAlertConfigurationWarningBeforeOffsetUnit
                        };
                    }

                    // A value with no match among the folder's existing values is linked to the unit's
                    // field it names; only when there is none is a new field definition created as
                    // well. That definition has no CategoryId and no DisplayOrder.
                    var newField = new DmsExtraFieldValue
                    {
                        UnitId = unitId,
                        FileFolderId = filesFolderId,
                        ExtraField = await _dmsDB.DmsExtraFields.FirstOrDefaultAsync(x => x.Id == item.ExtraFieldId && x.UnitId == unitId) ?? new DmsExtraField
                        {
                            UnitId = unitId,
                            Name = item.Name,
                            TypeCode = item.TypeId,
                            SelectJsonData = item.SelectJsonData,
                            ShowInAdvancedSearch = item.ShowInAdvancedSearch,
                            ShowAsColumnInTable = item.ShowAsColumnInTable,
                            AdvancedFilterOrder = item.AdvancedFilterOrder
                        },
                        StringValue = item.Value,
                        UpdatedAt = DateTime.UtcNow,
                        AlertConfigurationDateValue = item.NewAlertConfigurationDateValue,
                        AlertConfigurationDateUnit = item.NewAlertConfigurationDateUnit,
                        AlertConfigurationWarningBeforeOffsetValue = item.NewAlertConfigurationWarningBeforeOffsetValue,
                        AlertConfigurationWarningBeforeOffsetUnit = item.NewAlertConfigurationWarningBeforeOffsetUnit
                    };

                    // Adding the value also inserts a newly built definition through the
                    // ExtraField navigation, in the same save.
                    await _dmsDB.DmsExtraFieldValues.AddAsync(newField);

                    // Create DmsExtraFieldValueMetadataHistory with empty values
                    if (newAlert != null)
                    {
                        // The history row points at the unsaved value by navigation, so its key is
                        // filled in when both are inserted. A null value is stored as an empty
                        // string.
                        DmsExtraFieldValueMetadataHistory history = new DmsExtraFieldValueMetadataHistory()
                        {
                            ExtraFieldValue = newField,
                            ChangedByUserId = currentUser?.Id,
                            ValueAfter = item.Value ?? "",
                            AlertConfigurationDateValueAfter = (DateTime)item.NewAlertConfigurationDateValue,
                            AlertConfigurationDateUnitAfter = item.NewAlertConfigurationDateUnit,
                            AlertConfigurationWarningBeforeOffsetValueAfter = item.NewAlertConfigurationWarningBeforeOffsetValue,
                            AlertConfigurationWarningBeforeOffsetUnitAfter = item.NewAlertConfigurationWarningBeforeOffsetUnit,
                        };
                        await _dmsDB.DmsExtraFieldValueMetadataHistories.AddAsync(history);
                    }
                }
            }

            // One save for all staged edits, alerts, histories and column changes; a database
            // error here leaves none of them written.
            await _dmsDB.SaveChangesAsync();
            // Every failure surfaces as an exception, so the result is true whenever the method
            // returns.
            return true;
        }

        // ✅ Guardar extras por lote (Create)
        /// <summary>
        /// ✅ Guarda extras por lote (Create). 
        /// Crea los campos y genera su primer registro en el historial.
        /// </summary>
        public async Task<bool> SaveExtraFieldForCreateBatchAsync(List<ExtraFieldDTO> extraList, int unitId, int categoryId)
        {
            // Unlike the other batch savers, this one does not check the unit's alerts feature
            // before storing alert settings.
            var currentUser = await PELVAVIOAuthClient.GetCurrentUserAsync();

            foreach (var item in extraList)
            {
                // Items without an order get one here, and the DTO itself is changed. Each created
                // definition is tracked once it is added at the end of the loop, so the next
                // lookup sees it in Local. With a stored maximum of 4, three unordered items get
                // 5, 6 and 7. An item that arrives with an order keeps it, even if another field
                // already uses that number.
                if (item.DisplayOrder == null)
                {
                    item.DisplayOrder = await GetNextDisplayOrderAsync(unitId, categoryId);
                }

                // Used only as a marker that an alert date was sent; this object is never added to
                // the context.
                DmsExtraFieldValue? newAlert = null;
                if (item.NewAlertConfigurationDateValue != null)
                {
                    newAlert = new DmsExtraFieldValue
                    {
                        AlertConfigurationDateValue = (DateTime)item.NewAlertConfigurationDateValue,
                        AlertConfigurationDateUnit = item.NewAlertConfigurationDateUnit,
                        AlertConfigurationWarningBeforeOffsetValue = item.NewAlertConfigurationWarningBeforeOffsetValue,
                        AlertConfigurationWarningBeforeOffsetUnit = item.NewAlertConfigurationWarningBeforeOffsetUnit
                    };
                }

                // Every item creates a brand-new definition in the given unit and category. The
                // value built here has no FileFolderId or UnitId set.
                var newField = new DmsExtraFieldValue
                {
                    ExtraField = new DmsExtraField
                    {
                        UnitId = unitId,
                        CategoryId = categoryId,
                        Name = item.Name,
                        TypeCode = item.TypeId,
                        SelectJsonData = item.SelectJsonData,
                        ShowInAdvancedSearch = item.ShowInAdvancedSearch,
                        ShowAsColumnInTable = item.ShowAsColumnInTable,
                        AdvancedFilterOrder = item.AdvancedFilterOrder,
                        DisplayOrder = item.DisplayOrder
                    },
                    StringValue = item.Value,
                    UpdatedAt = DateTime.UtcNow,
                    AlertConfigurationDateValue = item.NewAlertConfigurationDateValue,
                    AlertConfigurationDateUnit = item.NewAlertConfigurationDateUnit,
                    AlertConfigurationWarningBeforeOffsetValue = item.NewAlertConfigurationWarningBeforeOffsetValue,
                    AlertConfigurationWarningBeforeOffsetUnit = item.NewAlertConfigurationWarningBeforeOffsetUnit
                };

                // Create DmsExtraFieldValueMetadataHistory with empty values
                if (newAlert != null)
                {
                    // Written only for items with an alert date; it records the value and alert
                    // settings as the "after" state.
                    DmsExtraFieldValueMetadataHistory history = new DmsExtraFieldValueMetadataHistory()
                    {
                        ExtraFieldValue = newField,
                        ChangedByUserId = currentUser?.Id,
                        ValueAfter = item.Value ?? "",
                        AlertConfigurationDateValueAfter = (DateTime)item.NewAlertConfigurationDateValue,
                        AlertConfigurationDateUnitAfter = item.NewAlertConfigurationDateUnit,
                        AlertConfigurationWarningBeforeOffsetValueAfter = item.NewAlertConfigurationWarningBeforeOffsetValue,
                        AlertConfigurationWarningBeforeOffsetUnitAfter = item.NewAlertConfigurationWarningBeforeOffsetUnit,
                    };
                    await _dmsDB.DmsExtraFieldValueMetadataHistories.AddAsync(history);
                }

                // EntityId is read before SaveChangesAsync, so it holds whatever Id the unsaved
                // definition has, not the generated one. The DmsExtraField navigation carries the
                // actual link. int.Parse throws when the user's Id is not an integer string, and
                // that aborts the batch.
                var auditLog = new AuditLog
                {
                    DmsExtraField = newField.ExtraField,
                    UserId = currentUser != null ? int.Parse(currentUser.Id) : null,
                    EntityName = nameof(DmsExtraField),
                    EntityId = newField.ExtraField.Id,
                    Action = "CREATE",
                    Description = $"El campo extra '{newField.ExtraField.Name}' fue creado con el tipo '{newField.ExtraField.TypeCode}'.",
                    Success = true
                };
                // Staged with the rest; written in the final save.
                _dmsDB.AuditLogs.Add(auditLog);

                // History for initial value if present
                if (!string.IsNullOrEmpty(newField.StringValue))
                {
                    // A separate history row for a non-empty initial value. An item with both an
                    // alert date and a value therefore gets two history rows.
                    var history = new DmsExtraFieldValueMetadataHistory
                    {
                        ExtraFieldValue = newField,
                        ChangedByUserId = currentUser?.Id,
                        ValueBefore = null,
                        ValueAfter = newField.StringValue
                    };
                    _dmsDB.DmsExtraFieldValueMetadataHistories.Add(history);
                }

                // Both collections start empty before the value is added to the context.
                newField.AuditLogs = new List<AuditLog>();
                newField.ExtraFieldAuditLogs = new List<DmsExtraFieldAuditLog>();
                // Adding the value also inserts its new definition and the history rows that point
                // at it by navigation.
                await _dmsDB.DmsExtraFieldValues.AddAsync(newField);
            }

            // All definitions, values, histories and audit logs of the batch are written together
            // here.
            await _dmsDB.SaveChangesAsync();
            return true;
        }

        // ✅ Guardar extras por lote (Update)
        public async Task<int> SaveExtraFieldForUpdateBatchAsync(List<ExtraFieldDTO> extraList, int unitId)
        {
            // The same unit-feature check as the folder batch save; it throws before any change is
            // staged.
            var hasAlerts = extraList.Any(x => x.NewAlertConfigurationDateValue != null);

            if (hasAlerts)
            {
                if (!await _dmsDB.DmsUnitActivatedSpecialFeatures.AnyAsync(x =>
                        x.FeatureName == LandeLor.Config.FeaturesNames
                                                .EXTRA_FIELDS_WITH_ALERTS &&
                        x.IsEnabled &&
                        x.UnitId == unitId))
                {
                    DmsUnit? unit =
                        await _dmsDB.DmsUnits.FirstOrDefaultAsync(x => x.Id == unitId);

                    if (unit == null)
                        throw new Exception($"The unit with id {unitId} was not found");

                    throw new Exception(
                        $"Unit {unit.Name} does not have enabled the alert configuration for extra fields");
                }
            }

            if (extraList.Exists(x =>
                    x.ShowInAdvancedSearch ||
                    x.ShowAsColumnInTable))
            {
                // The category comes from the first item whose ExtraFieldId is not 0 (a null id
                // also passes), which need not be an item with a column or search flag. First
                // throws InvalidOperationException when every id is 0.
                await SetCategoryFilterOptions(
                    extraList.First(x => x.ExtraFieldId != 0)
                        .CategoryId);
            }

            // Only definitions of this unit whose ids appear in the batch are loaded; the id list
            // is sent to the database as part of the query.
            var existingFields = await _dmsDB.DmsExtraFields
                .Where(x => x.UnitId == unitId && extraList.Select(e => e.ExtraFieldId).Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x);

            var currentUser = await PELVAVIOAuthClient.GetCurrentUserAsync();
            // Stays 1 throughout the method, so a completed call always returns 1 and every
            // value-history row is stamped with 1.
            int sharedMetadataUpdatVersion = 1;

            foreach (var item in extraList)
            {
                // Items with no matching definition in this unit are skipped silently: no change,
                // history or audit log.
                if (existingFields.TryGetValue(item.ExtraFieldId ?? 0, out var existing))
                {
                    // Guardar el estado ANTES de aplicar los cambios
                    string? nameBefore = existing.Name;
                    // These snapshots must be taken before the definition is overwritten below;
                    // the metadata history and the value-history rows both use them.
                    int? typeBefore = existing.TypeCode;
                    string? selectJsonDataBefore = existing.SelectJsonData;
                    bool showInAdvancedSearchBefore = existing.ShowInAdvancedSearch;
                    bool showAsColumnInTableBefore = existing.ShowAsColumnInTable;
                    int? advancedFilterOrderBefore = existing.AdvancedFilterOrder;
                    int? displayOrderBefore = existing.DisplayOrder;


                    // DisplayOrder takes part in the comparison. An item with a null order against
                    // a stored 3 counts as a change, even though the stored order is kept below.
                    bool hasMetadataChanges =
                        nameBefore != item.Name ||
                        typeBefore != item.TypeId ||
                        selectJsonDataBefore != item.SelectJsonData ||
                        showInAdvancedSearchBefore != item.ShowInAdvancedSearch ||
                        showAsColumnInTableBefore != item.ShowAsColumnInTable ||
                        advancedFilterOrderBefore != item.AdvancedFilterOrder ||
                        displayOrderBefore != item.DisplayOrder;

                    // ✅ El DmsExtraField tiene metadatos que afectan al campo, pero no a su valor (Hay diferencias entre el estado anterior y el posterior de la edición)
                    if (hasMetadataChanges)
                    {
                        // One definition-level history row per changed field, always with version
                        // 1.
                        DmsExtraFieldMetadataHistory metadataHistory = new()
                        {
                            ExtraField = existing,
                            UserId = currentUser?.Id,
                            NameBefore = nameBefore,
                            TypeIdBefore = typeBefore,
                            SelectJsonDataBefore = selectJsonDataBefore,
                            ShowInAdvancedSearchBefore = showInAdvancedSearchBefore,
                            ShowAsColumnInTableBefore = showAsColumnInTableBefore,
                            AdvancedFilterOrderBefore = advancedFilterOrderBefore,
                            DisplayOrderBefore = displayOrderBefore,

                            NameAfter = item.Name,
                            TypeIdAfter = item.TypeId,
                            SelectJsonDataAfter = item.SelectJsonData,
                            ShowInAdvancedSearchAfter = item.ShowInAdvancedSearch,
                            ShowAsColumnInTableAfter = item.ShowAsColumnInTable,
                            AdvancedFilterOrderAfter = item.AdvancedFilterOrder,
                            DisplayOrderAfter = item.DisplayOrder,

                            ExtraFieldMetadataHistoryVersion = 1,
                            UpdatedAt = DateTime.UtcNow
                        };
                        await _dmsDB.DmsExtraFieldMetadataHistories.AddAsync(metadataHistory);
                    }

                    // Editar el campo no genera historial
                    existing.Name = item.Name;
                    // The new settings are written on the tracked definition and saved at the end;
                    // all folders using it see them.
                    existing.TypeCode = item.TypeId;
                    existing.SelectJsonData = item.SelectJsonData;
                    existing.ShowInAdvancedSearch = item.ShowInAdvancedSearch;
                    existing.ShowAsColumnInTable = item.ShowAsColumnInTable;
                    existing.AdvancedFilterOrder = item.AdvancedFilterOrder;

                    // A null order keeps the stored DisplayOrder.
                    if (item.DisplayOrder != null)
                    {
                        existing.DisplayOrder = item.DisplayOrder;
                    }

                    // Highest version among the history rows of all values of this field, read
                    // from the database. DefaultIfEmpty(0) gives 0 when none exist: a highest
                    // version of 3 gives 3, and the new number is 4.
                    int lastVersionNumber = await _dmsDB.DmsExtraFieldValueMetadataHistories
                        .Where(h => h.ExtraFieldValue.ExtraFieldId == existing.Id)
                        .Select(h => h.ExtraFieldValueMetadataHistoryVersion)
                        .DefaultIfEmpty(0)
                        .MaxAsync();

                    int updatedVersionNumber = lastVersionNumber + 1;

                    // Stores the new version number on the definition.
                    existing.AllValuesMetadataHistoryVersion = updatedVersionNumber;

                    // Marcar las alertas vigentes para el campo como descartadas
                    List<DmsExtraFieldPendingAlert>? existingPendingAlerts = await _dmsDB.DmsExtraFieldPendingAlerts
                        .Include(x => x.ExtraFieldValue)
                        .Where(x =>
                            x.ExtraFieldValue.ExtraFieldId == existing.Id &&
                            x.IsDismissed == false
                            )
                        .ToListAsync();

                    // Every active pending alert on any value of this field is dismissed, whether
                    // or not anything changed.
                    existingPendingAlerts.ForEach(x => x.IsDismissed = true);

                    // Read after the assignment above, so it equals updatedVersionNumber: with a
                    // last version of 3, both the before and after audit versions below are 4.
                    int currentAuditVersion = existing.AllValuesMetadataHistoryVersion;

                    // ✅ Crear historial de los valores antes y después del cambio de metadatos
                    if (item.NewAlertConfigurationDateValue == null) // Only create a record for editing the metadata if alert setting won't be updated
                    {
                        // One value-history row per stored value of this field, written only when
                        // the item has no alert date, and written even when hasMetadataChanges is
                        // false.
                        List<DmsExtraFieldValue> allRelatedValues = await _dmsDB.DmsExtraFieldValues
                            .Where(x => x.ExtraFieldId == existing.Id)
                            .ToListAsync();

                        foreach (var fv in allRelatedValues)
                        {
                            DmsExtraFieldValueMetadataHistory valueHistory = new()
                            {
                                ExtraFieldValue = fv,
                                ChangedByUserId = currentUser?.Id,

                                NameBefore = nameBefore,
                                TypeIdBefore = typeBefore,
                                SelectJsonDataBefore = selectJsonDataBefore,
                                ShowInAdvancedSearchBefore = showInAdvancedSearchBefore,
                                ShowAsColumnInTableBefore = showAsColumnInTableBefore,
                                AdvancedFilterOrderBefore = advancedFilterOrderBefore,
                                DisplayOrderBefore = displayOrderBefore,

                                NameAfter = item.Name,
                                TypeIdAfter = item.TypeId,
                                SelectJsonDataAfter = item.SelectJsonData,
                                ShowInAdvancedSearchAfter = item.ShowInAdvancedSearch,
                                ShowAsColumnInTableAfter = item.ShowAsColumnInTable,
                                AdvancedFilterOrderAfter = item.AdvancedFilterOrder,
                                DisplayOrderAfter = item.DisplayOrder,

                                ExtraFieldValueMetadataHistoryVersion = currentAuditVersion,

                                // Audit versions
                                ExtraFieldAuditVersionBefore = currentAuditVersion,
                                ExtraFieldAuditVersionAfter = updatedVersionNumber,

                                // Marcar registros antes de aplicar la actualización (1)
                                ExtraFieldMetadataHistoryVersion = sharedMetadataUpdatVersion,
                            };
                            await _dmsDB.DmsExtraFieldValueMetadataHistories.AddAsync(valueHistory);
                        }
                    }

                    // Marks the same alerts again and also stamps UpdatedAt; Update makes the
                    // context write them as modified.
                    foreach (var pendingAlert in existingPendingAlerts)
                    {
                        pendingAlert.IsDismissed = true;
                        pendingAlert.UpdatedAt = DateTime.UtcNow;
                        _dmsDB.DmsExtraFieldPendingAlerts.Update(pendingAlert);
                    }

                    // With a null "before" argument, the description holds only the field's
                    // current settings.
                    var auditLog = new AuditLog
                    {
                        DmsExtraField = existing,
                        UserId = currentUser != null ? int.Parse(currentUser.Id) : null,
                        EntityName = nameof(DmsExtraField),
                        EntityId = existing.Id,
                        Action = "UPDATE",
                        Description = $"El campo extra '{existing.Name}' fue actualizado. {GenerateExtraFieldDescription(null, existing)}",
                        Success = true
                    };
                    _dmsDB.AuditLogs.Add(auditLog);
                }
            }
            // Everything staged for all items is written here in one save.
            await _dmsDB.SaveChangesAsync();
            return sharedMetadataUpdatVersion;
        }

        // ✅ Guardar extras por lote    (Edit)
        public async Task<bool> SaveExtraFieldForEditBatchAsync(int filesFolderId, List<ExtraFieldDTO> extraList, int unitId)
        {
            // The user is read once and used for every history row in the batch.
            var currentUser = await PELVAVIOAuthClient.GetCurrentUserAsync();

            // Each item inserts a new value row for the folder, even if the folder already has a
            // value for that field; UnitId is left unset.
            foreach (var item in extraList)
            {
                // Mantener el INSERT aquí en vez de hacer un UPDATE para obtener la fecha de alta exacta del filesfolder
                var newField = new DmsExtraFieldValue
                {
                    FileFolderId = filesFolderId,
                    ExtraFieldId = item.ExtraFieldId,
                    StringValue = item.Value,
                    UpdatedAt = DateTime.UtcNow
                };

                // Staged only; the generated key is filled in by the final save.
                await _dmsDB.DmsExtraFieldValues.AddAsync(newField);

                // Crear historial del insert
                var history = new DmsExtraFieldValueMetadataHistory
                {
                    ExtraFieldValue = newField,
                    ChangedByUserId = currentUser?.Id,
                    ValueAfter = item.Value
                };
                // The history links to the unsaved value by navigation, so both rows are inserted
                // together.
                await _dmsDB.DmsExtraFieldValueMetadataHistories.AddAsync(history);
            }
            // One save for all inserted values and their history rows.
            await _dmsDB.SaveChangesAsync();
            return true;
        }


        // ✅ Obtener extras por entidad
        public async Task<List<ExtraFieldDTO>> GetListExtraFieldForEntityAsync(int filesFolderId)
        {
            // Include loads the definitions that the DTOs below read from. ToDictionaryAsync
            // throws when the folder holds two values for the same field.
            var existingFields = await _dmsDB.DmsExtraFieldValues
                .Include(x => x.ExtraField)
                .Where(x => x.FileFolderId == filesFolderId)
                .ToDictionaryAsync(x => x.ExtraFieldId, x => x);

            var result = new List<ExtraFieldDTO>();
            // One DTO per value, built from the value's text and its definition's settings.
            foreach (var extra in existingFields.Values)
            {
                result.Add(new ExtraFieldDTO
                {
                    ExtraFieldId = extra.ExtraFieldId,
                    Name = extra.ExtraField.Name,
                    Value = extra.StringValue,
                    TypeId = extra.ExtraField.TypeCode,
                    SelectJsonData = extra.ExtraField.SelectJsonData,
                    ShowInAdvancedSearch = extra.ExtraField.ShowInAdvancedSearch,
                    ShowAsColumnInTable = extra.ExtraField.ShowAsColumnInTable,
                    AdvancedFilterOrder = extra.ExtraField.AdvancedFilterOrder,
                    DisplayOrder = extra.ExtraField.DisplayOrder
                });
            }

            // Sorted in memory with null orders last: orders 2, null and 1 come out as 1, 2, null.
            return result.OrderBy(x => x.DisplayOrder ?? int.MaxValue).ToList();
        }

        // ✅ Obtener extras por entidad para su edición
        public async Task<List<ExtraFieldDTO>> GetListExtraFieldForEditAsync(int filesFolderId, int categoryId)
        {
            // All non-deleted definitions of the category, whatever unit they belong to, already
            // sorted with null orders last.
            var metadataList = await _dmsDB.DmsExtraFields
                .Where(x => x.CategoryId == categoryId && !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder ?? int.MaxValue)
                .ToListAsync();

            // The folder's values keyed by field id; a duplicate field id makes ToDictionaryAsync
            // throw.
            var existingValues = await _dmsDB.DmsExtraFieldValues
                .Where(x => x.FileFolderId == filesFolderId)
                .ToDictionaryAsync(x => x.ExtraFieldId, x => x);

            // Keyed by definition id, so a repeated id keeps only its last DTO.
            var resultDict = new Dictionary<int, ExtraFieldDTO>();

            foreach (var extra in metadataList)
            {
                // One DTO per definition, including those for which the folder has no value.
                var dto = new ExtraFieldDTO
                {
                    ExtraFieldId = extra.Id,
                    Name = extra.Name,
                    TypeId = extra.TypeCode,
                    SelectJsonData = extra.SelectJsonData,
                    ShowInAdvancedSearch = extra.ShowInAdvancedSearch,
                    ShowAsColumnInTable = extra.ShowAsColumnInTable,
                    AdvancedFilterOrder = extra.AdvancedFilterOrder,
                    DisplayOrder = extra.DisplayOrder,
                    Value = existingValues.ContainsKey(extra.Id)
                            ? existingValues[extra.Id].StringValue
                            : null
                };

                // Value is null when the folder has no value for this definition.
                resultDict[extra.Id] = dto;
            }

            // Sorted again because the dictionary gives no order guarantee; null orders come last.
            return resultDict.Values.OrderBy(x => x.DisplayOrder ?? int.MaxValue).ToList();
        }

        // ✅ Obtener extras por categoria
        public async Task<List<ExtraFieldDTO>> GetListExtraFieldForCategoryAsync(int unitId, int? categoryId)
        {
            // The unit must exist; otherwise the call throws before the field query runs.
            SyviTecDB.Models.ContextGeneral.DmsUnit? unit = await _dmsDB.DmsUnits.FirstOrDefaultAsync(x => x.Id == unitId);
            if (unit == null)
            {
                throw new Exception($"The unit with id {unitId} was not found");
            }
            // When categoryId is null, EF Core compares with IS NULL, so the unit's fields without
            // a category are returned. Deleted fields are left out.
            return await _dmsDB.DmsExtraFields
                .Where(x => x.UnitId == unitId && x.CategoryId == categoryId && !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder ?? int.MaxValue)
                .Select(x => new ExtraFieldDTO()
                {

                    ExtraFieldId = x.Id,
                    Name = x.Name,
                    TypeId = x.TypeCode,
                    SelectJsonData = x.SelectJsonData,
                    ShowInAdvancedSearch = x.ShowInAdvancedSearch,
                    ShowAsColumnInTable = x.ShowAsColumnInTable,
                    AdvancedFilterOrder = x.AdvancedFilterOrder,
                    DisplayOrder = x.DisplayOrder
                })
                .ToListAsync();
        }


        /// <summary>
        /// Each definition is wrapped in a new, unsaved value object with only ExtraField set.
        /// Deleted definitions are not filtered out here.
        /// </summary>
        public async Task<List<DmsExtraFieldValue>> GetListExtraFieldAsync(int categoryId, int unitId)
        {
            List<DmsExtraFieldValue>? listExtraFieldAndValue = await _dmsDB.DmsExtraFields
                .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
                .OrderBy(x => x.DisplayOrder ?? int.MaxValue)
                .Select(x => new DmsExtraFieldValue()
                {
                    ExtraField = x
                }).ToListAsync();

            return listExtraFieldAndValue;
        }

        /// <summary>
        /// getSummary defaults to true, but a summary is built only when enableSummary names a
        /// field.
        /// </summary>
        public async Task<DmsExtraFieldsExport> GetExtraFieldsForExportAsync(int categoryId, int unitId, bool? getSummary = true, int? enableSummary = null, int? orderEnableSummary = null)
        {
            // The unit's definitions for the category in display order, deleted ones included.
            List<DmsExtraField> listMetadataFields = await _dmsDB.DmsExtraFields
                .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
                .OrderBy(x => x.DisplayOrder ?? int.MaxValue)
                .ToListAsync();

            // One export row per definition, copying its settings and EnableStats.
            List<DmsExtraFieldsExportData> listMetadataFieldsData = new List<DmsExtraFieldsExportData>();

            foreach (DmsExtraField metadataField in listMetadataFields)
            {
                listMetadataFieldsData.Add(new DmsExtraFieldsExportData()
                {
                    ExtraFieldId = metadataField.Id,
                    Name = metadataField.Name,
                    TypeId = metadataField.TypeCode,
                    SelectJsonData = metadataField.SelectJsonData,
                    ShowInAdvancedSearch = metadataField.ShowInAdvancedSearch,
                    ShowAsColumnInTable = metadataField.ShowAsColumnInTable,
                    AdvancedFilterOrder = metadataField.AdvancedFilterOrder,
                    DisplayOrder = metadataField.DisplayOrder,
                    EnableStats = metadataField.EnableStats,
                });
            }

            // A summary needs the field to summarise; without enableSummary none is returned.
            if (getSummary != null && getSummary == true && enableSummary != null)
            {
                // enableSummary is the id of the field to total; a field outside the unit yields
                // an empty list.
                List<SummaryExtraFieldForStatsDto>? statsDto = await GetExtraFieldForStatsAsync((int)enableSummary, unitId, orderEnableSummary);
                return new DmsExtraFieldsExport()
                {
                    DmsExtraFields = listMetadataFieldsData,
                    StatsDto = statsDto
                };
            }
            else
            {
                // Without a summary, StatsDto is null rather than an empty list.
                return new DmsExtraFieldsExport()
                {
                    DmsExtraFields = listMetadataFieldsData,
                    StatsDto = null
                };
            }
        }

        /// <summary>
        /// Toggles whether the field is a table column; it does not save, so the caller must call
        /// SaveChangesAsync.
        /// </summary>
        public async Task<DmsExtraField> SetFilterOptions(DmsExtraField extraField)
        {
            if (extraField.ShowAsColumnInTable == true)
            {
                // Switching the column off resets the field's filter position to 0.
                extraField.ShowAsColumnInTable = false;
                extraField.AdvancedFilterOrder = 0;
            }
            else
            {
                extraField.ShowAsColumnInTable = true;
                // The position is read from the database, where this field is not yet a column, so
                // it comes after the other columns: with a highest of 2 it gets 3, and with none
                // it gets 1.
                extraField.AdvancedFilterOrder = await GetNextAdvancedFilterOrder(extraField.UnitId, extraField.CategoryId);
            }

            return extraField;
        }

        /// <summary>
        /// Switches the column off unconditionally, in memory only; the caller saves.
        /// </summary>
        public async Task<DmsExtraField> TurnOffFilterOptions(DmsExtraField extraField)
        {
            extraField.ShowAsColumnInTable = false;
            extraField.AdvancedFilterOrder = 0;

            return extraField;
        }

        /// <summary>
        /// Makes sure a category shows at least three table columns, switching fields on if needed.
        /// Changes are staged only and are written by the caller's SaveChangesAsync.
        /// </summary>
        private async Task SetCategoryFilterOptions(int cateogryId)
        {
            // The cache maps ids to the same tracked instances as the list, so editing through it
            // edits the list's entries too.
            Dictionary<int, DmsExtraField>? extraFieldsCache = new Dictionary<int, DmsExtraField>();

            // All fields of the category are loaded, across units and including deleted ones.
            List<DmsExtraField>? extraFields = await _dmsDB.DmsExtraFields
                .Where(x => x.CategoryId == cateogryId)
                .ToListAsync();

            // Counts the fields already shown as columns.
            int tableColumnCount = 0;
            foreach (var extraField in extraFields)
            {
                extraFieldsCache.Add(extraField.Id, extraField);
                if (extraField.ShowAsColumnInTable == true)
                {
                    tableColumnCount++;
                }
            }

            // Columns are filled in only when the category has fewer than three. Fields not yet
            // shown as columns are switched on, in query order, until the category has three; their
            // AdvancedFilterOrder follows the existing columns' highest (0, 1 and 2 when there are none).
            if (tableColumnCount < 3)
            {
                int extraIndex = tableColumnCount;
                // Max ignores columns whose order is null; null plus 1 stays null, and ?? then
                // gives 0. With one existing column at order 4, two more fields are switched on
                // with 5 and 6.
                int advancedFilterOrder = extraFields.Where(x => x.ShowAsColumnInTable).Max(x => x.AdvancedFilterOrder) + 1 ?? 0;
                foreach (var extraField in extraFields)
                {
                    // Stops as soon as the category has three columns, counting the ones already
                    // there.
                    if (extraIndex == 3)
                    {
                        break;
                    }
                    if (!extraField.ShowAsColumnInTable)
                    {
                        extraIndex++;
                        extraFieldsCache[extraField.Id].ShowAsColumnInTable = true;
                        extraFieldsCache[extraField.Id].AdvancedFilterOrder = advancedFilterOrder;
                        advancedFilterOrder++;
                        // Marks the definition as modified so the caller's save writes the new
                        // column settings.
                        _dmsDB.DmsExtraFields.Update(extraFieldsCache[extraField.Id]);
                    }
                }
            }
        }
        /// <summary>The field's settings as one audit line (name, type, filters); the "before" state when given.</summary>
        private static string GenerateExtraFieldDescription(DmsExtraField? before, DmsExtraField after) =>
            (before == null ? "" : $"Înainte: '{before.Name}', tip {before.TypeCode}. ")
            + $"Nume: '{after.Name}', tip {after.TypeCode}, căutare avansată: {after.ShowInAdvancedSearch}, coloană: {after.ShowAsColumnInTable}, ordine filtru: {after.AdvancedFilterOrder}.";

        /// <summary>The next advanced-filter position among the category's columns.</summary>
        private async Task<int> GetNextAdvancedFilterOrder(int unitId, int? categoryId) =>
            (await _dmsDB.DmsExtraFields.Where(x => x.UnitId == unitId && x.CategoryId == categoryId && x.ShowAsColumnInTable).MaxAsync(x => x.AdvancedFilterOrder) ?? 0) + 1;

        /// <summary>Count, sum, minimum and maximum of the stored numbers of one field.</summary>
        private async Task<List<SummaryExtraFieldForStatsDto>> GetExtraFieldForStatsAsync(int extraFieldId, int unitId, int? order)
        {
            // The field must belong to the unit; otherwise an empty list is returned. AsNoTracking
            // keeps these reads out of the context's change tracking.
            var field = await _dmsDB.DmsExtraFields.AsNoTracking().FirstOrDefaultAsync(x => x.Id == extraFieldId && x.UnitId == unitId);
            if (field == null) return new List<SummaryExtraFieldForStatsDto>();
            // Each value contributes NumberValue when it has one and IntValue otherwise; values
            // with neither are dropped.
            var numbers = (await _dmsDB.DmsExtraFieldValues.AsNoTracking().Where(v => v.ExtraFieldId == extraFieldId && v.UnitId == unitId)
                .Select(v => v.NumberValue ?? v.IntValue).ToListAsync()).Where(n => n.HasValue).Select(n => n!.Value).ToList();
            // Min and Max are null when no numbers exist, and Sum is then 0. Values 3 and 5 give
            // Count 2, Sum 8, Min 3 and Max 5.
            return new List<SummaryExtraFieldForStatsDto> { new() { ExtraFieldId = field.Id, Name = field.Name, Order = order, Count = numbers.Count,
                Sum = numbers.Sum(), Min = numbers.Count > 0 ? numbers.Min() : null, Max = numbers.Count > 0 ? numbers.Max() : null } };
        }
    }
}
