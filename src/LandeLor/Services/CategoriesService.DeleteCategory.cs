using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Performs hard delete on a category with full related-data cascade.
        ///
        /// Only superAdmin users may delete a category. The delete operation does all of the following in one transaction,
        /// holding a per-unit advisory lock:
        /// - DMS_FileVersions deleted (filtered by file folders of the category)
        /// - DMS_ExtraFieldValues deleted (filtered by file folders of the category)
        /// - Tags cleared from the file folders of the category
        /// - DMS_FilesPermissions deleted (filtered by file folders of the category)
        /// - DMS_Registers deleted (filtered by file folders of the category)
        /// - DMS_Notifications deleted (filtered by file folders of the category)
        /// - DMS_StepGroups deleted (filtered by file folders of the category)
        /// - DMS_ClarificationUploadeds deleted (filtered by file folders of the category)
        /// - DMS_ClarificationRequests deleted together with all their category links (filtered by file folders of the category)
        /// - DMS_AIImportFiles deleted (filtered by file folders of the category)
        /// - DMS_FilesFolders deleted (entire category)
        /// - DMS_Files deleted when no file folder references them any more
        /// - DMS_CategoriesTranslations deleted (for the category)
        /// - DMS_DocumentsPermissionsOnFlowSteps deleted (matched by CategoryId)
        /// - DMS_ExtraFieldsTranslations deleted (filtered by deleted extra fields)
        /// - DMS_MetadataPermissionsOnFlowSteps deleted (filtered by deleted extra fields)
        /// - DMS_ExtraFields deleted (all rows in the category/unit)
        /// - DMS_FlowStepApiTriggers deleted (matched via flow template steps on the to-be-deleted templates)
        /// - DMS_FlowTamplateSteps deleted (for the to-be-deleted templates)
        /// - DMS_FlowTamplates deleted (for the category)
        /// - DMS_Categories row deleted
        ///
        /// Returns false when the category does not exist in the unit.
        /// </summary>
        /// <param name="categoryId">The category ID to delete.</param>
        /// <param name="unitId">The unit ID the category belongs to.</param>
        /// <param name="isSuperAdmin">Indicates whether the authenticated user is superAdmin. Only superAdmin use this method.</param>
        public async Task<bool> DeleteCategory(int categoryId, int unitId, bool isSuperAdmin)
        {
            // The check runs before a transaction is opened, so an unauthorised call touches
            // neither the database nor the lock.
            if (!isSuperAdmin)
                throw new UnauthorizedAccessException("Doar utilizatorii de tip superAdmin pot șterge definitiv o categorie.");

            // Every SaveChangesAsync below writes inside this one transaction, so a failure at any
            // stage undoes the earlier stages as well.
            await using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();
            try
            {
                // Prevent parallel category deletions per unit
                await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync(
                    $"SELECT pg_advisory_xact_lock(1431196499, {unitId})");

                var category = await _dmsDB.DmsCategories
                    .FirstOrDefaultAsync(c => c.Id == categoryId && c.UnitId == unitId);

                // Returning inside the using block disposes the transaction without commit, so the
                // lock is released and nothing is written.
                if (category == null)
                    return false;

                // Called before anything is collected or removed, so if it throws the catch rolls
                // back a transaction that has changed nothing yet.
                await EnsureCategoryRegistersUnusedAsync(categoryId);

                // --- Collect IDs of all to-be-deleted data ---

                // Flow templates for this category
                var flowTemplateIdsToDelete = await _dmsDB.DmsFlowTamplates
                    .Where(x => x.CategoryId == categoryId)
                    .Select(x => x.Id)
                    .ToListAsync();

                // Extra field IDs are gathered up front, and filtered by both unit and category,
                // so the later translation, permission and field deletions work on the same fixed
                // set.
                var extraFieldIdsToDelete = await _dmsDB.DmsExtraFields
                    .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
                    .Select(x => x.Id)
                    .ToListAsync();

                // File folders belonging to this category
                var fileFolders = await _dmsDB.DmsFilesFolders
                    .Where(ff => ff.CategoryId == categoryId && ff.UnitId == unitId)
                    .ToListAsync();

                // Collect IDs before any updates wipe category references
                var fileFolderIds = fileFolders.Select(ff => ff.Id).ToList();
                // FileIds are taken before the folders are removed, because afterwards the folder
                // rows no longer exist to say which files they pointed to; Distinct keeps a file
                // shared by two folders of the category from being handled twice.
                var fileIds = fileFolders
                    .Where(ff => ff.FileId.HasValue)
                    .Select(ff => ff.FileId!.Value)
                    .Distinct()
                    .ToList();

                // CRITICAL: Remove child records in the correct order to avoid FK violations.
                
                if (fileFolderIds.Count > 0)
                {
                    // 1. Remove FileVersions (references FileFolderId)
                    var fileVersions = await _dmsDB.DmsFileVersions
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId!.Value))
                        .ToListAsync();
                    // Each RemoveRange only marks rows for deletion; nothing reaches the database
                    // until the SaveChangesAsync after the folder removal.
                    if (fileVersions.Count > 0) _dmsDB.DmsFileVersions.RemoveRange(fileVersions);
                    
                    // 2. Remove ExtraFieldValues (references FileFolderId)
                    var batch = await _dmsDB.DmsExtraFieldValues
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId!.Value))
                        .Where(x => x.UnitId == unitId)
                        .ToListAsync();
                    if (batch.Count > 0) _dmsDB.DmsExtraFieldValues.RemoveRange(batch);

                    // 3. Clear tags of the file folders
                    var taggedFolders = await _dmsDB.DmsFilesFolders
                        .Include(x => x.Tags)
                        .Where(x => fileFolderIds.Contains(x.Id) && x.UnitId == unitId)
                        .ToListAsync();
                    // Clearing the loaded Tags collection makes the context delete the folder-tag
                    // link rows on save, so the folders can be removed without link rows still
                    // pointing at them.
                    foreach (var taggedFolder in taggedFolders)
                    {
                        taggedFolder.Tags.Clear();
                    }

                    // 4. Remove FilesPermissions (references FileFolderId)
                    var filePermissions = await _dmsDB.DmsFilesPermissions
                        .Where(x => fileFolderIds.Contains(x.FileFolderId))
                        .ToListAsync();
                    if (filePermissions.Count > 0) _dmsDB.DmsFilesPermissions.RemoveRange(filePermissions);

                    // 5. Remove Registers (references FileFolderId)
                    var registers = await _dmsDB.DmsRegisters
                        .Where(x => fileFolderIds.Contains(x.FileFolderId) && x.UnitId == unitId)
                        .ToListAsync();
                    if (registers.Count > 0) _dmsDB.DmsRegisters.RemoveRange(registers);

                    // 6. Remove Notifications (references FileFolderId)
                    var notifications = await _dmsDB.DmsNotifications
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId!.Value) && x.UnitId == unitId)
                        .ToListAsync();
                    if (notifications.Count > 0) _dmsDB.DmsNotifications.RemoveRange(notifications);

                    // 7. Remove StepGroups (references FileFolderId)
                    var stepGroups = await _dmsDB.DmsStepGroups
                        .Where(x => fileFolderIds.Contains(x.FileFolderId))
                        .ToListAsync();
                    if (stepGroups.Count > 0) _dmsDB.DmsStepGroups.RemoveRange(stepGroups);

                    // 8. Remove ClarificationUploadeds (references FileFolderId)
                    var clarificationUploads = await _dmsDB.DmsClarificationUploadeds
                        .Where(x => fileFolderIds.Contains(x.FileFolderId))
                        .ToListAsync();
                    if (clarificationUploads.Count > 0) _dmsDB.DmsClarificationUploadeds.RemoveRange(clarificationUploads);

                    // 9. Remove ClarificationRequests (references SourceFileFolderId)
                    var clarificationRequests = await _dmsDB.DmsClarificationRequests
                        .Where(x => fileFolderIds.Contains(x.SourceFileFolderId))
                        .ToListAsync();
                    // Link rows are removed along with their requests, so no link is left pointing
                    // to a deleted request.
                    if (clarificationRequests.Count > 0)
                    {
                        var requestIds = clarificationRequests.Select(x => x.Id).ToList();
                        // Every link of these requests is removed, including links to other
                        // categories.
                        var requestCategoryLinks = await _dmsDB.DmsClarificationRequestCategories
                            .Where(x => requestIds.Contains(x.RequestId))
                            .ToListAsync();
                        if (requestCategoryLinks.Count > 0) _dmsDB.DmsClarificationRequestCategories.RemoveRange(requestCategoryLinks);
                        _dmsDB.DmsClarificationRequests.RemoveRange(clarificationRequests);
                    }

                    // 10. Remove AIImportFiles (references FileFolderId)
                    var aiImportFiles = await _dmsDB.DmsAiimportFiles
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId!.Value))
                        .ToListAsync();
                    if (aiImportFiles.Count > 0) _dmsDB.DmsAiimportFiles.RemoveRange(aiImportFiles);

                    // Folders are removed last in this block, after every row that references
                    // them, and saved together so the database sees the children gone before the
                    // parents.
                    _dmsDB.DmsFilesFolders.RemoveRange(fileFolders);
                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // Delete files that are no longer referenced by any file folder
                if (fileIds.Count > 0)
                {
                    // This runs after the folders were deleted and saved, so any FileId still
                    // found here is used by a folder outside this category and that file must be
                    // kept.
                    var stillReferencedFileIds = await _dmsDB.DmsFilesFolders
                        .Where(ff => ff.FileId != null && fileIds.Contains(ff.FileId!.Value))
                        .Select(ff => ff.FileId!.Value)
                        .Distinct()
                        .ToListAsync();

                    // Example: fileIds {4, 7, 9} with 7 still used elsewhere leaves {4, 9} to
                    // delete.
                    var fileIdsToDelete = fileIds
                        .Except(stillReferencedFileIds)
                        .ToList();

                    if (fileIdsToDelete.Count > 0)
                    {
                        // The unit filter means a file is deleted only when it belongs to the same
                        // unit as the category.
                        var files = await _dmsDB.DmsFiles
                            .Where(x => fileIdsToDelete.Contains(x.Id) && x.UnitId == unitId)
                            .ToListAsync();
                        if (files.Count > 0) _dmsDB.DmsFiles.RemoveRange(files);
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                }

                var categoryTranslations = await _dmsDB.DmsCategoriesTranslations
                    .Where(x => x.CategoryId == categoryId)
                    .ToListAsync();
                if (categoryTranslations.Count > 0)
                    _dmsDB.DmsCategoriesTranslations.RemoveRange(categoryTranslations);

                var docPermsOnStep = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                    .Where(x => x.CategoryId == categoryId)
                    .ToListAsync();
                if (docPermsOnStep.Count > 0)
                    _dmsDB.DmsDocumentsPermissionsOnFlowSteps.RemoveRange(docPermsOnStep);

                // Translations and document permissions on flow steps are saved before extra
                // fields and flow templates are touched, keeping the same child-before-parent
                // order as the rest of the method.
                await _dmsDB.Instance.SaveChangesAsync();

                // With no extra fields in the category, this whole stage and its save are skipped.
                if (extraFieldIdsToDelete.Count > 0)
                {
                    var extraFieldsTranslations = await _dmsDB.DmsExtraFieldsTranslations
                        .Where(x => x.ExtraFieldId != null && extraFieldIdsToDelete.Contains(x.ExtraFieldId!.Value))
                        .ToListAsync();
                    if (extraFieldsTranslations.Count > 0)
                        _dmsDB.DmsExtraFieldsTranslations.RemoveRange(extraFieldsTranslations);

                    var metaPerms = await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                        .Where(x => extraFieldIdsToDelete.Contains(x.ExtraFieldId) && x.UnitId == unitId)
                        .ToListAsync();
                    if (metaPerms.Count > 0)
                        _dmsDB.DmsMetadataPermissionsOnFlowSteps.RemoveRange(metaPerms);

                    var extraFields = await _dmsDB.DmsExtraFields
                        .Where(x => extraFieldIdsToDelete.Contains(x.Id) && x.UnitId == unitId)
                        .ToListAsync();
                    if (extraFields.Count > 0)
                        _dmsDB.DmsExtraFields.RemoveRange(extraFields);

                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // A category without flow templates skips both the step lookup and the template
                // delete.
                if (flowTemplateIdsToDelete.Count > 0)
                {
                    // Steps are loaded first because API triggers point to step IDs rather than
                    // template IDs; triggers go before steps, and steps before templates.
                    var steps = await _dmsDB.DmsFlowTamplateSteps
                        .Where(x => x.FlowTamplateId != null && flowTemplateIdsToDelete.Contains(x.FlowTamplateId!.Value))
                        .ToListAsync();

                    if (steps.Count > 0)
                    {
                        var flowStepIds = steps.Select(x => x.Id).ToList();
                        var triggers = await _dmsDB.DmsFlowStepApiTriggers
                            .Where(x => flowStepIds.Contains(x.FlowTemplateStepId) && x.UnitId == unitId)
                            .ToListAsync();
                        if (triggers.Count > 0)
                            _dmsDB.DmsFlowStepApiTriggers.RemoveRange(triggers);

                        _dmsDB.DmsFlowTamplateSteps.RemoveRange(steps);
                    }

                    var flowTemplates = await _dmsDB.DmsFlowTamplates
                        .Where(x => flowTemplateIdsToDelete.Contains(x.Id))
                        .ToListAsync();
                    if (flowTemplates.Count > 0)
                        _dmsDB.DmsFlowTamplates.RemoveRange(flowTemplates);

                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // The category row is deleted last, once every dependent row has been saved away.
                _dmsDB.DmsCategories.Remove(category);
                await _dmsDB.Instance.SaveChangesAsync();

                await transaction.CommitAsync();
                return true;
            }
            catch (Exception)
            {
                // Rolls back every stage saved so far and releases the transaction-scoped lock;
                // the exception is rethrown so the caller still sees the failure.
                await transaction.RollbackAsync();
                throw;
            }
        }
    }
}
