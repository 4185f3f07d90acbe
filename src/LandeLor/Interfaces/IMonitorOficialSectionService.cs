/*
 * Declares the per-unit configuration calls: read, save with the acting user, generate output for
 * a configuration id within a unit, look up by embed key and clone from one unit to another.
 */
using IxroNex.Models.MonitorOficialSection;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Servicio para gestionar el JS embebible del portal "Sección Oficial".
    /// </summary>
    public interface IMonitorOficialSectionService
    {
        Task<MonitorOficialSectionConfigDto> GetConfigAsync(int unitId);
        Task<MonitorOficialSectionConfigDto> SaveConfigAsync(int unitId, int userId, SaveMonitorOficialSectionRequest request);
        Task<GenerateMonitorOficialJsResult> GenerateJsAsync(int configId, int unitId);
        /// <summary>
        /// The result is nullable, so a lookup by embed key alone may find no configuration.
        /// </summary>
        Task<MonitorOficialSectionConfigDto?> GetPublicConfigAsync(string embedKey);
        Task CloneToUnitAsync(int sourceUnitId, int targetUnitId);
    }
}
