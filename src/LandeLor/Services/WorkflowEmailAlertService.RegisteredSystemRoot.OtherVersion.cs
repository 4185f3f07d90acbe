/*
 * Walks the folder tree in the database. One method climbs from any entry to the first row whose
 * ParentId is 0. The other lists a folder together with every row beneath it. Both methods run one
 * query for each row they visit.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using LandeLor.Authenticator;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using LandeLor.Repositories.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

using LandeLor.Filters;

using System.IO;
using System.IO.Compression;
using System.Net.Mail;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Each step loads the current row with SingleAsync, which throws when the id has no row. A
        /// null ParentId throws at the int cast. The loop returns the id of the first row whose
        /// ParentId is 0; otherwise it moves on to that row's FileFolderId, not its ParentId.
        /// </summary>
        private async Task<int> GetRegisteredSystemRootAsync(int anyFileFolderId)
        {
            // Mergem pe ParentId până ajungem la folder root și ULTIMUL FileFolderId este dosarul registru.
            int registeredRootId = anyFileFolderId;
            int parentId;

            while (true)
            {
                var row = await _dmsDB.DmsFilesFolders
                    .Where(f => f.Id == registeredRootId)
                    .Select(f => new { f.Id, f.ParentId, f.FileFolderId })
                    .SingleAsync();

                parentId = (int)row.ParentId;

                if (parentId == 0)
                    break;

                registeredRootId = row.FileFolderId;
            }

            return registeredRootId;
        }

        /// <summary>
        /// Runs a breadth-first walk down ParentId links. For example, root 5 with children 7 and
        /// 8, and child 9 under 7, yields [5, 7, 8, 9]. Distinct then drops any id that was reached
        /// twice.
        /// </summary>
        private async Task<List<int>> GetAllCurrentFileFolderIdsUnderFolderAsync(int rootFolderId)
        {
            var folders = new List<int> { rootFolderId };
            var queue = new Queue<int>();
            queue.Enqueue(rootFolderId);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var children = await _dmsDB.DmsFilesFolders.Where(f => f.ParentId == current).Select(f => f.Id).ToListAsync();
                foreach (var ch in children)
                {
                    folders.Add(ch);
                    queue.Enqueue(ch);
                }
            }

            return folders.Distinct().ToList();
        }
    }
}
