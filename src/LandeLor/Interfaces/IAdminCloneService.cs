/*
 * Declares one operation that copies general configuration from a source unit to a target unit.
 */
namespace LandeLor.Interfaces;

public interface IAdminCloneService
{
    Task CloneGeneralConfigAsync(int sourceUnitId, int targetUnitId);
}
