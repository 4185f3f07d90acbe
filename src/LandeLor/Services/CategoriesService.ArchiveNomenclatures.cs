/*
 * Reads archive nomenclature listings and per-unit category configuration from the DMS database,
 * without change tracking, through the `_dmsDB` context shared by this partial class.
 * `GetAllArchiveNomenclatures` turns a unit's non-deleted categories into DTOs in a single query.
 * `GetConfigCategory` first loads the category, then the configuration for that category and unit.
 * It attaches departments from `GetCategoryDepartmentsAsync` whether or not a configuration
 * exists.
 */
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PELVAVIOKronosys.Authenticator.Client;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using System.Runtime;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {

        public async Task<List<ArchivalNomenclatureDTO>> GetAllArchiveNomenclatures(int unitId)

        {
            // Sorting by `Name` then `Id` keeps the order stable when two categories share a name.
            // A missing document type or classification gives null instead of failing.
            // `SecondaryRegisterName` takes the active register with the lowest `Id`, or null if
            // there is none. `MetadataNames` follows `DisplayOrder`, with `Id` breaking ties.
            var nomenclatures = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.DeletedDate == null)
                .OrderBy(c => c.Name)
                .ThenBy(c => c.Id)
                .Select(c => new ArchivalNomenclatureDTO
                {
                    DocumentTypeName = c.DocumentTypes != null
                        ? c.DocumentTypes.Name
                        : null,

                    ClassificationName = c.Classification != null
                        ? c.Classification.Name
                        : null,

                    Name = c.Name,
                    Abbreviation = c.Abbreviation,
                    RetentionPeriod = c.RetentionPeriod,

                    SecondaryRegisterName = _dmsDB.DmsSecondaryRegisters
                        .Where(r =>
                            r.CategoryId == c.Id &&
                            r.IsActive)
                        .OrderBy(r => r.Id)
                        .Select(r => r.RegisterName)
                        .FirstOrDefault(),

                    MetadataNames = c.DmsExtraFields
                        .OrderBy(f => f.DisplayOrder)
                        .ThenBy(f => f.Id)
                        .Select(f => f.Name)
                        .ToList()
                })
                .ToListAsync();

            return nomenclatures;
        }



        /// <summary>
        /// The category lookup filters only by id and deletion date, not by `unitId`. The unit only
        /// narrows the configuration and department lookups.
        /// </summary>
        public async Task<ConfigCategoryDTO> GetConfigCategory(int categId, int unitId)
        {
            var category = await _dmsDB.DmsCategories
    .AsNoTracking()
    .FirstOrDefaultAsync(c => c.Id == categId && c.DeletedDate == null);

            // An unknown or soft-deleted category yields an empty DTO, so callers get `CategoryId`
            // at its default instead of null.
            if (category == null)
                return new ConfigCategoryDTO();

            // Try to find existing configuration for this category & unit
            var configCategory = await _dmsDB.DmsConfigCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(x =>
                    x.CategoryId == categId &&
                    x.UnitId == unitId &&
                    x.DeletedDate == null);

            // If no configuration exists, pass categoryId into DTO
            if (configCategory == null)
            {
                // Without a saved configuration, the DTO carries only `CategoryId` and
                // departments. `Id` and all numbering fields stay at their defaults.
                var departments = await GetCategoryDepartmentsAsync(category.Id, unitId);

                return new ConfigCategoryDTO
                {
                    CategoryId = category.Id,
                    CategoryDepartments = departments

                };
            }

            // Copies the numbering formats, reset cycle ids and last-used counters unchanged.
            // `CategoryDepartments` starts null and is filled just below.
            var ConfigCategoryDTO = new ConfigCategoryDTO
            {
                Id = configCategory.Id,
                CategoryId = categId,
                MainNumberingFormat = configCategory.MainNumberingFormat,
                SupportingNumberingFormat = configCategory.SupportingNumberingFormat,
                AttachmentNumberingFormat = configCategory.AttachmentNumberingFormat,
                AttachmentSeparator = configCategory.AttachmentSeparator,
                SigningSequenceFormat = configCategory.SigningSequenceFormat,
                MainResetCycleId = configCategory.MainResetCycleId,
                RootResetCycleId = configCategory.RootResetCycleId,
                LastSigningSequence = configCategory.LastSigningSequence,
                LastMainNumbering = configCategory.LastMainNumbering,
                LastArchivalNumbering = configCategory.LastArchivalNumbering,
                CategoryDepartments = null

            };

            if (configCategory != null)
            {
                ConfigCategoryDTO.CategoryDepartments = await GetCategoryDepartmentsAsync(categId, unitId);
            }

            return ConfigCategoryDTO;
        }




    }
}
