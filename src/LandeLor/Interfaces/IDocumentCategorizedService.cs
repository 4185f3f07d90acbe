/*
 * Declares queries that list documents by category, along with their sums, and Registratura
 * folders by category, along with their sums. It also declares lookups of configured agreement and
 * report categories. The list queries take DevExtreme DataSourceLoadOptionsBase and return an
 * untyped object.
 */
using IxroNex.Models;
using IxroNex.Services.Contracts;
using DevExtreme.AspNet.Data;

namespace LandeLor.Interfaces
{
    public interface IDocumentCategorizedService
    {
        /// <summary>
        /// isMobile and onlyMine default to false, and tagIds defaults to null.
        /// </summary>
        Task<object> GetDocumentsByCategoryAsync(int unitId, int userId, int categoryId, DataSourceLoadOptionsBase loadOptions, bool isMobile = false, List<int> tagIds = null, bool onlyMine = false);
        Task<object> GetDocumentsByCategorySumsAsync(int unitId, int userId, int categoryId, DataSourceLoadOptionsBase loadOptions, bool onlyMine = false);

        // Registratura
        Task<object> GetRegistraturaFoldersByCategoryAsync(
            int unitId,
            int userId,
            int categoryId,
            DataSourceLoadOptionsBase loadOptions);

        Task<object> GetRegistraturaFoldersByCategorySumsAsync(
            int unitId,
            int userId,
            int categoryId,
            DataSourceLoadOptionsBase loadOptions);

        /// <summary>
        /// These two lookups take no parameters, unlike the other queries, so they are not scoped
        /// by unit or user.
        /// </summary>
        Task<ConfiguredCategoriesResponseDto> GetConfiguredAgreementCategoriesAsync();
        Task<ConfiguredCategoriesResponseDto> GetConfiguredReportsCategoriesAsync();
    }
}
