/*
 * Reads extra-field data from the shared _dmsDB context and projects it into DTOs inside EF Core
 * queries. One method loads a single translation with its language name, and the other lists a
 * unit's fields with names in one language.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        #region Get

        public async Task<ExtraFieldTrDTO> GetExtraFieldTranslation(int efId)
        {
            // The language name comes from LanguagesViews by id. Without a LanguageId, Id becomes
            // 0 and Name stays null. With no matching row, the result is null.
            ExtraFieldTrDTO? efTrQuery = await _dmsDB.DmsExtraFieldsTranslations.Where(t => t.Id == efId).Select(t =>
                new ExtraFieldTrDTO()
                {
                    Id = t.Id,
                    Name = t.Name,
                    ExtraFieldId = t.ExtraFieldId,
                    Language = new GeneralObjDTO()
                    {
                        Id = t.LanguageId ?? 0,
                        Name = !t.LanguageId.HasValue ? null : _dmsDB.LanguagesViews.FirstOrDefault(l => l.Id == t.LanguageId).NativeName,
                    }
                }).FirstOrDefaultAsync();

            return efTrQuery;
        }

        public async Task<List<ExtraFieldDTO>> GetExtraFields(int unitId, int? languageId)
        {
            // Soft-deleted fields are left out before the unit filter.
            IQueryable<DmsExtraField> efsQuery = _dmsDB.DmsExtraFields.Where(ef => !ef.IsDeleted);

                // Unit Filter
                efsQuery = efsQuery.Where(ef => ef.UnitId == unitId);

                // A null languageId selects the default-language translation. Otherwise the
                // requested language is used, and the name is null when no translation exists.
                List<ExtraFieldDTO> efList = await efsQuery.Select(ef =>
                new ExtraFieldDTO()
                {
                    Id = ef.Id,
                    Name = !languageId.HasValue ? ef.DmsExtraFieldsTranslations.FirstOrDefault(efTr => efTr.Language.Symbol == AppConstants.DefaultLanguageSymbol).Name : ef.DmsExtraFieldsTranslations.FirstOrDefault(efTr => efTr.LanguageId == languageId).Name,
                    OrderNumber = 0
                })
                .OrderBy(ds => ds.Name)
                .ToListAsync();

            // Numbering runs after the database sort, so fields sorted as A, B, C get 1, 2, 3.
            int order = 1;

            foreach (ExtraFieldDTO ef in efList)
                ef.OrderNumber = order++;

            return efList;
        }

        #endregion
    }
}
