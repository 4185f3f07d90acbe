/*
 * Declares per-unit portal section configuration: read and save by unit, generate JavaScript by
 * config id, read publicly by embed key, and clone between units.
 */
using IxroNex.Models.PortalSection;

namespace LandeLor.Interfaces
{
    public interface IPortalSectionService
    {
        Task<PortalSectionConfigDto> GetConfigAsync(int unitId);
        Task<PortalSectionConfigDto> SaveConfigAsync(int unitId, int userId, SavePortalSectionRequest request);
        Task<GenerateJsResult> GenerateJsAsync(int configId, int unitId);
        Task<PortalSectionConfigDto> GetPublicConfigAsync(string embedKey);
        Task CloneToUnitAsync(int sourceUnitId, int targetUnitId);
    }
}
