/*
 * Builds email attachment data for a unit from a document-management folder tree. A root folder is
 * resolved from any item in the flow, and every current, non-deleted file beneath it is collected
 * by a depth-first walk. Those file ids are then loaded with their file records, filtered to the
 * unit, and returned as name, URL and content-type tuples.
 */
using SendGrid;
using SendGrid.Helpers.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Uses an explicit stack instead of recursion; the root id itself is never returned, only
        /// files below it.
        /// </summary>
        private async Task<List<int>> GetAllCurrentFileFolderIdsUnderFolderAsync(int rootFolderId)
        {
            var result = new List<int>();

            var stack = new Stack<int>();
            stack.Push(rootFolderId);

            while (stack.Count > 0)
            {
                var currentId = stack.Pop();

                // One database round trip per folder visited, so a tree of 50 folders costs 50
                // queries.
                var children = await _dmsDB.DmsFilesFolders
                                .Where(f => f.ParentId == currentId
                                         && f.DeletedDate == null
                                         && f.IsCurrentVersion == true)
                                .Select(f => new { f.Id, f.IsFolder })
                                .ToListAsync();

                foreach (var child in children)
                {
                    // Any child whose IsFolder is not true, including null, is collected as a
                    // file.
                    if (child.IsFolder == true)
                        stack.Push(child.Id);   // keep traversing
                    else
                        result.Add(child.Id);   // this is a FILE
                }
            }

            return result;
        }
        /// <summary>
        /// The unit filter is applied only after the walk, so folders of other units are still
        /// traversed. Rows without a non-blank URL are dropped, and a blank type becomes
        /// application/octet-stream.
        /// </summary>
        private async Task<List<(string Name, string Url, string Type)>> GetEmailAttachmentsForUnitAsync(int anyFileFolderIdInFlow, int unitId)
        {
            // 1) Resolve the registered root folder, falling back to the given file/folder
            var rootFolderId = 0;

            try
            {
                rootFolderId = await GetRegisteredSystemRootAsync(anyFileFolderIdInFlow);
            }
            catch
            {
                // Any exception from root resolution is swallowed, and the walk then starts at the
                // given id, so only items below it are found.
                rootFolderId = anyFileFolderIdInFlow;
            }

            // 2) ALL current FILE ids nested under that root (folders excluded, deleted excluded)
            var fileFolderIds = await GetAllCurrentFileFolderIdsUnderFolderAsync(rootFolderId);

            // 3) Load their meta
            var rows = await _dmsDB.DmsFilesFolders
                .Include(x => x.File)
                .Where(x =>
                    fileFolderIds.Contains(x.Id) &&
                    x.UnitId == unitId &&
                    x.FileId != null &&
                    x.File != null &&
                    x.DeletedDate == null &&
                    x.IsCurrentVersion == true)
                .Select(x => new
                {
                    Name = x.File!.Name,
                    Url = x.File!.Url,
                    Type = x.File!.Type
                })
                .ToListAsync();

            // 4) Build attachment tuples
            return rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Url))
                .Select(r => (
                    r.Name,
                    r.Url!,
                    string.IsNullOrWhiteSpace(r.Type)
                        ? "application/octet-stream"
                        : r.Type!
                ))
                .ToList();
        }
    }
}
