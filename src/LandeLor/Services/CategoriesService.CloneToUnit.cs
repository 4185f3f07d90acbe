/*
 * Copies a category, together with the rows that depend on it, into another unit inside one
 * database transaction. CloneCategoryToUnit loads the source untracked and saves the new category
 * first, so that its generated id can key every child row: info, active secondary registers,
 * standard forms, public view configs, extra fields with translations, and category translations.
 * The helper methods find or create the fee, file and folder rows in the target unit and save as
 * they add them, so their ids are ready for the rows that point at them. Sum fields are rewritten
 * after every cloned field has been saved, so that their sources refer to the new category's
 * fields.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class CategoriesService : ICategoriesService
{
    /// <summary>
    /// Throws before touching the database unless isSuperAdmin is true. Returns false when the
    /// source category does not exist, and true once everything is committed.
    /// </summary>
    public async Task<bool> CloneCategoryToUnit(int theUserId, int sourceCategoryId, int targetUnitId, bool isSuperAdmin)
    {
        if (!isSuperAdmin)
            throw new UnauthorizedAccessException("Doar utilizatorii de tip superAdmin pot clona o categorie.");

        // Every SaveChangesAsync below, including those inside the helpers, runs in this
        // transaction. If an exception escapes before CommitAsync, disposing the uncommitted
        // transaction rolls the database writes back.
        await using var transaction = await this._dmsDB.Instance.Database.BeginTransactionAsync();

        // Loaded with AsNoTracking, so the source graph stays detached and its values can be
        // copied into new entities. Public view config folders and category translations are not
        // included here; they are queried later in the method.
        DmsCategory? source = await this._dmsDB.DmsCategories
            .Include(c => c.OnlineFormPaymentFee)
            .Include(c => c.TemplateFile)
            .Include(c => c.DmsCategoryInfo)
            .Include(c => c.DmsCategoryStandardForms).ThenInclude(f => f.FileFolder).ThenInclude(ff => ff!.File)
            .Include(c => c.DmsPublicViewConfigs)
            .Include(c => c.DmsSecondaryRegisters)
            .Include(c => c.DmsExtraFields).ThenInclude(ef => ef.DmsExtraFieldsTranslations)
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == sourceCategoryId);

        if (source is null)
            return false;

        // An existing fee with the same code in the target unit is reused. The template file gets
        // a new row and a new blob.
        int? targetFeeId = await this.CloneOrGetPaymentFee(source.OnlineFormPaymentFee, targetUnitId);
        int? templateFileId = await this.CloneFileToUnit(source.TemplateFile, targetUnitId);

        // FlowTamplateId, DocumentTypesId, ClassificationId and
        // OnlineFormRequiredAttachmentCategoryIds are copied as they are, so they still hold the
        // same ids as the source.
        var clone = new DmsCategory
        {
            Name = source.Name,
            AiDossierCheckPrompt = source.AiDossierCheckPrompt,
            Abbreviation = source.Abbreviation,
            UnitId = targetUnitId,
            Folder = source.Folder,
            FileName = source.FileName,
            RetentionPeriod = source.RetentionPeriod,
            FlowTamplateId = source.FlowTamplateId,
            TemplateFileId = templateFileId,
            DocumentTypesId = source.DocumentTypesId,
            ClassificationId = source.ClassificationId,
            HasOnlineForm = source.HasOnlineForm,
            OnlineFormRequiresPayment = source.OnlineFormRequiresPayment,
            OnlineFormPaymentFeeId = targetFeeId,
            OnlineFormRequiresAttachments = source.OnlineFormRequiresAttachments,
            OnlineFormMode = source.OnlineFormMode,
            OnlineFormDraftRetentionDays = source.OnlineFormDraftRetentionDays,
            OnlineFormRequiredAttachmentCategoryIds = source.OnlineFormRequiredAttachmentCategoryIds,
            AllowedSignatureTypes = source.AllowedSignatureTypes,
            DefaultTemplateFillMode = source.DefaultTemplateFillMode,
            AllowedAddFileMethods = source.AllowedAddFileMethods
        };
        this._dmsDB.DmsCategories.Add(clone);
        // Saving here assigns clone.Id, which every child row below needs as its CategoryId.
        await this._dmsDB.Instance.SaveChangesAsync();
        // After detaching, later saves leave the category row alone. Children link to it only
        // through the numeric clone.Id.
        this._dmsDB.Instance.Entry(clone).State = EntityState.Detached;

        // The info row is optional. When the source has none, the clone gets none.
        if (source.DmsCategoryInfo is not null)
        {
            this._dmsDB.DmsCategoryInfos.Add(new DmsCategoryInfo
            {
                CategoryId = clone.Id,
                InfoText = source.DmsCategoryInfo.InfoText,
                Schedule = source.DmsCategoryInfo.Schedule,
                Address = source.DmsCategoryInfo.Address,
                EmailAddress = source.DmsCategoryInfo.EmailAddress,
                EmailSubject = source.DmsCategoryInfo.EmailSubject,
                EmailTemplate = source.DmsCategoryInfo.EmailTemplate,
                RequiredDocuments = source.DmsCategoryInfo.RequiredDocuments,
                HasOnlineSubmission = source.DmsCategoryInfo.HasOnlineSubmission,
                HasPhysicalSubmission = source.DmsCategoryInfo.HasPhysicalSubmission,
                HasEmailSubmission = source.DmsCategoryInfo.HasEmailSubmission,
                HasDocuboxSubmission = source.DmsCategoryInfo.HasDocuboxSubmission
            });
        }

        // Inactive registers are dropped. Each copy is tied to the target unit and marked active.
        foreach (DmsSecondaryRegister register in source.DmsSecondaryRegisters.Where(r => r.IsActive))
        {
            this._dmsDB.DmsSecondaryRegisters.Add(new DmsSecondaryRegister
            {
                CategoryId = clone.Id,
                UnitId = targetUnitId,
                IsActive = true,
                RegisterName = register.RegisterName,
                RegistryFormat = register.RegistryFormat,
                RegistryStartNumber = register.RegistryStartNumber,
                RegistryResetPolicy = register.RegistryResetPolicy,
                StampX = register.StampX,
                StampY = register.StampY,
                SkipSecondaryStamp = register.SkipSecondaryStamp
            });
        }

        foreach (DmsCategoryStandardForm form in source.DmsCategoryStandardForms)
        {
            // Makes a new folder row under the clone, with its own file and blob. A form with no
            // folder gets a null FileFolderId.
            int? folderId = await this.CloneFolderToUnit(form.FileFolder, targetUnitId, clone.Id);
            this._dmsDB.DmsCategoryStandardForms.Add(new DmsCategoryStandardForm
            {
                CategoryId = clone.Id,
                Name = form.Name,
                FileFolderId = folderId,
                SortOrder = form.SortOrder
            });
        }

        foreach (DmsPublicViewConfig config in source.DmsPublicViewConfigs)
        {
            DmsFilesFolder? configFolder = null;
            // When there is no folder id, or no row matches it, configFolder stays null and
            // CloneFolderToUnit returns null.
            if (config.FileFolderId.HasValue)
            {
                configFolder = await this._dmsDB.DmsFilesFolders
                    .Include(ff => ff.File)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(ff => ff.Id == config.FileFolderId.Value);
            }

            int? configFolderId = await this.CloneFolderToUnit(configFolder, targetUnitId, clone.Id);

            // CreatedAt is set to the time of cloning, while CreatedBy and Version are kept from
            // the source config.
            this._dmsDB.DmsPublicViewConfigs.Add(new DmsPublicViewConfig
            {
                Key = await this.GenerateUniqueConfigKeyForCategory(config.Key, clone.Id),
                UnitId = targetUnitId,
                CategoryId = clone.Id,
                SelectedCodesJson = config.SelectedCodesJson,
                HeadersJson = config.HeadersJson,
                FileFolderId = configFolderId,
                UseLabelsAsHeaders = config.UseLabelsAsHeaders,
                Version = config.Version,
                CreatedAt = DateTime.Now,
                CreatedBy = config.CreatedBy,
                RefreshSec = config.RefreshSec,
                ColumnConfigJson = config.ColumnConfigJson,
                PublicFilesEnabled = config.PublicFilesEnabled,
                IsActive = config.IsActive,
                AnonymizePublicFiles = config.AnonymizePublicFiles
            });
        }

        // Maps each source field id to its new entity, so that Sum sources can be remapped once
        // every new field has an id.
        var clonedFields = new Dictionary<int, DmsExtraField>();
        foreach (DmsExtraField field in source.DmsExtraFields)
        {
            DmsExtraField newField = new DmsExtraField
            {
                Name = field.Name,
                Required = field.Required,
                TypeCode = field.TypeCode,
                UnitId = targetUnitId,
                CategoryId = clone.Id,
                ValueList = field.ValueList,
                FileFolderTab = field.FileFolderTab,
                DisplayOrder = field.DisplayOrder,
                IsFromTemplate = field.IsFromTemplate,
                UiTypeCode = field.UiTypeCode,
                DataSourceCode = field.DataSourceCode,
                MinLength = field.MinLength,
                MaxLength = field.MaxLength,
                ValidationType = field.ValidationType,
                Regex = field.Regex,
                DefaultValue = field.DefaultValue,
                DefaultUseCurrentDate = field.DefaultUseCurrentDate,
                DataSourceProperties = field.DataSourceProperties,
                SumEnabled = field.SumEnabled,
                IsApiDriven = field.IsApiDriven,
                ApiMethod = field.ApiMethod,
                ApiUrl = field.ApiUrl,
                ApiBodyTemplate = field.ApiBodyTemplate,
                ApiHeadersJson = field.ApiHeadersJson,
                ApiResponsePath = field.ApiResponsePath,
                ApiKey = field.ApiKey,
                ApiAutoFillOnLoad = field.ApiAutoFillOnLoad,
                ApiOverwriteExistingValue = field.ApiOverwriteExistingValue,
                AlertEnabled = field.AlertEnabled,
                AlertDaysBefore = field.AlertDaysBefore,
                AlertChannels = field.AlertChannels
            };
            this._dmsDB.DmsExtraFields.Add(newField);
            clonedFields[field.Id] = newField;
            // Saving per field assigns newField.Id before its translations reference it. The same
            // call also writes any rows still pending from earlier steps.
            await this._dmsDB.Instance.SaveChangesAsync();

            // These translations are only added to the context here. The next save, or the final
            // one, writes them.
            foreach (DmsExtraFieldsTranslation translation in field.DmsExtraFieldsTranslations)
            {
                this._dmsDB.DmsExtraFieldsTranslations.Add(new DmsExtraFieldsTranslation
                {
                    ExtraFieldId = newField.Id,
                    LanguageId = translation.LanguageId,
                    Name = translation.Name
                });
            }
        }

        // A Sum field's sources point at the cloned fields of the new category.
        foreach (DmsExtraField sum in clonedFields.Values.Where(f => f.TypeCode == ExtendedMetadata.Sum))
            sum.DataSourceProperties = System.Text.Json.JsonSerializer.Serialize(CalculatedMetadata.SourceIds(sum.DataSourceProperties).Select(id => clonedFields.TryGetValue(id, out var f) ? f.Id : id));

        // Category translations are read by the source id in a separate query.
        List<DmsCategoriesTranslation> categoryTranslations = await this._dmsDB.DmsCategoriesTranslations
            .AsNoTracking()
            .Where(t => t.CategoryId == sourceCategoryId)
            .ToListAsync();

        // Each copy keeps the source's LanguageId and Name but points at clone.Id.
        foreach (DmsCategoriesTranslation translation in categoryTranslations)
        {
            this._dmsDB.DmsCategoriesTranslations.Add(new DmsCategoriesTranslation
            {
                CategoryId = clone.Id,
                LanguageId = translation.LanguageId,
                Name = translation.Name
            });
        }

        // Writes what is still pending: the last field's translations, the category translations
        // and the rewritten Sum DataSourceProperties. Commit comes only after this save succeeds.
        await this._dmsDB.Instance.SaveChangesAsync();
        await transaction.CommitAsync();
        return true;
    }

    /// <summary>The target unit's fee with the same code, else a copy of the fee in the target unit.</summary>
    private async Task<int?> CloneOrGetPaymentFee(DmsPaymentFee? fee, int targetUnitId)
    {
        // With no fee on the source, the clone has no fee id.
        if (fee is null) return null;
        // Matches on unit and code only. An existing fee is reused as it is, even if its amount or
        // name differs from the source.
        var existing = await this._dmsDB.DmsPaymentFees.FirstOrDefaultAsync(f => f.UnitId == targetUnitId && f.Code == fee.Code);
        if (existing is not null) return existing.Id;
        // A new fee is created only when the target unit has none with that code.
        var copy = new DmsPaymentFee { UnitId = targetUnitId, Code = fee.Code, Name = fee.Name, Amount = fee.Amount, PaymentNotice = fee.PaymentNotice, IsActive = fee.IsActive };
        this._dmsDB.DmsPaymentFees.Add(copy);
        await this._dmsDB.Instance.SaveChangesAsync();
        return copy.Id;
    }

    /// <summary>A copy of the file, its bytes written to a new blob, owned by the target unit.</summary>
    private async Task<int?> CloneFileToUnit(DmsFile? file, int targetUnitId)
    {
        // No source file gives a null id.
        if (file is null) return null;
        string? url = file.Url;
        // A null or empty URL is copied as it is, and no blob is read or written.
        if (!string.IsNullOrEmpty(file.Url))
        {
            // Keeps the path up to and including the last '/', then swaps the name for 32 hex
            // digits plus the original extension, e.g. ".../docs/a.pdf" becomes ".../docs/<32
            // hex>.pdf". Without a '/', LastIndexOf gives -1, the prefix is empty and only the new
            // name remains.
            url = file.Url[..(file.Url.LastIndexOf('/') + 1)] + Guid.NewGuid().ToString("N") + Path.GetExtension(file.Url);
            // The whole source blob is read into a byte array, then written to the new URL.
            await _azureBlobService.WriteBlobFromByteArray(url, await _azureBlobService.ReadBlobInByteArray(file.Url));
        }
        // Date and EntryDate are set to now. The other metadata comes from the source file.
        var copy = new DmsFile { Name = file.Name, Url = url, FilePath = file.FilePath, Type = file.Type, Size = file.Size, UnitId = targetUnitId, Date = DateTime.Now, EntryDate = DateTime.Now, FileExtension = file.FileExtension };
        this._dmsDB.DmsFiles.Add(copy);
        await this._dmsDB.Instance.SaveChangesAsync();
        return copy.Id;
    }

    /// <summary>A copy of the folder row and its file in the target unit, under the new category.</summary>
    private async Task<int?> CloneFolderToUnit(DmsFilesFolder? folder, int targetUnitId, int categoryId)
    {
        // No source folder gives a null id, which leaves the referencing row without a folder.
        if (folder is null) return null;
        // A folder with no file gets a null FileId, because CloneFileToUnit returns null for it.
        var copy = new DmsFilesFolder { Name = folder.Name, UnitId = targetUnitId, CategoryId = categoryId, IsFolder = folder.IsFolder, IsPublic = folder.IsPublic, IsCurrentVersion = folder.IsCurrentVersion, EntryDate = DateTime.Now, FileId = await CloneFileToUnit(folder.File, targetUnitId) };
        this._dmsDB.DmsFilesFolders.Add(copy);
        // Saving assigns copy.Id for the caller. It also writes any other rows pending in the
        // context.
        await this._dmsDB.Instance.SaveChangesAsync();
        return copy.Id;
    }

    /// <summary>The source key suffixed with the new category id, made unique among the stored keys.</summary>
    private async Task<string> GenerateUniqueConfigKeyForCategory(string key, int categoryId)
    {
        // First tries key-categoryId, e.g. "orar" with category 57 gives "orar-57".
        var candidate = $"{key}-{categoryId}";
        // Looks for the key among all stored configs, not just this category's. Each clash builds
        // a new candidate from the first six hex digits of a fresh GUID, e.g. "orar-57-3fa9c1",
        // and the loop repeats until the key is free.
        while (await this._dmsDB.DmsPublicViewConfigs.AnyAsync(c => c.Key == candidate))
            candidate = $"{key}-{categoryId}-{Guid.NewGuid().ToString("N")[..6]}";
        return candidate;
    }
}
