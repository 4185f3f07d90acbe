/*
 * Deletes a temporary folder tree and its file data. It collects the root and every descendant
 * breadth-first, removes the extra-field values and versions of file entries in that tree, and
 * deletes the folder rows deepest first in batches. It then deletes file records that no remaining
 * folder row references. Changes are saved stage by stage rather than once at the end.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class OnlineFormsService: IOnlineFormsService
    {
        /// <summary>
        /// A zero or negative id does nothing.
        /// </summary>
        public async Task CleanUpAsync(int tempRootFolderId)
        {
            // Delete Nested Folders by RootFolderId
            if (tempRootFolderId > 0)
            {
                var allIds = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(tempRootFolderId);

                // Breadth-first walk that runs one child query per dequeued folder; allIds ends up
                // holding the root plus all descendants.
                while (queue.Count > 0)
                {
                    int id = queue.Dequeue();
                    allIds.Add(id);
                    var children = await _dmsDB.DmsFilesFolders
                        .AsNoTracking()
                        .Where(x => x.ParentId == id)
                        .Select(x => x.Id)
                        .ToListAsync();

                    foreach (var child in children)
                        queue.Enqueue(child);
                }

                // Re-reads the collected rows in one query to get their parent and file links for
                // the steps below.
                var folders = await _dmsDB.DmsFilesFolders
                    .AsNoTracking()
                    .Where(x => allIds.Contains(x.Id))
                    .Select(x => new { x.Id, x.ParentId, x.FileId })
                    .ToListAsync();

                var nodeById = folders.ToDictionary(x => x.Id, x => x);

                // Rows with a FileId are file entries. Their own Ids are the FileFolderId keys
                // used by values and versions.
                var fileFolderIds = folders
                    .Where(x => x.FileId != null)
                    .Select(x => x.Id)
                    .ToList();

                // Get FileIds that are actually linked to these folders
                var fileIds = folders
                    .Where(x => x.FileId != null)
                    .Select(x => x.FileId.Value)
                    .Distinct()
                    .ToList();

                if (fileFolderIds.Count > 0)
                {
                    // Values and versions are removed and saved before any folder row goes, so
                    // none still point at a deleted row.
                    var vals = await _dmsDB.DmsExtraFieldValues
                        .Where(v => v.FileFolderId != null && fileFolderIds.Contains(v.FileFolderId.Value))
                        .ToListAsync();
                    if (vals.Count > 0) _dmsDB.DmsExtraFieldValues.RemoveRange(vals);

                    var versions = await _dmsDB.DmsFileVersions
                        .Where(v => v.FileFolderId != null && fileFolderIds.Contains(v.FileFolderId.Value))
                        .ToListAsync();
                    if (versions.Count > 0) _dmsDB.DmsFileVersions.RemoveRange(versions);

                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // Depth counts ancestors inside the collected set, so the root is 0 even if it has
                // a parent. For root R, child C and grandchild G, the depths are 0, 1 and 2, and
                // the deletion order is G, C, R.
                var nodeIds = folders
                    .Select(x =>
                    {
                        int depth = 0;
                        var current = x;
                        while (current.ParentId != null && nodeById.TryGetValue(current.ParentId.Value, out var parent))
                        {
                            depth++;
                            current = parent;
                        }
                        return new { x.Id, D = depth };
                    })
                    .OrderByDescending(x => x.D)
                    .Select(x => x.Id)
                    .ToList();

                // Batches of 500 keep each IN list bounded. Each batch is saved on its own, in
                // depth order.
                foreach (var chunk in nodeIds.Chunk(500))
                {
                    var toDelete = await _dmsDB.DmsFilesFolders.Where(x => chunk.Contains(x.Id)).ToListAsync();
                    if (toDelete.Count > 0)
                    {
                        _dmsDB.DmsFilesFolders.RemoveRange(toDelete);
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                }

                // Delete DmsFile Entries
                if (fileIds.Count > 0)
                {
                    var orphanIds = await _dmsDB.DmsFilesFolders.AsNoTracking()
                        .Where(ff => ff.FileId != null && fileIds.Contains(ff.FileId.Value))
                        .Select(ff => ff.FileId.Value)
                        .Distinct()
                        .ToListAsync();

                    // Keeps only files no folder row still links to. For fileIds {7, 9} where 9 is
                    // linked elsewhere, only 7 is deleted.
                    var orphanFileIds = fileIds.Except(orphanIds).ToList();

                    if (orphanFileIds.Count > 0)
                    {
                        var dmsFilesToDelete = await _dmsDB.DmsFiles.Where(f => orphanFileIds.Contains(f.Id)).ToListAsync();
                        if (dmsFilesToDelete.Count > 0)
                        {
                            _dmsDB.DmsFiles.RemoveRange(dmsFilesToDelete);
                            await _dmsDB.Instance.SaveChangesAsync();
                        }
                    }
                }
            }
        }
    }
}
