/*
 * Empties a document category for super-admin callers by deleting all of its folder entries, every
 * row that hangs off them, and the files those entries pointed to once no other folder entry still
 * uses them. The category row itself is kept. Work happens in two save rounds: first the
 * dependents and folder entries are removed and saved, then the files that are now unreferenced
 * are removed and saved. Both rounds run inside one database transaction, so any failure rolls
 * back all of it and the exception is rethrown.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Returns false when no category has this id, and true after the commit. A non-super-admin
        /// caller gets UnauthorizedAccessException before any database access.
        /// </summary>
        public async Task<bool> EmptyCategoryAsync(int categoryId, bool isSuperAdmin)
        {
            if (!isSuperAdmin) throw new UnauthorizedAccessException("Doar utilizatorii de tip superAdmin pot goli o categorie.");

            var category = await _dmsDB.DmsCategories.FirstOrDefaultAsync(c => c.Id == categoryId);
            if (category == null) return false;

            // The category's unit is used to scope the folder, extra-field-value, tag, register,
            // notification and file queries below; the other dependent queries match on folder ids
            // alone.
            int? unitId = category.UnitId;

            // A single transaction spans both SaveChangesAsync calls, so folder deletion and file
            // deletion either commit together or not at all.
            await using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();
            try
            {
                var categoryFolders = await _dmsDB.DmsFilesFolders
                    .Where(ff => ff.CategoryId == categoryId && ff.UnitId == unitId)
                    .ToListAsync();

                // All ids are collected in memory before anything is removed, because the later
                // queries match against these lists.
                var fileFolderIds = categoryFolders
                    .Select(ff => ff.Id)
                    .ToList();

                // File ids must be captured now, since the FileId links disappear once the folder
                // entries are saved as deleted. Distinct collapses several folder entries that
                // point to the same file.
                var fileIds = categoryFolders
                    .Where(ff => ff.FileId != null)
                    .Select(ff => ff.FileId!.Value)
                    .Distinct()
                    .ToList();

                // With no folder entries there is nothing to detach, and fileIds is empty as well,
                // so the method only commits an empty transaction.
                if (fileFolderIds.Count > 0)
                {
                    // Delete FileVersions (FileFolderId)
                    var versions = await _dmsDB.DmsFileVersions
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId.Value))
                        .ToListAsync();
                    if (versions.Count > 0) _dmsDB.DmsFileVersions.RemoveRange(versions);

                    // Delete ExtraFieldValues (FileFolderId)
                    var efv = await _dmsDB.DmsExtraFieldValues
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId.Value) && x.UnitId == unitId)
                        .ToListAsync();
                    if (efv.Count > 0) _dmsDB.DmsExtraFieldValues.RemoveRange(efv);

                    // Unlink tags
                    var folders = await _dmsDB.DmsFilesFolders
                        .Include(x => x.Tags)
                        .Where(x => fileFolderIds.Contains(x.Id) && x.UnitId == unitId)
                        .ToListAsync();
                    // Clearing the loaded Tags collections removes only the tag links. The tags
                    // themselves stay. Include is needed so the context knows which links exist.
                    foreach (var f in folders) f.Tags.Clear();

                    // Permissions
                    var perms = await _dmsDB.DmsFilesPermissions.Where(x => fileFolderIds.Contains(x.FileFolderId)).ToListAsync();
                    if (perms.Count > 0) _dmsDB.DmsFilesPermissions.RemoveRange(perms);

                    // Registers
                    var regs = await _dmsDB.DmsRegisters
                        .Where(x => fileFolderIds.Contains(x.FileFolderId) && x.UnitId == unitId)
                        .ToListAsync();
                    if (regs.Count > 0) _dmsDB.DmsRegisters.RemoveRange(regs);

                    // Notifications (FileFolderId nullable)
                    var notifs = await _dmsDB.DmsNotifications
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId.Value) && x.UnitId == unitId)
                        .ToListAsync();
                    if (notifs.Count > 0) _dmsDB.DmsNotifications.RemoveRange(notifs);

                    //  - Signing steps (DmsStepGroups) that reference the file folders
                    //  - Uploaded clarifications attached to the folders
                    //  - Clarification requests whose source folder is in this category
                    var stepGroups = await _dmsDB.DmsStepGroups
                        .Where(x => fileFolderIds.Contains(x.FileFolderId))
                        .ToListAsync();
                    if (stepGroups.Count > 0) _dmsDB.DmsStepGroups.RemoveRange(stepGroups);

                    var upCls = await _dmsDB.DmsClarificationUploadeds
                        .Where(x => fileFolderIds.Contains(x.FileFolderId))
                        .ToListAsync();
                    if (upCls.Count > 0) _dmsDB.DmsClarificationUploadeds.RemoveRange(upCls);

                    var closedReqs = await _dmsDB.DmsClarificationRequests
                        .Where(x => fileFolderIds.Contains(x.SourceFileFolderId))
                        .ToListAsync();
                    if (closedReqs.Count > 0)
                    {
                        // Category links of each clarification request are removed along with the
                        // requests they belong to.
                        var reqIds = closedReqs.Select(x => x.Id).ToList();
                        var reqCats = await _dmsDB.DmsClarificationRequestCategories
                            .Where(x => reqIds.Contains(x.RequestId))
                            .ToListAsync();
                        if (reqCats.Count > 0) _dmsDB.DmsClarificationRequestCategories.RemoveRange(reqCats);
                        _dmsDB.DmsClarificationRequests.RemoveRange(closedReqs);
                    }

                    // AI import records bound to this category's folders
                    var aiCrops = await _dmsDB.DmsAiimportFiles
                        .Where(x => x.FileFolderId != null && fileFolderIds.Contains(x.FileFolderId.Value))
                        .ToListAsync();
                    if (aiCrops.Count > 0) _dmsDB.DmsAiimportFiles.RemoveRange(aiCrops);

                    // Folders
                    _dmsDB.DmsFilesFolders.RemoveRange(categoryFolders);

                    // This flush must happen before the file step, because the remaining-reference
                    // query reads the database and must no longer see the deleted entries.
                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // ========================================================
                //  DmsFiles din categorie
                // ========================================================
                if (fileIds.Count > 0)
                {
                    // Dissociate files to avoid 'RESTRICT' if referenced by other Folders (outside this category)
                    var remainingFileIds = await _dmsDB.DmsFilesFolders
                        .Where(ff => ff.FileId != null && fileIds.Contains(ff.FileId.Value))
                        .Select(ff => ff.FileId!.Value)
                        .Distinct()
                        .ToListAsync();

                    // Example: fileIds is {5, 7} and a folder entry in another category still
                    // points to 7. remainingFileIds is then {7}, so only file 5 is deleted.
                    var fileIdsToDelete = fileIds.Except(remainingFileIds).ToList();

                    if (fileIdsToDelete.Count > 0)
                    {
                        // The unit filter means a matching id that belongs to another unit is left
                        // untouched.
                        var files = await _dmsDB.DmsFiles
                            .Where(x => fileIdsToDelete.Contains(x.Id) && x.UnitId == unitId)
                            .ToListAsync();

                        if (files.Count > 0) _dmsDB.DmsFiles.RemoveRange(files);
                        // This second save happens only when some file was eligible for deletion.
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                }

                await transaction.CommitAsync();
                return true;
            }
            catch
            {
                // Rolling back discards the changes from both save rounds, and the bare throw
                // keeps the original exception and stack trace for the caller.
                await transaction.RollbackAsync();
                throw;
            }
        }
    }
}
