using LandeLor.Models.DocumentManageement;
using IxroNex.Models.DocumentManageement;

namespace LandeLor.Interfaces
{
    public interface IShareConfigService
    {
        Task<UnitShareConfigDto> GetCurrentAsync(int unitId);
        Task<UnitShareConfigDto> SaveAsync(int unitId, int userId, UnitShareConfigDto dto);
        /// <summary>
        /// Returns false when the unit has nothing to delete instead of throwing.
        /// </summary>
        Task<bool> DeleteAsync(int unitId);

        /// <summary>
        /// Fetches the DocumentOpenMode setting value for a given unitId.
        /// </summary>
        Task<int> GetDocumentOpenModeAsync(int unitId);

        /// <summary>
        /// Fetches the PreserveGeneralRegisterFilters setting value for a given unitId.
        /// </summary>
        Task<bool> GetPreserveGeneralRegisterFiltersAsync(int unitId);

        /// <summary>
        /// Returns the per-user preference for how internal documents are opened.
        /// </summary>
        Task<UserDocumentOpenPreferenceDto> GetDocumentOpenPreferenceAsync(int unitId, int userId);

        /// <summary>
        /// Saves the per-user preference for how internal documents are opened.
        /// </summary>
        Task<UserDocumentOpenPreferenceDto> SaveDocumentOpenPreferenceAsync(int unitId, int userId, int? mode);
    }
}
