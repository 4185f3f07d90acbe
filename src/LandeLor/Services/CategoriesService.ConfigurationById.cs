/*
 * Loads one document-management category with its related records and copies it into a
 * ConfigCategoryDTO. The first method looks the category up by id within one unit and reads the
 * unit from the caller. The second method looks the category up by id alone, skips rows whose
 * DeletedDate is set, and takes the unit from the category itself. Both methods share the same
 * mapping: nested fee details go into a PaymentFeeDto, and stored id, signature-type and
 * add-file-method values are parsed by the class's ParseIdsFromDb, ParseSignatureTypesFromDb and
 * ParseAddFileMethodsFromDb helpers.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Retrieves a category configuration by ID within the given unit.
        /// </summary>
        /// <param name="categId">The category ID</param>
        /// <param name="unitId">The unit the category must belong to</param>
        /// <returns>A category configuration DTO, or null when not found</returns>
        public async Task<ConfigCategoryDTO?> GetcategoryConfigurationByIdAsync(int categId, int unitId)
        {
            // The query matches on both id and unit, so a category in another unit gives the same
            // null result as a missing one. For example, categId 5 with unitId 2 returns null when
            // category 5 belongs to unit 3. This lookup does not check DeletedDate. The Includes
            // load the related rows whose names are read below. MetadataCount counts the loaded
            // DmsExtraFields collection, so that count depends on the DmsExtraFields Include.
            var model = await _dmsDB.DmsCategories
                .Include(c => c.DocumentTypes)
                .Include(c => c.Classification)
                .Include(c => c.FlowTamplate)
                .Include(c => c.DmsFilesFolders)
                .Include(c => c.DmsExtraFields)
                .Include(c => c.TemplateFile)
                .Include(x => x.OnlineFormPaymentFee)
                .FirstOrDefaultAsync(c => c.Id == categId && c.UnitId == unitId);

            // Returning here means a missing category never reaches the department lookup.
            if (model == null)
                return null;

            // Departments are resolved with the caller's unitId, which the query filter makes
            // equal to model.UnitId. Related names use ?. so a category without a flow template,
            // document type, classification or template file keeps its foreign-key id but gets a
            // null name. The payment fee is copied into a new PaymentFeeDto only when one is
            // linked, otherwise the fee is null. Only this method fills ChatbotKnowledgeEnabled,
            // ChatbotIds and MetadataCount.
            var result = new ConfigCategoryDTO
            {
                Id = model.Id,
                DepartmentIds = model.DepartmentIds.ToList(),
                Departments = await ResolveCategoryDepartmentsAsync(model.DepartmentIds, unitId),
                Name = model.Name,
                Abbreviation = model.Abbreviation,
                RetentionPeriod = model.RetentionPeriod,
                UnitId = model.UnitId,
                FlowTamplateId = model.FlowTamplateId,
                FlowTemplateName = model.FlowTamplate?.Name,
                DocumentTypeId = model.DocumentTypesId,
                DocumentTypeName = model.DocumentTypes?.Name,
                ClassificationId = model.ClassificationId,
                ClassificationName = model.Classification?.Name,
                HasOnlineForm = model.HasOnlineForm,
                OnlineFormRequiresPayment = model.OnlineFormRequiresPayment,
                OnlineFormRequiresAttachments = model.OnlineFormRequiresAttachments,
                OnlineFormMode = model.OnlineFormMode,
                OnlineFormRequiredAttachmentCategoryIds = ParseIdsFromDb(
                    model.OnlineFormRequiredAttachmentCategoryIds),
                OnlineFormPaymentFeeId = model.OnlineFormPaymentFeeId,
                OnlineFormPaymentFee = model.OnlineFormPaymentFee != null
                    ? new PaymentFeeDto
                    {
                        Id = model.OnlineFormPaymentFee.Id,
                        UnitId = model.OnlineFormPaymentFee.UnitId,
                        Code = model.OnlineFormPaymentFee.Code,
                        Name = model.OnlineFormPaymentFee.Name,
                        Amount = model.OnlineFormPaymentFee.Amount,
                        PaymentNotice = model.OnlineFormPaymentFee.PaymentNotice,
                        IsActive = model.OnlineFormPaymentFee.IsActive
                    }
                    : null,
                OnlineFormDraftRetentionDays = model.OnlineFormDraftRetentionDays,
                AllowedSignatureTypes = ParseSignatureTypesFromDb(model.AllowedSignatureTypes),
                AllowedAddFileMethods = ParseAddFileMethodsFromDb(model.AllowedAddFileMethods),
                DefaultTemplateFillMode = model.DefaultTemplateFillMode,
                ChatbotKnowledgeEnabled = model.ChatbotKnowledgeEnabled,
                ChatbotIds = ParseIdsFromDb(model.ChatbotIds),
                TemplateFileId = model.TemplateFileId,
                TemplateFileName = model.TemplateFile?.Name,
                MetadataCount = model.DmsExtraFields.Count
            };

            return result;
        }

        /// <summary>
        /// Retrieves a category configuration by ID without enforcing a unit filter.
        /// Deleted categories are not returned.
        /// </summary>
        /// <param name="categId">The category ID</param>
        /// <returns>A category configuration DTO, or null when not found</returns>
        public async Task<ConfigCategoryDTO?> GetCategoryConfigurationByIdAsync(int categId)
        {
            // No unit filter applies here, so a category from any unit can be returned, but
            // soft-deleted rows (DeletedDate set) are excluded. DmsExtraFields is not included in
            // this query, and the mapping below never sets MetadataCount, ChatbotKnowledgeEnabled
            // or ChatbotIds. Those three fields keep the DTO's defaults.
            var model = await _dmsDB.DmsCategories
                .Include(c => c.DocumentTypes)
                .Include(c => c.Classification)
                .Include(c => c.FlowTamplate)
                .Include(c => c.DmsFilesFolders)
                .Include(c => c.TemplateFile)
                .Include(c => c.OnlineFormPaymentFee)
                .FirstOrDefaultAsync(c => c.Id == categId && c.DeletedDate == null);

            // A missing or soft-deleted category ends the method with null before any department
            // resolution.
            if (model == null)
                return null;

            // UnitId is nullable here. A category with a unit resolves its departments against its
            // own unit. A category without a unit gets an empty Departments list instead of a call
            // to ResolveCategoryDepartmentsAsync, because that method needs an int unit id.
            // DepartmentIds is still copied as stored in both cases.
            return new ConfigCategoryDTO
            {
                Id = model.Id,
                DepartmentIds = model.DepartmentIds.ToList(),
                Departments = model.UnitId.HasValue
                    ? await ResolveCategoryDepartmentsAsync(model.DepartmentIds, model.UnitId.Value)
                    : new List<CategoryDepartmentDto>(),
                Name = model.Name,
                Abbreviation = model.Abbreviation,
                RetentionPeriod = model.RetentionPeriod,
                UnitId = model.UnitId,
                FlowTamplateId = model.FlowTamplateId,
                FlowTemplateName = model.FlowTamplate?.Name,
                DocumentTypeId = model.DocumentTypesId,
                DocumentTypeName = model.DocumentTypes?.Name,
                ClassificationId = model.ClassificationId,
                ClassificationName = model.Classification?.Name,
                HasOnlineForm = model.HasOnlineForm,
                OnlineFormRequiresPayment = model.OnlineFormRequiresPayment,
                OnlineFormRequiresAttachments = model.OnlineFormRequiresAttachments,
                OnlineFormMode = model.OnlineFormMode,
                OnlineFormRequiredAttachmentCategoryIds = ParseIdsFromDb(
                    model.OnlineFormRequiredAttachmentCategoryIds),
                OnlineFormPaymentFeeId = model.OnlineFormPaymentFeeId,
                OnlineFormPaymentFee = model.OnlineFormPaymentFee != null
                    ? new PaymentFeeDto
                    {
                        Id = model.OnlineFormPaymentFee.Id,
                        UnitId = model.OnlineFormPaymentFee.UnitId,
                        Code = model.OnlineFormPaymentFee.Code,
                        Name = model.OnlineFormPaymentFee.Name,
                        Amount = model.OnlineFormPaymentFee.Amount,
                        PaymentNotice = model.OnlineFormPaymentFee.PaymentNotice,
                        IsActive = model.OnlineFormPaymentFee.IsActive
                    }
                    : null,
                OnlineFormDraftRetentionDays = model.OnlineFormDraftRetentionDays,
                AllowedSignatureTypes = ParseSignatureTypesFromDb(model.AllowedSignatureTypes),
                AllowedAddFileMethods = ParseAddFileMethodsFromDb(model.AllowedAddFileMethods),
                DefaultTemplateFillMode = model.DefaultTemplateFillMode,
                TemplateFileId = model.TemplateFileId,
                TemplateFileName = model.TemplateFile?.Name
            };
        }
    }
}
