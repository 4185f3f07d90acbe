/*
 * Builds the extra-field list for one unit and category, pre-filled with values taken from AI
 * output. Each stored field takes the AI value whose field id matches it, or else the AI value
 * whose trimmed name matches its name in any letter case. Each value is then normalized for the
 * field's type code.
 */
using DevExtreme.AspNet.Data.ResponseModel;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using IxroNex.Models.Plugin;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace IxroNex.Services.ServiceImplementations
{
    public partial class AIImportService : IAIImportService
    {
        /// <summary>Returns Extra Fields for a category pre-filled with AI values.</summary>
        private async Task<List<ExtraFieldDTO>> GetExtraFieldsForCategoryAsync(
            int unitId,
            int categoryId,
            List<AIImportAiField> aiFields)
        {
            // Read-only query; a missing type code is treated as 1.
            var extraFields = await _dmsDB.DmsExtraFields
                .AsNoTracking()
                .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
                .Select(x => new { x.Id, x.Name, TypeCode = x.TypeCode ?? 1, x.Required })
                .ToListAsync();

            var fieldsById = extraFields.ToDictionary(x => x.Id, x => x);

            var valuesById = new Dictionary<int, string?>();
            var valuesByName = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in aiFields ?? new List<AIImportAiField>())
            {
                // AI ids outside this category are dropped; for a repeated id or name, the last
                // value wins.
                if (f.FieldId.HasValue && fieldsById.ContainsKey(f.FieldId.Value))
                    valuesById[f.FieldId.Value] = f.Value;

                // Names are keyed trimmed and lower-cased, and blank names are skipped.
                var key = (f.Name ?? "").Trim().ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(key))
                    valuesByName[key] = f.Value;
            }

            var result = new List<ExtraFieldDTO>();
            foreach (var e in extraFields)
            {
                string? value = null;
                // An id match takes precedence even when its value is null, so a same-named AI
                // entry is then ignored.
                if (valuesById.TryGetValue(e.Id, out var byId))
                    value = byId;
                else if (valuesByName.TryGetValue((e.Name ?? "").Trim().ToLowerInvariant(), out var byName))
                    value = byName;

                result.Add(new ExtraFieldDTO
                {
                    Id = e.Id,
                    Name = e.Name,
                    TypeCode = e.TypeCode,
                    Required = e.Required,
                    UnitId = unitId,
                    Value = NormalizeValueForType(value, e.TypeCode)
                });
            }

            // Holds one entry per stored field; fields with no AI match carry a normalized null.
            return result;
        }
    }
}
