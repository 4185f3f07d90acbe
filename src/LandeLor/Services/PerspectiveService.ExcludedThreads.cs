using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace LandeLor.Services
{
    /// <summary>
    /// Service responsible for managing perspective views of a unit's files and folders.
    /// </summary>
    public partial class PerspectiveService : IPerspectiveService
    {
        /// <summary>
        /// Collects the ids of the root "System" folder of a unit and of everything beneath it.
        /// Only current, non-deleted items are considered.
        /// </summary>
        /// <param name="unitId">The identifier of the unit.</param>
        /// <returns>The ids to exclude, or an empty set if the unit has no root "System" folder.</returns>
        private async Task<HashSet<int>> GetExcludedThreadIdsAsync(int unitId)
        {
            // The whole unit is loaded in one query and walked in memory, avoiding one round trip
            // per folder level.
            var allThreads = await _dmsDB.DmsFilesFolders
                .Where(x => x.UnitId == unitId && 
                           x.DeletedDate == null && 
                           x.IsCurrentVersion == true)
                .Select(x => new { x.Id, x.ParentId, x.Name, x.IsFolder })
                .ToListAsync();

            // When several root folders are named "System", only the first returned is excluded.
            var systemFolder = allThreads.FirstOrDefault(x => 
                x.IsFolder == true && x.Name == "System" && x.ParentId == null);
            
            if (systemFolder == null)
                return new HashSet<int>();

            // Roots are keyed under 0 because a null key cannot go in a dictionary, so an item
            // whose real ParentId is 0 would share that bucket with the roots; the walk never
            // looks up 0 unless an item has id 0.
            var childrenMap = allThreads
                .GroupBy(x => x.ParentId ?? 0)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());

            var excludedIds = new HashSet<int> { systemFolder.Id };
            var queue = new Queue<int>();
            queue.Enqueue(systemFolder.Id);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                if (childrenMap.TryGetValue(currentId, out var children))
                {
                    foreach (var childId in children)
                    {
                        // Add returns false for an id already collected, so a parent cycle in the
                        // data cannot loop forever and no id is queued twice.
                        if (excludedIds.Add(childId))
                            queue.Enqueue(childId);
                    }
                }
            }

            return excludedIds;
        }
    }
}
