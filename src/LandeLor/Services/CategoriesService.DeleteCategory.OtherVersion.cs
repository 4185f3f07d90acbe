/*
 * Hard-deletes one category of a unit together with the rows that hang off it: its folder entries
 * with their versions, field values, permissions, notifications, step groups and clarification
 * rows, its flow templates and steps with their API triggers, its translations, and the files
 * imported for it. The category is first checked to belong to the unit and to be owned. Then,
 * inside one database transaction, each dependent set is read untracked, and the sets are removed
 * one at a time with a save after each, dependents before the rows they point to. Direct
 * subcategories are kept and moved to the top level. Any failure inside the transaction rolls it
 * back and yields false.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.DTOs;
using System.Linq;
using System.Text.Json;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Throws, rather than returning false, when the category is missing from the unit or is
        /// not owned, because those two checks run before the try block that turns errors into
        /// false.
        /// </summary>
        public async Task<bool> DeleteCategory(int categoryId, int unitId, bool isSuperAdmin = false)
        {
            ArgumentNullException.ThrowIfNull(categoryId, nameof(categoryId));
            ArgumentNullException.ThrowIfNull(unitId, nameof(unitId));

            // Loaded untracked; the Remove near the end attaches it by key, so deleting it needs
            // no tracked copy.
            var category = await _dmsDB.DmsCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == categoryId && x.UnitId == unitId)
                ?? throw new Exception($"Category with id {categoryId} not found.");

            if (!category.IsOwner)
            {
                throw new Exception($"Category with id {categoryId} cannot be deleted because its not the owner");
            }

            // await using disposes the transaction when the method leaves; only the commit at the
            // end makes the deletes permanent, so a return through the catch leaves the database
            // as it was.
            await using var transaction = await _dmsDB.Database.BeginTransactionAsync();
            try
            {
                // Ids of the folder entries filed under this category. Many lookups below key on
                // these ids, and each of those skips its query and uses an empty list when there
                // are none.
                var folderIds = await _dmsDB.DmsFilesFolders
                    .AsNoTracking()
                    .Where(x => x.CategoryId == categoryId)
                    .Select(x => x.Id)
                    .ToListAsync();

                var folders = folderIds.Count <= 0 ? new List<DmsFilesFolder>() : await _dmsDB.DmsFilesFolders
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.Id))
                    .ToListAsync();

                // Version rows of those entries; the field value and register lookups below are
                // matched through these versions' ids.
                var versions = folderIds.Count <= 0 ? new List<DmsFileVersion>() : await _dmsDB.DmsFileVersions
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.FileFolderId))
                    .ToListAsync();

                var files = versions.Count <= 0 ? new List<DmsFileVersion>() : await _dmsDB.DmsFileVersions
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.Id))
                    .ToListAsync();

                // The FileVersionId != null test stops rows with no version, which ?? 0 turns into
                // 0, from matching a version whose id is 0.
                var extraFieldValues = versions.Count <= 0 ? new List<DmsExtraFieldValue>() : await _dmsDB.DmsExtraFieldValues
                    .AsNoTracking()
                    .Where(x => versions.Select(y => y.Id).Contains(x.FileVersionId ?? 0) && x.FileVersionId != null)
                    .ToListAsync();

                // Entries whose parent is one of the category's folders but which are not in that
                // set themselves. They are removed before the folders, so no row is left pointing
                // at a deleted parent.
                var clarifications = folderIds.Count <= 0 ? new List<DmsFilesFolder>() : await _dmsDB.DmsFilesFolders
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.ParentId ?? 0) && !folderIds.Contains(x.Id))
                    .ToListAsync();

                var filePermissions = folderIds.Count <= 0 ? new List<DmsFilesPermission>() : await _dmsDB.DmsFilesPermissions
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.FilesFolderId))
                    .ToListAsync();

                var filesRegistry = versions.Count <= 0 ? new List<DmsRegister>() : await _dmsDB.DmsRegisters
                    .AsNoTracking()
                    .Where(x => versions.Select(y => y.Id).Contains(x.FileVersionId ?? 0) && x.FileVersionId != null)
                    .ToListAsync();

                var notifications = folderIds.Count <= 0 ? new List<DmsNotification>() : await _dmsDB.DmsNotifications
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.FileFolderId))
                    .ToListAsync();

                var groups = folderIds.Count <= 0 ? new List<DmsStepGroup>() : await _dmsDB.DmsStepGroups
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.FileFolderId))
                    .ToListAsync();

                var clarificationUploaded = folderIds.Count <= 0 ? new List<DmsClarificationUploaded>() : await _dmsDB.DmsClarificationUploaded
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.FileFolderId))
                    .ToListAsync();

                var clarificationRequest = folderIds.Count <= 0 ? new List<DmsClarificationRequest>() : await _dmsDB.DmsClarificationRequests
                    .AsNoTracking()
                    .Where(x => folderIds.Contains(x.FileFolderId))
                    .ToListAsync();

                // This lookup and the ones below keyed on category.Id run even when the category
                // has no folders.
                var clarificationRequestCategory = await _dmsDB.DmsClarificationRequestCategories
                    .AsNoTracking()
                    .Where(x => x.CategoryId == category.Id)
                    .ToListAsync();

                var aiImportFiles = await _dmsDB.DmsAiimportFiles
                    .AsNoTracking()
                    .Where(x => x.CategoryId == category.Id)
                    .ToListAsync();

                var fileIds = new List<int>();
                var sharedFileIds = new List<int>();
                // Imported files are split by IsShared. Both groups are removed later, but only
                // the unshared ids drive the translation, metadata, metadata-permission and
                // flow-step lookups. Example: imports pointing at file 4 (shared) and file 9 give
                // sharedFileIds [4] and fileIds [9]; imports with no FileId leave both lists
                // empty.
                if (aiImportFiles.Count > 0)
                {
                    fileIds = aiImportFiles.Where(x => x.FileId != null).Select(y => y.FileId ?? 0).ToList();
                    if (fileIds.Count > 0)
                    {
                        var filesFiles = await _dmsDB.DmsFiles
                            .AsNoTracking()
                            .Where(x => fileIds.Contains(x.Id))
                            .ToListAsync();

                        sharedFileIds = filesFiles
                            .Where(x => x.IsShared)
                            .Select(x => x.Id)
                            .Distinct()
                            .ToList();

                        fileIds = filesFiles
                            .Where(x => !x.IsShared)
                            .Select(x => x.Id)
                            .Distinct()
                            .ToList();
                    }
                }

                var documentsPermissionsFlowStep = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                    .AsNoTracking()
                    .Where(x => x.CategoryId == category.Id)
                    .ToListAsync();

                var categoriesTranslations = await _dmsDB.DmsCategoriesTranslations
                    .AsNoTracking()
                    .Where(x => x.CategoryId == category.Id)
                    .ToListAsync();

                // The cast is reached only for rows whose FileId is not null, because of the test
                // before it.
                var filesTranslations = fileIds.Count <= 0 ? new List<DmsExtraFieldsTranslation>() : await _dmsDB.DmsExtraFieldsTranslations
                    .AsNoTracking()
                     .Where(x => x.FileId != null && fileIds.Contains((int)x.FileId))
                    .ToListAsync();

                var metadataPermisionsFlowStep = fileIds.Count <= 0 ? new List<DmsMetadataPermissionsOnFlowStep>() : await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                    .AsNoTracking()
                    .Where(x => fileIds.Contains(x.FileId))
                    .ToListAsync();

                var filesMetadata = fileIds.Count <= 0 ? new List<DmsExtraField>() : await _dmsDB.DmsExtraFields
                    .AsNoTracking()
                     .Where(x => x.FileId != null && fileIds.Contains((int)x.FileId))
                    .ToListAsync();

                var flowSteps = await _dmsDB.DmsFlowTamplateSteps
                    .AsNoTracking()
                    .Where(x => x.CategoryId == category.Id)
                    .ToListAsync();

                var flowTemplates = await _dmsDB.DmsFlowTamplates
                    .AsNoTracking()
                    .Where(x => x.CategoryId == category.Id)
                    .ToListAsync();

                // Flow steps tied to the unshared imported files, whatever their category. With no
                // such files the Contains over an empty list matches nothing.
                var parentFiles = await _dmsDB.DmsFlowTamplateSteps
                    .AsNoTracking()
                    .Where(x => x.FileId != null && fileIds.Contains((int)x.FileId))
                    .ToListAsync();

                // Triggers attached to the category's steps and to its templates, each matched
                // through its own nullable link column; a null link becomes 0 and matches no step
                // or template.
                var stepTriggers = flowSteps.Count <= 0 ? new List<DmsFlowStepApiTrigger>() : await _dmsDB.DmsFlowStepApiTriggers
                    .AsNoTracking()
                    .Where(x => flowSteps.Select(y => y.Id).Contains(x.FlowStepApiTriggerId ?? 0))
                    .ToListAsync();

                var templatesTriggers = flowTemplates.Count <= 0 ? new List<DmsFlowStepApiTrigger>() : await _dmsDB.DmsFlowStepApiTriggers
                    .AsNoTracking()
                    .Where(x => flowTemplates.Select(y => y.Id).Contains(x.FlowTemplateTriggerId ?? 0))
                    .ToListAsync();

                // Each RemoveRange is saved on its own, so the DELETE statements reach the
                // database in exactly this order: rows that refer to files, folders, versions,
                // templates and steps go before those rows. An error at any save jumps to the
                // catch, and the rollback undoes the deletes already sent.
                _dmsDB.DmsFlowTamplateSteps.RemoveRange(parentFiles);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsExtraFields.RemoveRange(filesMetadata);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsMetadataPermissionsOnFlowSteps.RemoveRange(metadataPermisionsFlowStep);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsExtraFieldsTranslations.RemoveRange(filesTranslations);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsDocumentsPermissionsOnFlowSteps.RemoveRange(documentsPermissionsFlowStep);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsCategoriesTranslations.RemoveRange(categoriesTranslations);
                await _dmsDB.SaveChangesAsync();
                // Files are removed through a fresh query on the context rather than an untracked
                // list, so only rows that still exist are deleted.
                _dmsDB.DmsFiles.RemoveRange(_dmsDB.DmsFiles.Where(x => fileIds.Contains(x.Id)));
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsFiles.RemoveRange(_dmsDB.DmsFiles.Where(x => sharedFileIds.Contains(x.Id)));
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsAiimportFiles.RemoveRange(aiImportFiles);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsClarificationRequestCategories.RemoveRange(clarificationRequestCategory);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsClarificationRequests.RemoveRange(clarificationRequest);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsClarificationUploaded.RemoveRange(clarificationUploaded);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsStepGroups.RemoveRange(groups);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsNotifications.RemoveRange(notifications);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsRegisters.RemoveRange(filesRegistry);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsFilesPermissions.RemoveRange(filePermissions);
                await _dmsDB.SaveChangesAsync();
                // Entries that hang under the category's folders go before the folders themselves.
                _dmsDB.DmsFilesFolders.RemoveRange(clarifications);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsExtraFieldValues.RemoveRange(extraFieldValues);
                await _dmsDB.SaveChangesAsync();
                // Versions go after the field values and register rows that point at them and
                // before the folder entries they belong to.
                _dmsDB.DmsFileVersions.RemoveRange(versions);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsFilesFolders.RemoveRange(folders);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsFlowStepApiTriggers.RemoveRange(stepTriggers);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsFlowStepApiTriggers.RemoveRange(templatesTriggers);
                await _dmsDB.SaveChangesAsync();
                _dmsDB.DmsFlowTamplates.RemoveRange(flowTemplates);
                await _dmsDB.SaveChangesAsync();
                // Steps already deleted as parentFiles are skipped. Their rows are gone after that
                // save, and deleting them again would make SaveChangesAsync fail with no rows
                // affected, rolling the whole delete back.
                _dmsDB.DmsFlowTamplateSteps.RemoveRange(flowSteps.Where(x => !parentFiles.Select(y => y.Id).Contains(x.Id)));
                await _dmsDB.SaveChangesAsync();

                // Direct subcategories are moved to the top level, not deleted, and saved before
                // the category itself goes, so no child still points at it.
                var children = await _dmsDB.DmsCategories
                    .AsNoTracking()
                    .Where(x => x.ParentId == category.Id)
                    .ToListAsync();

                foreach (var child in children)
                {
                    child.ParentId = null;
                    _dmsDB.DmsCategories.Update(child);
                }
                await _dmsDB.SaveChangesAsync();

                // Attaches the untracked category by key and deletes it.
                _dmsDB.DmsCategories.Remove(category);
                await _dmsDB.SaveChangesAsync();

                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // Any exception, including one from a save above, ends here after the rollback;
                // callers see only false and not the error.
                await transaction.RollbackAsync();
                return false;
            }

            return true;
        }
    }
}
