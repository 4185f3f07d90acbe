/*
 * Looks up DMS file and folder records for workflow email alerts. One lookup walks up a node's
 * parent chain to the nearest registered folder. Another reads a node's unit and name with
 * fallbacks. A third collects the organization names of users named in passes of flows tied to
 * fund folders and unit folders. Each method only queries the shared _dmsDB context, and none
 * depends on another having run first.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.Commands;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.TheSigner;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Returns the id of the nearest folder that has a DmsRegisters row, starting from the node
        /// itself or, for a file, from its parent. Each loop pass checks registration and then
        /// moves one level up. Example: file 7 in folder 5 in registered folder 2 checks 5, then 2,
        /// and returns 2.
        /// </summary>
        private async Task<int> GetFileFolderIdAsync(int anyFileFolderId)
        {
            var item = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == anyFileFolderId)
                .Select(f => new { f.Id, f.ParentId, f.FileId })
                .FirstOrDefaultAsync();

            if (item == null)
                throw new Exception("FileFolder inexistent.");

            // A file whose ParentId is null throws here instead of being checked itself.
            int currentId = item.FileId.HasValue
                ? (item.ParentId ?? throw new Exception("Fișier fără părinte."))
                : item.Id;

            while (true)
            {
                bool isRegistered = await _dmsDB.DmsRegisters
                    .AnyAsync(r => r.FileFolderId == currentId);

                if (isRegistered)
                    return currentId;

                // If currentId has no row, this yields null too, so the throw below covers both a
                // missing node and the top of the tree.
                int? parentId = await _dmsDB.DmsFilesFolders
                    .Where(f => f.Id == currentId)
                    .Select(f => f.ParentId)
                    .FirstOrDefaultAsync();

                if (parentId == null)
                    throw new Exception("Nu am găsit un folder înregistrat în lanțul de părinți.");

                currentId = parentId.Value;
            }
        }

        /// <summary>
        /// Never throws for an unknown id: it returns unit 0 and a placeholder name, so 42 gives
        /// (0, "#42"). A null UnitId also becomes 0.
        /// </summary>
        private async Task<(int unitId, string name)> GetFileNameAsync(int fileFolderId)
        {
            var item = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == fileFolderId)
                .Select(f => new { unitId = f.UnitId ?? 0, name = f.Name })
                .FirstOrDefaultAsync();

            return (item?.unitId ?? 0, item?.name ?? $"#{fileFolderId}");
        }

        /// <summary>
        /// Narrows step by step from fund folders to units, then to unit folders, flows, passes and
        /// users, returning an empty list as soon as a step finds nothing.
        /// </summary>
        private async Task<List<string>> GetDepartmentAndUnitNamesForFileFolderAsync(int anyFileFolderIdInFlow)
        {
            var ffIds = new HashSet<int>();

            // Căile care leagă fișierul de structura userului:
            var fundFoldersIds = await _dmsDB.DmsFilesFolders
                .Where(ff => ff.Id == anyFileFolderIdInFlow || ff.ParentId == anyFileFolderIdInFlow)
                .Where(ff => ff.FundS == true) // ✅ doar printre fundFolders
                .Select(ff => ff.Id)
                .ToListAsync();

            // Only the fund folders found above contribute units, and those without a UnitId are
            // dropped.
            var unitsIds = await _dmsDB.DmsFilesFolders
                .Where(ff => fundFoldersIds.Contains(ff.Id))
                .Where(ff => ff.UnitId != null)
                .Select(ff => (int)ff.UnitId!)
                .ToListAsync();

            var folderIds = await _dmsDB.DmsFilesFolders
                .Where(ff => unitsIds.Contains(ff.UnitId ?? 0))
                .Where(ff => ff.FolderS == true) // ✅ doar printre foldere
                .Select(ff => ff.Id)
                .ToListAsync();

            // ffIds ends up equal to allIds and serves only the emptiness check below.
            var allIds = fundFoldersIds.Concat(folderIds).ToHashSet();
            ffIds.UnionWith(allIds);

            if (ffIds.Count == 0)
                return new();

            // Fluxurile din Folder/FundFolder.
            var flowIds = await _dmsDB.DmsFlows
                .Where(fl => fl.FileFolderId != null && allIds.Contains(fl.FileFolderId.Value))
                .Select(fl => fl.Id)
                .Distinct()
                .ToListAsync();

            if (flowIds.Count == 0)
                return new();

            // Aici iei exact oamenii “numiti” în passes.
            var userIds = await _dmsDB.DmsPasses
                .Where(p => flowIds.Contains(p.FlowId))
                .Where(p => p.UserId != null && p.UserId > 0)
                .Select(p => (int)p.UserId!)
                .Distinct()
                .ToListAsync();

            if (userIds.Count == 0)
                return new();

            // The inner joins drop users with no DmsUsers row or no matching organization.
            var result = await
                (from uo in _dmsDB.DmsUserOrganizations
                 join u in _dmsDB.DmsUsers on uo.UserId equals u.Id
                 join o in _dmsDB.DmsOrganizations on uo.OrganizationId equals o.Id
                 where userIds.Contains(uo.UserId)
                 select new
                 {
                     // After the pair-level Distinct, the projection to names is deduplicated
                     // again, so each organization name appears once even when several users
                     // belong to it.
                     UserId = u.Id,
                     OrgId = o.Id,
                     OrgName = o.Name
                 })
                .ToListAsync();

            // Unică: o singură mențiune per userId+organizationId.
            return result
                .Select(x => new { x.UserId, x.OrgId, x.OrgName })
                .Distinct()
                .Select(x =>
                {
                    // compunem textul
                    return x.OrgName;
                })
                .Distinct()
                .ToList();
        }

    }
}
