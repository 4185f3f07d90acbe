/*
 * Loads one category translation by its own key and shapes it into a CategoryTrDTO, with its
 * language given as id and native name.
 */
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;

namespace LandeLor.Services;

public partial class CategoriesService : ICategoriesService
{
    /// <summary>
    /// Get category by Id
    /// </summary>
    /// <param name="cId">Category id</param>
    /// <returns>CategoryTrDTO</returns>
    public async Task<CategoryTrDTO> GetById(int cId)
    {
        // Filters on the translation's Id, not CategoryId; the language name comes from a subquery
        // inside the same projection.
        CategoryTrDTO cat = await _dmsDB.DmsCategoriesTranslations.Where(t => t.Id == cId).Select(t => new CategoryTrDTO()
        {
            Id = t.Id,
            Name = t.Name,
            CategoryId = t.CategoryId,
            Language = new GeneralObjDTO()
            {
                Id = (int)t.LanguageId,
                Name = _dmsDB.LanguagesViews.FirstOrDefault(l => l.Id == t.LanguageId).NativeName
            }
        }).FirstOrDefaultAsync();

        // Null when no translation has that Id.
        return cat;
    }
}
