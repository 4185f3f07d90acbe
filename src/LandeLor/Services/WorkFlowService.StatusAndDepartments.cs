/*
 * Handles the workflow and department side of the document service: reading a file's workflow
 * status, resolving people and leaders per department through the directory, tagging files, and
 * cloning a file or folder into the per-year "System/Registratura" tree. Directory lookups
 * (`_authDirectory`) supply user-department links, while `_dmsDB` supplies users, departments,
 * files and tags. The private helpers write through `_dmsDB` and persist with
 * `_dmsDB.Instance.SaveChangesAsync`. `CloneToSystemAsync` saves the new folder before cloning its
 * contents, because the children need its generated Id.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Status comes from the step with the latest EntryDate. It is null when the file has no
        /// steps. If steps share the same EntryDate, which one is returned is undefined.
        /// </summary>
        public async Task<string> GetCurrentWorkflowStatusAsync(int fileFolderId)
        {
            var lastStep = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.FileFolderId == fileFolderId)
                .OrderByDescending(fs => fs.EntryDate)
                .FirstOrDefaultAsync();

            return lastStep?.Status;
        }

        public async Task<IEnumerable<WorkflowPersonDto>> GetPersonsForDepartment(int departmentId)
        {
            // Fetches every user-department link for the department's directory unit, then keeps
            // only this department. An empty match gives an empty list and an empty query result.
            var allDepts = await _authDirectory.GetUserDepartmentsAsync(await DirectoryUnitForDepartmentAsync(departmentId));

            var userIds = allDepts
                .Where(ud => ud.DepartmentId == departmentId)
                .Select(ud => ud.UserId)
                .ToList();

            // The in-memory id list is used inside the query through `Contains`, so only the
            // matching users are read and projected to DTOs.
            var persons = await _dmsDB.UsersViews
                .Where(uv => userIds.Contains(uv.Id))
                .Select(uv => new WorkflowPersonDto
                {
                    Id = uv.Id,
                    UnitId = uv.UnitId,
                    PersonId = uv.PersonId,
                    UserName = uv.UserName,
                    EmailAddress = uv.EmailAddress
                })
                .ToListAsync();

            return persons;
        }

        private async Task AddTagsForStepAsync(int fileFolderId, string tags)
        {
            if (string.IsNullOrWhiteSpace(tags))
                return;

            // Distinct is case-sensitive here, so "Urgent, urgent" keeps both entries. The
            // lowercased existingTags set later lets only the first of them through.
            var tagList = tags
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct()
                .ToList();


            // Tags must be included so existing names can be checked and new links added to the
            // loaded collection.
            var fileFolder = await _dmsDB.DmsFilesFolders
                .Include(ff => ff.Tags)
                .FirstOrDefaultAsync(ff => ff.Id == fileFolderId);

            if (fileFolder == null)
                return;

            var existingTags = fileFolder.Tags
                .Where(t => !string.IsNullOrWhiteSpace(t.Name))
                .Select(t => t.Name.ToLowerInvariant())
                .ToHashSet();

            foreach (var tag in tagList)
            {
                // Example: the folder has "Legal" and the input is "legal,Draft". "legal" is
                // skipped and "Draft" is attached.
                if (!existingTags.Contains(tag.ToLower()))
                {
                    // Reuses a tag of the same unit whose name matches case-insensitively, so a
                    // unit does not get duplicate tag rows differing only in case.
                    var fileTag = await _dmsDB.DmsFileTags
                        .FirstOrDefaultAsync(t => t.UnitId == fileFolder.UnitId &&
                                                 t.Name != null &&
                                                 t.Name.ToLower() == tag.ToLower());
                    if (fileTag == null)
                    {
                        // A tag not found in the unit is created with a fixed grey colour and the
                        // typed spelling.
                        fileTag = new DmsFileTag
                        {
                            UnitId = fileFolder.UnitId,
                            Name = tag,
                            Color = "#919191"
                        };
                        _dmsDB.DmsFileTags.Add(fileTag);
                    }

                    fileFolder.Tags.Add(fileTag);
                    // Recording the tag keeps later case variants in the same input from being
                    // attached twice.
                    existingTags.Add(tag.ToLowerInvariant());
                }
            }

            // A single save persists the new tags and folder links together. It is reached only
            // when the folder exists.
            await _dmsDB.Instance.SaveChangesAsync();
        }

        public async Task<bool> IsFileInActiveFlow(int fileFolderId)
        {
            // True if any step of the file is "In Progress", not only the latest one.
            return await _dmsDB.DmsFilesSteps
                .AnyAsync(fs => fs.FileFolderId == fileFolderId && fs.Status == "In Progress");
        }

        public async Task<DepartmentsView?> GetCurrentUserDepartmentAsync(int userId)
        {
            var allDepts = await _authDirectory.GetUserDepartmentsAsync(await DirectoryUnitForUserAsync(userId));
            // This takes the first non-null department link of the user. With no link,
            // FirstOrDefault on int? yields null, not 0.
            int? departmentId = allDepts.Where(ud => ud.UserId == userId && ud.DepartmentId != null)
                .Select(ud => ud.DepartmentId).FirstOrDefault();

            // Only an explicit 0 short-circuits here; a null id still goes to the view query.
            if (departmentId == 0) return null;

            return await _dmsDB.DepartmentsViews
                .FirstOrDefaultAsync(d => d.Id == departmentId);
        }

        public async Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForHierarchyAsync(int unitId)
        {
            // The filter keeps only departments whose UnitId equals the requested unit, even if
            // the directory returns others.
            var departments = (await _authDirectory.GetDepartmentsAsync(unitId))
                .Where(d => d.UnitId == unitId)
                .ToList();

            // Create a lookup dictionary for accessing DirectoryDepartment by Id
            var departmentLookup = departments.ToDictionary(d => d.Id, d => d);

            var leaderMappings = (await _authDirectory.GetUserDepartmentsAsync(unitId))
                .Where(ud => ud.IsLeader == true && ud.UnitId == unitId)
                .ToList();

            // Example: two leaders in department 5 give only the first one's "FirstName LastName".
            // Links without a person are dropped, so such departments get no LeaderName.
            var leadersByDepartment = leaderMappings
                .Where(ud => ud.DepartmentId.HasValue && ud.User?.Person != null)
                .GroupBy(ud => ud.DepartmentId.Value)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().User!.Person!.FirstName + " " + g.First().User!.Person!.LastName);

            // Select is deferred, so DTOs are rebuilt each time the result is enumerated.
            return departments.Select(d =>
            {
                var dto = new DepartmentDTO(d, departmentLookup);
                if (leadersByDepartment.TryGetValue(d.Id, out var leaderName))
                {
                    dto.LeaderName = leaderName;
                }
                return dto;
            });
        }

        private async Task<int> CloneToSystemAsync(int fileFolderId)
        {
            var original = await _dmsDB.DmsFilesFolders
                .Include(x => x.File)
                .Include(x => x.DmsExtraFieldValues)
                .Include(x => x.Tags)
                .FirstOrDefaultAsync(x => x.Id == fileFolderId && x.DeletedDate == null);

            // Deleted originals count as not found, so both a missing and a deleted id throw here.
            if (original == null) throw new Exception("Fișierul sau folderul original nu a fost găsit.");

            // 1. Verificăm UnitId
            int unitId = original.UnitId ?? 0;
            if (unitId <= 0) throw new Exception("Unitatea fișierului nu a fost găsită.");

            // 2. Logica de Cine este Proprietarul
            int effectiveUserId = original.UserId ?? 0;
            // A missing or non-positive owner makes the original a public document. Its target
            // folders then come from the public document service instead of the user's own tree.
            bool isPublicOrigin = effectiveUserId <= 0;

            DmsFilesFolder systemFolder;
            DmsFilesFolder registraturaFolder;
            DmsFilesFolder yearFolder;

            if (isPublicOrigin)
            {
                systemFolder = await _publicDocumentManagementService.GetOrCreateFolderForPublicAsync(unitId, "System", null);
                registraturaFolder = await _publicDocumentManagementService.GetOrCreateFolderForPublicAsync(unitId, "Registratura", parentId: systemFolder.Id);
                yearFolder = await _publicDocumentManagementService.GetOrCreateFolderForPublicAsync(unitId, DateTime.Now.Year.ToString(), parentId: registraturaFolder.Id);
            }
            else
            {
                // Pentru utilizatorii reali (non-public)
                systemFolder = await EnsureDirectoryAsync("System", null, unitId, effectiveUserId);
                registraturaFolder = await EnsureDirectoryAsync("Registratura", systemFolder.Id, unitId, effectiveUserId);
                yearFolder = await EnsureDirectoryAsync(DateTime.Now.Year.ToString(), registraturaFolder.Id, unitId, effectiveUserId);
            }

            // 3. Normalizare nume
            string cleanName = (original.FileId.HasValue && original.File != null)
                ? Path.GetFileNameWithoutExtension(original.File.Name)
                : original.Name;

            var newParent = new DmsFilesFolder
            {
                Name = cleanName,
                IsFolder = true,
                ParentId = yearFolder.Id,
                UnitId = original.UnitId,
                UserId = effectiveUserId,
                IsPublic = false, // Devine privat odată intrat în sistem
                EntryDate = OraRomaniei(),
                LastWriteTime = OraRomaniei(),
                IsCurrentVersion = true,
                CategoryId = original.CategoryId
            };

            _dmsDB.DmsFilesFolders.Add(newParent);
            // Saving here produces newParent.Id, which the copied extra fields and the clone below
            // refer to.
            await _dmsDB.Instance.SaveChangesAsync();

            // 4. Clonare extra-fields (pentru ca folderul să aibă detaliile fișierului original)
            foreach (var ef in original.DmsExtraFieldValues)
            {
                // Each extra-field value is copied as a new row pointing at the new folder. The
                // original's values stay untouched.
                _dmsDB.DmsExtraFieldValues.Add(new DmsExtraFieldValue
                {
                    FileFolderId = newParent.Id,
                    ExtraFieldId = ef.ExtraFieldId,
                    StringValue = ef.StringValue,
                    NumberValue = ef.NumberValue,
                    DateTimeValue = ef.DateTimeValue,
                    BooleanValue = ef.BooleanValue,
                    IntValue = ef.IntValue,
                    UnitId = ef.UnitId
                });
            }

            // Etichete
            foreach (var tag in original.Tags)
                newParent.Tags.Add(tag);

            await _dmsDB.Instance.SaveChangesAsync();

            // 5. Clonăm structura internă
            if (original.IsFolder == true)
                await CloneFolderRecursive(original.Id, newParent.Id);
            else
                await DuplicateFileAndAttachToFolder(original, newParent.Id, null);

            return newParent.Id;
        }
    }
}
