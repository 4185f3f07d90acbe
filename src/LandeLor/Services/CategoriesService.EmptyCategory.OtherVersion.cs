/*
 * Empties a category for a super admin by soft-deleting it and its whole subtree, not by removing
 * rows. The direct category and its descendants, found by walking ParentCategoryId over the unit's
 * live categories, get a DeletedDate. Their Category-state folders are marked deleted and
 * detached; task and request folders under the subcategories' path prefixes, and Normal folders
 * under the direct category's prefix, are stamped deleted. The history rows of every affected
 * folder are then closed with raw SQL. Everything runs in one transaction: the entity changes go
 * out in a single save before the commit, and any error rolls back and is rethrown.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOPelrelin.Authenticator.Client;
using LandeLor.Authenticator;
using LandeLor.Infrastructure.OnlineForm;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using LandeLor.Models.DocumentManageement.OnlineForm;
using LandeLor_Service.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        /// <summary>
        /// Callers that are not super admins get UnauthorizedAccessException before any transaction
        /// starts. A missing category throws inside the try, so it is rolled back and rethrown like
        /// any other error.
        /// </summary>
        public async Task<bool> EmptyCategoryAsync(int categoryId, bool isSuperAdmin)
        {
            if (!isSuperAdmin)
                throw new UnauthorizedAccessException("Doar Super Admin are acces.");

            await using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();

            try
            {
                // Verificăm că există categoria
                var directCategory = await _dmsDB.DmsCategories
                    .FirstOrDefaultAsync(c => c.Id == categoryId);

                if (directCategory == null)
                    throw new InvalidOperationException($"Categoria cu id={categoryId} nu există.");

                // Prefixul căii pentru categoria directă
                var directBase = categoryId == 0 ? "/" : $"/{categoryId}/";

                // Only live categories of the same unit are walked, so soft-deleted subcategories,
                // and anything under them, stay out of every step.
                var allUnitCategories = await _dmsDB.DmsCategories
                    .Where(c => c.UnitId == directCategory.UnitId && c.DeletedDate == null)
                    .ToListAsync();

                // Prefixe de cale pentru categoria directă și toți copiii
                var namePrefixes = new HashSet<string>(StringComparer.Ordinal) { directBase };
                // Own-hierarchy paths of the subcategories, given a leading slash so they compare
                // like RelativePath values; Ordinal makes the set's duplicate test an exact match.
                var ownPrefixes = new HashSet<string>(StringComparer.Ordinal);
                var childCategoryIds = new List<int>();

                // Parcurgem subcategoriile prin ParentCategoryId
                var queue = new Queue<int>();
                // Breadth-first walk from the direct category. Example: 5 with child 8, and 8 with
                // child 12. Dequeuing 5 adds 8, dequeuing 8 adds 12, and dequeuing 12 adds
                // nothing, giving childCategoryIds [8, 12] and namePrefixes /5/, /8/ and /12/.
                queue.Enqueue(categoryId);
                while (queue.Count > 0)
                {
                    var parentId = queue.Dequeue();
                    foreach (var c in allUnitCategories.Where(x => x.ParentCategoryId == parentId))
                    {
                        childCategoryIds.Add(c.Id);
                        namePrefixes.Add($"/{c.Id}/");
                        if (!string.IsNullOrWhiteSpace(c.OwnFolderHierarchy))
                            ownPrefixes.Add(c.OwnFolderHierarchy.StartsWith("/") ? c.OwnFolderHierarchy : "/" + c.OwnFolderHierarchy);
                        queue.Enqueue(c.Id);
                    }
                }

                // ─── Categoria directă + toate subcategoriile ───
                var categoryIds = new[] { categoryId }.Concat(childCategoryIds).Distinct().ToList();

                // Folders that stand for the categories themselves (State Category). They are
                // soft-deleted in step 2, and their ids join the set whose history is closed in
                // step 5.
                var categoryFoldersToDelete = await _dmsDB.DmsFolders
                    .Where(f => categoryIds.Contains(f.CategoryId) && f.State == FolderState.Category)
                    .ToListAsync();
                var categoryFolderIds = categoryFoldersToDelete.Select(f => f.Id).Distinct().ToList();

                // Folderele din ierarhia proprie a subcategoriilor
                var ownedHierarchyFolderIdsBefore = new HashSet<int>();
                // Skipped when no subcategory has its own hierarchy. The loop re-checks each
                // returned path and stops at the first matching prefix, and the HashSet records
                // each folder once.
                if (ownPrefixes.Count > 0)
                {
                    var foldersWithOwnPrefix = await _dmsDB.DmsFolders
                        .Where(f =>
                            (f.State == FolderState.Normal || f.State == FolderState.Task) &&
                            f.RelativePath != null &&
                            ownPrefixes.Any(p => f.RelativePath.StartsWith(p)))
                        .Select(f => new { f.Id, f.RelativePath })
                        .ToListAsync();

                    foreach (var fld in foldersWithOwnPrefix)
                    {
                        foreach (var prefix in ownPrefixes)
                        {
                            if (!fld.RelativePath!.StartsWith(prefix)) continue;
                            ownedHierarchyFolderIdsBefore.Add(fld.Id);
                            break;
                        }
                    }
                }

                var normalAndTaskByPrefix = new List<int>();
                if (namePrefixes.Count > 0)
                {
                    // Every Normal or Task folder with a path is loaded and matched in memory
                    // against the name prefixes. The break keeps one entry per folder even when
                    // several prefixes match; with category 0 the prefix is / and any rooted path
                    // matches.
                    var candidates = await _dmsDB.DmsFolders
                        .Where(f =>
                            (f.State == FolderState.Normal || f.State == FolderState.Task) &&
                            f.RelativePath != null)
                        .Select(f => new { f.Id, f.RelativePath })
                        .ToListAsync();

                    foreach (var f in candidates)
                    {
                        var rp = f.RelativePath!;
                        foreach (var prefix in namePrefixes)
                        {
                            if (!rp.StartsWith(prefix)) continue;
                            normalAndTaskByPrefix.Add(f.Id);
                            break;
                        }
                    }
                }

                // Union of the three id sets without duplicates, used only to close history rows
                // in step 5.
                var affectedFolderIds = categoryFolderIds
                    .Concat(ownedHierarchyFolderIdsBefore)
                    .Concat(normalAndTaskByPrefix)
                    .Distinct()
                    .ToList();

                // ─── Pasul 1: Soft-delete categoriile și subcategoriile ───
                var allCategoriesToDelete = await _dmsDB.DmsCategories
                    .Where(c => categoryIds.Contains(c.Id))
                    .ToListAsync();

                // These categories are tracked, so the dates are written by the single save before
                // the commit.
                foreach (var cat in allCategoriesToDelete)
                    cat.DeletedDate = DateTime.Now;

                Debug.WriteLine($"[EmptyCategory] Step 1: soft-deleted {allCategoriesToDelete.Count} categories");

                // ─── Pasul 2: Soft-delete folderele de tip Category ───
                var now = DateTime.Now;
                // ??= keeps a folder's earlier deletion date; ResDetached and LastEditDate are set
                // in every case.
                foreach (var f in categoryFoldersToDelete)
                {
                    f.DeletedDate ??= now;
                    f.ResDetached = 1;
                    f.LastEditDate = now;
                }

                // ─── Pasul 3: Soft-delete task-urile (Task/ReqRes) sub subcategorii ───
                // Task-urile de pe categoria directă nu sunt atinse aici.
                var taskByPrefix = new List<int>();
                var taskParentIds = childCategoryIds.ToList();
                // Runs only while the subcategories found are fewer than the unit's live
                // categories; with no subcategories the prefix list is empty and nothing is
                // matched. Example: three live categories and two children give 2 < 3, so the task
                // pass runs.
                if (taskParentIds.Count < allUnitCategories.Count)
                {
                    // Ia doar task-urile de sub subcategorii, NU de pe categoria directă
                    var childOnlyPrefixes = childCategoryIds.Select(id => $"/{id}/").ToList();
                    // One query per child prefix, each limited to live Task and ReqRes folders; an
                    // id matched by more than one prefix is folded by the Distinct below.
                    foreach (var prefix in childOnlyPrefixes)
                    {
                        var matched = await _dmsDB.DmsFolders
                            .Where(f => f.DeletedDate == null
                                     && (f.State == FolderState.Task || f.State == FolderState.ReqRes)
                                     && f.RelativePath != null
                                     && f.RelativePath.StartsWith(prefix))
                            .Select(f => f.Id)
                            .ToListAsync();
                        taskByPrefix.AddRange(matched);
                    }
                }

                // Each task is loaded by id so it becomes tracked and its dates go out with the
                // final save.
                foreach (var tid in taskByPrefix.Distinct())
                {
                    var task = await _dmsDB.DmsFolders.FirstOrDefaultAsync(f => f.Id == tid);
                    if (task != null)
                    {
                        task.DeletedDate ??= now;
                        task.LastEditDate = now;
                    }
                }

                Debug.WriteLine($"[EmptyCategory] Step 3: soft-deleted {taskByPrefix.Distinct().Count()} task folders with prefix under child categories");

                // ─── Pasul 4: Soft-delete folderele Normal de sub categoria directă ───
                var normalFoldersToDelete = await _dmsDB.DmsFolders
                    .Where(f => f.DeletedDate == null
                             && f.State == FolderState.Normal
                             && f.RelativePath != null
                             && (f.RelativePath == directBase || f.RelativePath.StartsWith(directBase)))
                    .ToListAsync();

                // The query keeps only live Normal folders whose path is the direct category's
                // prefix or starts with it, so DeletedDate is set outright here. With category 0
                // the prefix is /, so every live Normal folder with a rooted path matches.
                foreach (var f in normalFoldersToDelete)
                {
                    f.DeletedDate = now;
                    f.LastEditDate = now;
                }

                Debug.WriteLine($"[EmptyCategory] Step 4: soft-deleted {normalFoldersToDelete.Count} own folders under DFM_Dir");

                // ─── Pasul 5: Marchează istoricele șterse (poate să nu existe istorice) ───
                if (affectedFolderIds.Count > 0)
                {
                    // Runs at once against the database inside the open transaction, ahead of the
                    // entity save. The IN list is joined from integer ids, so it holds only digits
                    // and commas. NOW() takes the database server's clock, unlike the DateTime.Now
                    // values set on the entities, and the DeletedDate IS NULL test leaves history
                    // rows that are already closed untouched.
                    await _dmsDB.Instance.Database.ExecuteSqlRawAsync(
                        "UPDATE dfm_dir_history SET DeletedDate = NOW() " +
                        "WHERE FolderId IN (" + string.Join(",", affectedFolderIds) + ") AND DeletedDate IS NULL");
                }

                // One save for all the tracked soft-delete changes of steps 1 to 4; the commit
                // follows only if it succeeds.
                await _dmsDB.Instance.SaveChangesAsync();

                await transaction.CommitAsync();

                Debug.WriteLine(
                    $"[EmptyCategory] Done: category {categoryId} purged " +
                    $"({allCategoriesToDelete.Count} categories marked, " +
                    $"{normalFoldersToDelete.Count} normal local soft-deleted, " +
                    $"{affectedFolderIds.Count} affected folders)");

                return true;
            }
            catch (Exception ex)
            {
                // Rolled back and rethrown, unlike a false result. The Debug.WriteLine calls are
                // compiled only into debug builds.
                await transaction.RollbackAsync();
                Debug.WriteLine($"[EmptyCategory] ERROR: {ex.Message}");
                throw;
            }
        }
    }
}
