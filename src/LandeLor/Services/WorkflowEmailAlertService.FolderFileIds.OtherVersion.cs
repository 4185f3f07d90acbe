/*
 * Walks from a folder entry up its parent chain and returns the ids on that path, starting from
 * the entry's own folder and running one database query per level.
 */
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
        /// The result lists the start folder first and then each ancestor in turn. For example,
        /// file 12 in folder 5, where folder 5 sits under folder 2 and folder 2 has ParentId 0,
        /// gives [5, 2]. An unknown id gives an empty list.
        /// </summary>
        private async Task<List<int>> GetAllCurrentFileFolderIdsUnderFolderAsync(int anyFileFolderId)
        {
            var ids = new List<int>();

            // Find current root
            var rootInfo = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == anyFileFolderId)
                .Select(f => new { f.Id, f.ParentId, f.FileId })
                .FirstOrDefaultAsync();

            if (rootInfo == null)
                return ids;

            // A row with a FileId starts the walk at its ParentId, or at itself when ParentId is
            // null; any other row starts at itself.
            int current =
                rootInfo.FileId == null
                    ? rootInfo.Id
                    : (rootInfo.ParentId != null ? rootInfo.ParentId.Value : rootInfo.Id);

            var stack = new HashSet<int>();

            // The visited set stops a ParentId loop from adding the same ids again and again, and
            // an id of zero or less ends the walk.
            while (current > 0 && !stack.Contains(current)) // cycle guard
            {
                stack.Add(current);

                ids.Add(current);

                var parentId = await _dmsDB.DmsFilesFolders
                    .Where(f => f.Id == current)
                    .Select(f => f.ParentId)
                    .FirstOrDefaultAsync();

                if (parentId == null || parentId.Value <= 0)
                    break;

                current = parentId.Value;
            }

            return ids;
        }
    }
}
