/*
 * Contract to clone one category into another unit, reporting success.
 */
namespace LandeLor.Interfaces;

public interface ICategoriesService
{
    Task<bool> CloneCategoryToUnitAsync(int sourceCategoryId, int targetUnitId, bool isSuperAdmin);
}
