/*
 * Finds the stored public-view configuration for a unit, either for one category or for the
 * general registry, and maps it to a PublicViewConfigDto. The newest matching row is read without
 * tracking and its category name is resolved for display. JSON columns are deserialized, and a
 * reserved marker in the selected codes becomes the PublicConnectionsEnabled flag instead of a
 * code.
 */
using LandeLor.Models.DocumentManageement;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.DTOs;
using System.Linq;
using System.Text.Json;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Returns null when the unit has no matching row. When IsGeneral(categoryId) holds, only
        /// rows whose CategoryId is null match.
        /// </summary>
        public async Task<PublicViewConfigDto?> GetPublicViewConfigByCategoryAsync(int categoryId, int unitId)
        {
            // If several rows match, ordering by descending Id makes the row with the highest Id
            // win.
            var config = await _dmsDB.DmsPublicViewConfigs
                .AsNoTracking()
                .Where(x => x.UnitId == unitId
                    && (IsGeneral(categoryId) ? (x.CategoryId == null) : (x.CategoryId == categoryId)))
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync();

            if (config == null) return null;

            string registryName;
            if (config.CategoryId.HasValue)
            {
                // The name lookup is also filtered by unitId, so a category from another unit
                // yields no name and the general registry label is used.
                var cat = await _dmsDB.DmsCategories
                    .AsNoTracking()
                    .Where(x => x.Id == config.CategoryId.Value && x.UnitId == unitId)
                    .Select(x => x.Name)
                    .FirstOrDefaultAsync();
                registryName = cat ?? "Registratură generală";
            }
            else
            {
                registryName = "Registratură generală";
            }

            // ColumnConfig din JSON -> List<ColumnConfigItem>
            List<ColumnConfigItem>? columnConfig = null;
            if (!string.IsNullOrEmpty(config.ColumnConfigJson))
            {
                try
                {
                    // Malformed column JSON is caught and leaves ColumnConfig null, so the DTO is
                    // still returned.
                    columnConfig = JsonSerializer.Deserialize<List<ColumnConfigItem>>(config.ColumnConfigJson);
                }
                catch
                {
                    columnConfig = null;
                }
            }

            // Example: SelectedCodesJson ["A","__public_connections__"] gives SelectedCodes ["A"]
            // and PublicConnectionsEnabled true, while a JSON null literal gives an empty list.
            return new PublicViewConfigDto
            {
                Key = config.Key,
                CategoryId = config.CategoryId,
                RegistryName = registryName,
                SelectedCodes = string.IsNullOrEmpty(config.SelectedCodesJson)
                    ? new List<string>()
                    : (JsonSerializer.Deserialize<List<string>>(config.SelectedCodesJson) ?? new List<string>())
                      .Where(code => code != "__public_connections__").ToList(),
                Headers = string.IsNullOrEmpty(config.HeadersJson)
                    ? null
                    : JsonSerializer.Deserialize<List<string>>(config.HeadersJson),
                ColumnConfig = columnConfig,
                RefreshSec = config.RefreshSec,
                FileFolderId = config.FileFolderId,
                UseLabelsAsHeaders = config.UseLabelsAsHeaders,
                PublicFilesEnabled = config.PublicFilesEnabled,
                IsActive = config.IsActive,
                AnonymizePublicFiles = config.AnonymizePublicFiles,
                PublicConnectionsEnabled = !string.IsNullOrEmpty(config.SelectedCodesJson) && (
                    JsonSerializer.Deserialize<List<string>>(config.SelectedCodesJson) ?? new List<string>()
                ).Contains("__public_connections__"),
                Version = config.Version
            };
        }
    }
}
