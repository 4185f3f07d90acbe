using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Gets filenames + direct URLs for a selected file category (same UnitId),
        /// limited to the folder chain of the registered system root.
        /// Only returns rows where FileId is not null (real file attachment).
        /// </summary>
        private async Task<List<(string Name, string WebUrl, string MimeType)>> GetRegisteredSystemFileAttachmentsAsync(
            int anyFileFolderIdInFlow,
            int unitId,
            List<int> categoryIds)
        {
            // No categories would match nothing, so the database is not queried.
            if (categoryIds == null || categoryIds.Count == 0)
                return new List<(string, string, string)>();

            var registeredSystemRootId = await GetRegisteredSystemRootAsync(anyFileFolderIdInFlow);

            var fileFolderIds = await GetAllCurrentFileFolderIdsUnderFolderAsync(registeredSystemRootId);

            var rows = await _dmsDB.DmsFilesFolders
                .Include(x => x.File)
                .Where(x =>
                    fileFolderIds.Contains(x.Id) &&
                    x.UnitId == unitId &&
                    x.FileId != null &&              // only real attachments
                    x.File != null &&
                    x.DeletedDate == null &&
                    x.IsCurrentVersion == true &&
                    x.CategoryId != null &&
                    categoryIds.Contains(x.CategoryId.Value)
                )
                .Select(x => new
                {
                    FileName = x.File!.Name,
                    WebUrl = x.File!.Url,
                    MimeType = x.File!.Type
                })
                .ToListAsync();

            // Rows without a link cannot be sent, so they are dropped. A blank type falls back to
            // the generic binary type.
            return rows
                .Where(r => !string.IsNullOrWhiteSpace(r.WebUrl))
                .Select(r => (r.FileName, r.WebUrl!, string.IsNullOrWhiteSpace(r.MimeType) ? "application/octet-stream" : r.MimeType!))
                .ToList();
        }

        /// <summary>
        /// Climbs from the given row to the nearest folder that has a register, the rule of
        /// WorkFlowService.GetEldestParentDirectoryIdForAnyFileFolderAsync (a file row is never
        /// that folder). If a row is missing, no registered folder is found, or none within 100
        /// steps, the input id is returned unchanged.
        /// </summary>
        private async Task<int> GetRegisteredSystemRootAsync(int anyFileFolderId)
        {
            var currentId = anyFileFolderId;

            // Small safety cap so no circular/broken chains hang forever
            for (int i = 0; i < 100; i++)
            {
                var row = await _dmsDB.DmsFilesFolders
                    .Where(f => f.Id == currentId)
                    .Select(f => new
                    {
                        f.Id,
                        f.ParentId,
                        f.FileId
                    })
                    .FirstOrDefaultAsync();

                if (row == null)
                    return anyFileFolderId;

                // Found the registered folder
                if (row.FileId == null && await _dmsDB.DmsRegisters.AnyAsync(r => r.FileFolderId == row.Id))
                    return row.Id;

                // Reached tree root without a registered folder
                if (row.ParentId == null)
                    return anyFileFolderId;

                currentId = row.ParentId.Value;
            }

            return anyFileFolderId;
        }
    }
}
