/*
 * Returns one page of a unit's DMS categories that are not deleted, as DTOs along with a total
 * count. The query narrows in a fixed order: unit and deletion first, then the optional search
 * term, then the optional filter string. It is counted before paging, then projected, sorted,
 * paged and run. Department names for the rows are added afterwards through
 * PopulateCategoryDepartmentsAsync.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;


namespace LandeLor.Services;

public partial class CategoriesService : ICategoriesService
{
    /// <summary>
    /// When languageId is set, the name comes from the first translation with that language,
    /// falling back to c.Name when that name is null. The secondary register name comes from the
    /// first active register tied to the category.
    /// </summary>
    public async Task<PELVAVIODataSource<ConfigCategoryDTO>> GetDmsCategoriesDxLookupAsync(
        int skip, int take, string? filter, int? languageId, string? sortField, bool sortDesc, int unitId, string? search = null)
    {
        // Every later step builds on this query, so a category from another unit, or one with a
        // DeletedDate, never reaches the search, the count or the page.
        var query = _dmsDB.DmsCategories
            .Include(c => c.DmsFilesFolders)
            .Include(c => c.DmsCategoriesTranslations)
            .Include(c => c.FlowTamplate)
            .Include(c => c.TemplateFile)
            .Include(c => c.DocumentTypes)
            .Include(c => c.OnlineFormPaymentFee)
            .Include(c => c.Classification)
            .Where(c => c.UnitId == unitId && c.DeletedDate == null);

        // Apply search filter (searches English name, translations, and dropdown names by category ID)
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and lower-cased once so it can be compared with the lower-cased
            // columns below; for example, "  Invoice " becomes "invoice".
            search = search.Trim().ToLower();
            // Beyond the names already listed, the abbreviation is also searched, and a secondary
            // register name counts only when its IsActive is true. The null checks on each
            // optional navigation and name keep those rows from being compared.
            query = query.Where(c =>

                (c.Name != null && c.Name.ToLower().Contains(search)) ||

                (c.Abbreviation != null && c.Abbreviation.ToLower().Contains(search)) ||

                c.DmsCategoriesTranslations.Any(t => t.Name != null && t.Name.ToLower().Contains(search)) ||
                (c.FlowTamplate != null && c.FlowTamplate.Name != null && c.FlowTamplate.Name.ToLower().Contains(search)) ||

                (c.DocumentTypes != null && c.DocumentTypes.Name != null && c.DocumentTypes.Name.ToLower().Contains(search)) ||

                (c.Classification != null && c.Classification.Name != null && c.Classification.Name.ToLower().Contains(search)) ||

                _dmsDB.DmsSecondaryRegisters.Any(sr =>
                    sr.CategoryId == c.Id &&
                    sr.IsActive == true &&
                    sr.RegisterName != null &&
                    sr.RegisterName.ToLower().Contains(search))
            );
        }

        // Apply filter
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // This runs after the search, so the count below reflects both the search and the
            // filter.
            query = ApplyCategoryDxFilter(query, filter);
        }

        // Get total count of categories
        var totalCount = await query.CountAsync();

        // Get paginated data
        var projected = query
            .Select(c => new ConfigCategoryDTO
            {
                Id = c.Id,
                DepartmentIds = c.DepartmentIds.ToList(),
                Name = languageId.HasValue
                    ? (c.DmsCategoriesTranslations.FirstOrDefault(t => t.LanguageId == languageId.Value)!.Name ?? c.Name)
                    : c.Name,

                Abbreviation = c.Abbreviation,
                UnitId = c.UnitId,

                FileFolderCount = c.DmsFilesFolders.Count(f => f.DeletedDate == null),
                FileName = c.FileName!,
                RetentionPeriod = c.RetentionPeriod,
                FlowTamplateId = c.FlowTamplateId,
                FlowTemplateName = c.FlowTamplate != null ? c.FlowTamplate.Name : null!,
                TemplateFileId = c.TemplateFileId,
                TemplateFileName = c.TemplateFile != null ? c.TemplateFile.Name : null!,

                SecondaryRegisterName = _dmsDB.DmsSecondaryRegisters
                    .Where(sr => sr.CategoryId == c.Id && sr.IsActive == true)
                    .Select(sr => sr.RegisterName)
                    .FirstOrDefault(),

                DocumentTypeId = c.DocumentTypesId,
                DocumentTypeName = c.DocumentTypes != null ? c.DocumentTypes.Name : null!,

                ClassificationId = c.ClassificationId,
                ClassificationName = c.Classification != null ? c.Classification.Name : null!,

                HasOnlineForm = c.HasOnlineForm,
                OnlineFormRequiresPayment = c.OnlineFormRequiresPayment,
                OnlineFormPaymentFeeId = c.OnlineFormPaymentFeeId,
                OnlineFormDraftRetentionDays = c.OnlineFormDraftRetentionDays,
                OnlineFormRequiresAttachments = c.OnlineFormRequiresAttachments,
                OnlineFormMode = c.OnlineFormMode,
                AllowedSignatureTypes = ParseSignatureTypesFromDb(c.AllowedSignatureTypes),

                AllowedAddFileMethods = ParseAddFileMethodsFromDb(c.AllowedAddFileMethods),
                DefaultTemplateFillMode = c.DefaultTemplateFillMode,
                OnlineFormRequiredAttachmentCategoryIds = ParseIdsFromDb(c.OnlineFormRequiredAttachmentCategoryIds)


            });

        // Sorting comes before Skip and Take so that pages follow one order; with skip 20 and take
        // 10, rows 21 to 30 of the sorted result are returned.
        var data = await ApplyCategorySort(projected, sortField, sortDesc)
            .Skip(skip)
            .Take(take)
            .ToListAsync();

        // Populate department names for categories with DepartmentIds
        await PopulateCategoryDepartmentsAsync(data, unitId);

        // TotalCount is the count taken before paging, so with a total of 45 and a take of 10
        // there are 5 pages, while Data holds at most take rows.
        return new PELVAVIODataSource<ConfigCategoryDTO>
        {
            Data = data,
            TotalCount = totalCount
        };
    }
}
