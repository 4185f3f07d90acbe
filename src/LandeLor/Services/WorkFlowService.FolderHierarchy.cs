/*
 * Looks up and builds the folder tree kept in _dmsDB.DmsFilesFolders. It can reuse or create a
 * folder by name under a parent within a unit, climb parent links until it reaches a folder that
 * has a register entry, or read a folder's unit and name. Only EnsureDirectoryAsync writes, and it
 * saves at once.
 */
using DocumentFormat.OpenXml.Drawing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<DmsFilesFolder> EnsureDirectoryAsync(string name, int? parentId, int unitId, int userId)
        {
            // A parent id of 0 means the root and is turned into null. The query below then
            // matches root rows stored with either null or 0.
            parentId = parentId == 0 ? null : parentId;

            var existing = await _dmsDB.DmsFilesFolders
                .FirstOrDefaultAsync(f =>
                    f.Name == name &&
                    ((parentId == null && (f.ParentId == null || f.ParentId == 0)) ||
                     (parentId != null && f.ParentId == parentId)) &&
                    f.UnitId == unitId &&
                    f.IsFolder == true &&
                    f.DeletedDate == null
                );

            // Soft-deleted folders are skipped by the query, so a deleted folder with the same
            // name leads to a new row instead of being revived.
            if (existing != null) return existing;

            var entity = new DmsFilesFolder
            {
                Name = name,
                IsFolder = true,
                ParentId = parentId,
                UnitId = unitId,
                UserId = userId,
                IsPublic = false,
                EntryDate = OraRomaniei(),
                LastWriteTime = OraRomaniei(),
                IsCurrentVersion = true
            };

            _dmsDB.DmsFilesFolders.Add(entity);
            // Saving right away lets the returned entity carry any key the database generates.
            await _dmsDB.Instance.SaveChangesAsync();
            return entity;
        }

        public async Task<int> GetEldestParentDirectoryIdForAnyFileFolderAsync(int anyFileFolderId)
        {
            var node = await _dmsDB.DmsFilesFolders.Where(f => f.Id == anyFileFolderId)
                .Select(f => new { f.Id, f.ParentId, f.FileId })
                .FirstOrDefaultAsync();

            if (node == null) throw new Exception("FileFolder inexistent.");

            // A file row (FileId set) starts the climb at its parent folder, and a folder starts
            // at itself. For example, file 42 with ParentId 7 begins at 7.
            int currentId = node.FileId is null ? node.Id : (node.ParentId ?? throw new Exception("Fișier fără părinte."));

            while (true)
            {
                // Each step checks DmsRegisters first, so the nearest registered ancestor wins,
                // including the starting folder itself.
                bool isFolderRegistered = await _dmsDB.DmsRegisters.AnyAsync(r => r.FileFolderId == currentId);
                if (isFolderRegistered) return currentId;

                var parentId = await _dmsDB.DmsFilesFolders
                    .Where(f => f.Id == currentId)
                    .Select(f => f.ParentId)
                    .FirstOrDefaultAsync();

                // Reaching a row with no parent, or a missing row, ends the climb with an
                // exception.
                if (parentId is null) throw new Exception("Nu am găsit un folder înregistrat în lanțul de părinți.");

                currentId = parentId.Value;
            }
        }
        
        public async Task<(int unitId, string name)> GetUnitAndNameForFolderAsync(int fileFolderId)
        {
            var f = await _dmsDB.DmsFilesFolders.Where(x => x.Id == fileFolderId)
                .Select(x => new { unitId = x.UnitId ?? 0, name = x.Name })
                .FirstOrDefaultAsync();

            // A missing row yields unit 0 and a placeholder name, for example (0, "#42").
            return (f?.unitId ?? 0, f?.name ?? $"#{fileFolderId}");
        }
    }
}
