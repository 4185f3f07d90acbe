/*
 * Removes a document or folder from a workflow step and deactivates every active link that touches
 * it or any file sharing its version group. The item is loaded within the unit, checked against
 * the ids WorkflowAddedFilePolicy allows under its parent, and deleted through the document
 * management service. The steps run inside one serializable transaction.
 */
using DocumentFormat.OpenXml.Bibliography;
using DocumentFormat.OpenXml.InkML;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<bool> AddFilesOrFolderAsync(
        int workflowFolderId,
        int fileFolderId,
        int userId,
        int unitId
        )
        {
            // Serializable isolation keeps the permission check, the delete and the link updates
            // consistent; returning early or throwing disposes the transaction uncommitted, so it
            // rolls back.
            using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            var dmsFilesFolder = await _dmsDB.DmsFilesFolders
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == fileFolderId && f.UnitId == unitId && f.DeletedDate == null);

            // A missing, deleted or other-unit item, or one with no parent, returns false before
            // anything changes.
            if (dmsFilesFolder?.ParentId == null)
                return false;
            var parentDocumentIds = await WorkflowAddedFilePolicy.DeletableIdsAsync(_dmsDB, dmsFilesFolder.ParentId.Value, workflowFolderId, userId, unitId);
            // Only children of the parent that the policy lists for this user, step and unit may
            // be deleted; anything else throws.
            if (!parentDocumentIds.Contains(fileFolderId))
                throw new UnauthorizedAccessException(
                    "Poți șterge doar documentele adăugate de tine în acest pas, cât timp pasul este în lucru la tine.");

            var deleted = await _documentManagementServices.DeleteFilesOrFolders(fileFolderId);
            if (deleted)
            {
                // The first version row decides the group; with no row, versionId is null and only
                // the item itself is used.
                var versionId = await _dmsDB.DmsFileVersions
                .Where(v => v.FileFolderId == fileFolderId)
                .Select(v => v.VersionId)
                .FirstOrDefaultAsync();

                List<int> documentIds;
                if (versionId!.HasValue)
                {
                    documentIds = await _dmsDB.DmsFileVersions.Where(v => v.VersionId == versionId && v.FileFolderId != null).Select(v => v.FileFolderId!.Value).ToListAsync();

                }
                else
                {
                    documentIds = new List<int>();
                }
                // The item may already be in the list; the duplicate does not change Contains.
                documentIds.Add(fileFolderId);
                var existing = await _dmsDB.DmsLinkedDocuments
        .Where(l =>
            l.UnitId == unitId &&
            l.IsActive &&
            (
                // link-urile în care unul dintre curent e SOURCE
                documentIds.Contains(l.SourceFileFolderId)
                ||
                // link-urile în care unul dintre curent e TARGET
                documentIds.Contains(l.TargetFileFolderId)
            )
        )
        .ToListAsync();

                foreach (var item in existing)
                {
                    // Links are kept but flagged inactive; the flags are saved on the next line.
                    item.IsActive = false;
                }

                await _dmsDB.Instance.SaveChangesAsync();
            }

            // Commit also runs when the delete reported false, so the result is returned
            // unchanged.
            await transaction.CommitAsync();
            return deleted;
        }
    }
}
