/*
 * Declares how category info is read and saved, how its standard forms are added and deleted, and
 * a separate public read.
 */
using IxroNex.Models;
using Microsoft.AspNetCore.Http;

namespace LandeLor.Interfaces
{
    public interface ICategoryInfoService
    {
        /// <summary>
        /// The result is nullable, so a category may have no info.
        /// </summary>
        Task<CategoryInfoDto?> GetCategoryInfoAsync(int categoryId);
        Task<CategoryInfoDto> SaveCategoryInfoAsync(int categoryId, CategoryInfoDto dto);
        /// <summary>
        /// Adding a form takes the uploaded file and the caller's unitId and userId, while deleting
        /// one needs only the category id and form id.
        /// </summary>
        Task<CategoryStandardFormDto> AddStandardFormAsync(int categoryId, string name, IFormFile file, int unitId, int userId);
        Task DeleteStandardFormAsync(int categoryId, int formId);
        Task<CategoryInfoDto?> GetPublicCategoryInfoAsync(int categoryId);
    }
}
