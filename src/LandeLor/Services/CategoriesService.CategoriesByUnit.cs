/*
 * Returns one unit's categories that are not deleted and whose name equals the given name,
 * ignoring case, as DTOs ordered by Id. Each DTO carries a count of the category's files and
 * folders that are not deleted, and its name is translated when a language is given.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using LandeLor.Models.Enums;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>
    /// CategoriesService contain all function that manipulate tree File/Folder/Shortcut into the database.
    /// </summary>
    public partial class CategoriesService : ICategoriesService
    {
        public async Task<PELVAVIODataSource<ConfigCategoryDTO>> GetCategoriesByUnitIdAsync(int unitId, string? name, int? languageId)
        {
            // This count applies only the unit and deletion filters, not the name filter, so
            // TotalCount can exceed Data's length: five live categories with one name match give
            // Data of 1 and TotalCount 5.
            var totalCount = await _dmsDB.DmsCategories.Where(c => c.UnitId == unitId && c.DeletedDate == null).CountAsync();
            // A category with a null name compares as an empty string. When languageId is set, the
            // name comes from the first translation in that language, falling back to the
            // category's own name if that translated name is null.
            return new PELVAVIODataSource<ConfigCategoryDTO>
            {
                Data = await _dmsDB.DmsCategories.Include(c => c.DmsFilesFolders).Include(c => c.DmsCategoriesTranslations).Where(c => c.UnitId == unitId && c.DeletedDate == null && ((c.Name ?? "").ToLower() == name.ToLower())).Select(x => new ConfigCategoryDTO
                {
                    Id = x.Id,
                    Name = languageId.HasValue ? (x.DmsCategoriesTranslations.FirstOrDefault(t => (int?)t.LanguageId == languageId.Value)!.Name ?? x.Name) : x.Name,
                    UnitId = x.UnitId,
                    FileFolderCount = x.DmsFilesFolders.Count(f => f.DeletedDate == null),
                    FileName = x.FileName,
                    AllowedSignatureTypes = ParseSignatureTypesFromDb(x.AllowedSignatureTypes),
                    AllowedAddFileMethods = ParseAddFileMethodsFromDb(x.AllowedAddFileMethods),
                    DefaultTemplateFillMode = x.DefaultTemplateFillMode,
                }).OrderBy(c => c.Id).ToListAsync(),
                TotalCount = totalCount
            };
        }
    }
}
