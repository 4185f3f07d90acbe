/*
 * Collects the ids of everything under a unit's top-level System folder. It loads that unit's
 * undeleted, current-version rows once, then walks their parent links breadth-first in memory. The
 * result includes the root itself, and it is empty when no such root exists.
 */
using System.Data;
using System.Dynamic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Primitives;
using LandeLor.Interfaces;
using LandeLor.Services;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        private async Task<HashSet<int>> GetSystemSubtreeIdsAsync(int unitId)
        {
            // 1) Read only needed columns (no tracking)
            var rows = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(x => x.UnitId == unitId
                            && x.DeletedDate == null
                            && x.IsCurrentVersion == true)
                .Select(x => new { x.Id, x.ParentId, x.Name, x.IsFolder })
                .ToListAsync();

            // 2) Find the REAL System root (folder named System with no parent)
            var systemRoot = rows.FirstOrDefault(x =>
                (x.IsFolder ?? false) &&
                x.Name == "System" &&
                x.ParentId == null);

            // If several rows match, only the first one returned is used. If none match, callers
            // get an empty set rather than null.
            if (systemRoot == null)
                return new HashSet<int>(); // no subtree

            // 3) Build adjacency maps in memory (fast)
            var childrenByParent = rows
                .GroupBy(x => x.ParentId ?? 0)
                .ToDictionary(g => g.Key, g => g.Select(v => v.Id).ToList());

            // 4) BFS collect subtree ids
            var result = new HashSet<int> { systemRoot.Id };
            var q = new Queue<int>();
            q.Enqueue(systemRoot.Id);

            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                // An item with no children has no entry in the map and is skipped.
                if (!childrenByParent.TryGetValue(cur, out var kids)) continue;

                foreach (var k in kids)
                {
                    // Add returns false for an id already collected, so a parent loop in the data
                    // cannot make the walk repeat forever.
                    if (result.Add(k))
                        q.Enqueue(k);
                }
            }

            return result;
        }


    }
}
