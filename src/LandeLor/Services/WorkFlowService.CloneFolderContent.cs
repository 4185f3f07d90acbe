/*
 * Reads the source record's unit, user and category, finds or creates the
 * System/Registratura/<current year> folder chain for that unit and user, adds a new private
 * folder there, and copies each listed deliverable into it. Folders are copied with their content
 * and files are duplicated.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    // 53b. Creează în System/Registratura/<an> un folder nou, cu unitatea, creatorul și categoria
    //     înregistrării sursă, și copiază în el livrabilele indicate (fișiere și foldere cu tot conținutul).
    private async Task<int> CloneFolderContentAsync(int sourceSystemRootId, string newFolderName, List<int> deliverableFileFolderIds)
    {
        var source = await _dmsDB.DmsFilesFolders
            .Where(f => f.Id == sourceSystemRootId)
            .Select(f => new { f.UnitId, f.UserId, f.CategoryId })
            .FirstOrDefaultAsync();

        // Unit and user are required because every folder created below is assigned to them; a
        // missing source row fails the same way.
        if (source == null || source.UnitId == null || source.UserId == null)
            throw new Exception("Nu pot determina unitatea/creatorul înregistrării sursă.");

        int? categoryId = source.CategoryId;

        if (!categoryId.HasValue)
        {
            // Fallback category: the first listed deliverable that has one, in no defined order;
            // if none does, this yields null and the check below throws.
            categoryId = await _dmsDB.DmsFilesFolders
                .Where(f => deliverableFileFolderIds.Contains(f.Id) && f.CategoryId != null)
                .Select(f => f.CategoryId)
                .FirstOrDefaultAsync();
        }

        if (!categoryId.HasValue)
            throw new Exception("Nu pot determina CategoryId pentru înregistrarea livrabilelor.");

        var systemFolder = await EnsureDirectoryAsync("System", null, source.UnitId.Value, source.UserId.Value);
        var registraturaFolder = await EnsureDirectoryAsync("Registratura", systemFolder.Id, source.UnitId.Value, source.UserId.Value);
        // The year comes from DateTime.Now, while the timestamps below use OraRomaniei.
        var yearFolder = await EnsureDirectoryAsync(DateTime.Now.Year.ToString(), registraturaFolder.Id, source.UnitId.Value, source.UserId.Value);

        var now = OraRomaniei();

        var newFolder = new DmsFilesFolder
        {
            Name = newFolderName,
            IsFolder = true,
            ParentId = yearFolder.Id,
            UnitId = source.UnitId,
            UserId = source.UserId,
            IsPublic = false,
            EntryDate = now,
            LastWriteTime = now,
            IsCurrentVersion = true,
            CategoryId = categoryId
        };

        _dmsDB.DmsFilesFolders.Add(newFolder);

        // Saved first so newFolder.Id is generated before it is used as the parent of the copies.
        await _dmsDB.Instance.SaveChangesAsync();

        // Ids that match no row are skipped silently, and a repeated id still yields a single row.
        var children = await _dmsDB.DmsFilesFolders
            .Include(f => f.File)
            .Include(f => f.DmsExtraFieldValues)
            .Include(f => f.Tags)
            .Where(f => deliverableFileFolderIds.Contains(f.Id))
            .ToListAsync();

        foreach (var child in children)
        {
            // A null IsFolder is treated as a file.
            if (child.IsFolder == true)
            {
                await CloneFolderRecursive(child.Id, newFolder.Id);
            }
            else
            {
                await DuplicateFileAndAttachToFolder(child, newFolder.Id, null);
            }
        }

        return newFolder.Id;
    }
}
