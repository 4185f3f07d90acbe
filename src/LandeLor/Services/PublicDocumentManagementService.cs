/*
 * Stores documents uploaded through the public flow: each file goes to Azure Blob storage and is
 * then recorded in the DMS tables as a file row, a file-folder entry and a version row, all
 * attributed to user id 0 and marked public. UploadSingleFileToFolderPublicAsync turns one form
 * file into a byte DTO and hands it to UploadFilesToAzureForPublicAsync. That method resolves the
 * target folder, building System/Templates through GetOrCreateFolderForPublicAsync when folderId
 * is 0. When a fileFolderId is given, it chains the upload as a new version of that entry and
 * copies its permissions and tags. All timestamps come from OraRomaniei.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;

namespace LandeLor.Services
{
    public class PublicDocumentManagementService : IPublicDocumentManagementService
    {
        private readonly IApplicationDbContext _dmsDB;
        private readonly IAzureBlobService _azureBlobService;

        /// <summary>
        /// Records created by this service carry this user id in place of a signed-in user, both as
        /// folder owner and as uploader.
        /// </summary>
        private const int PublicUserId = 0;

        public PublicDocumentManagementService(
            IApplicationDbContext dmsDB,
            IAzureBlobService azureBlobService)
        {
            _dmsDB = dmsDB;
            _azureBlobService = azureBlobService;
        }

        public async Task<DmsFilesFolder> GetOrCreateFolderForPublicAsync(int unitId, string name, int? parentId)
        {
            if (unitId <= 0)
                throw new ArgumentException("UnitId invalid.", nameof(unitId));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Numele folderului este obligatoriu.", nameof(name));

            // A parent id of 0 is treated as "no parent", so the lookup and the new row both use
            // null.
            parentId = parentId == 0 ? null : parentId;

            // At root level a match is accepted whether ParentId is stored as null or 0. Name
            // matching is done by the database query, so its case sensitivity depends on the
            // column collation. If several rows match, the first one returned is reused.
            var existing = await _dmsDB.DmsFilesFolders
                .FirstOrDefaultAsync(f => f.UnitId == unitId
                    && f.IsFolder == true
                    && f.IsCurrentVersion == true
                    && f.DeletedDate == null
                    && (parentId == null ? f.ParentId == null || f.ParentId == 0 : f.ParentId == parentId)
                    && f.Name == name);

            if (existing != null)
                return existing;

            var now = OraRomaniei();
            var folder = new DmsFilesFolder
            {
                ParentId = parentId,
                Name = name,
                UnitId = unitId,
                UserId = PublicUserId,
                IsFolder = true,
                LastWriteTime = now,
                EntryDate = now,
                IsPublic = true,
                CategoryId = null,
                IsCurrentVersion = true
            };

            _dmsDB.DmsFilesFolders.Add(folder);
            // Saving here fills folder.Id, which callers such as the Templates lookup use at once
            // as a parent id.
            await _dmsDB.Instance.SaveChangesAsync();

            return folder;
        }

        public async Task<(int? fileId, int? fileFolderId)> UploadFilesToAzureForPublicAsync(
            int folderId,
            int unitId,
            List<FormFileLikeDTO> files,
            int? categoryId = null,
            int? fileFolderId = null)
        {
            // Several files are stored one at a time, each with its own entry; the last one's ids
            // are returned.
            if (files?.Count > 1)
            {
                (int? fileId, int? fileFolderId) last = (null, null);
                foreach (var one in files)
                {
                    // Each file is uploaded with the same fileFolderId the caller passed. The loop
                    // stops at the first file whose upload returns no entry id, so files after it
                    // are not attempted.
                    last = await UploadFilesToAzureForPublicAsync(folderId, unitId, new List<FormFileLikeDTO> { one }, categoryId, fileFolderId);
                    if (last.fileFolderId == null)
                        break;
                }
                return last;
            }

            try
            {
                if (unitId <= 0)
                    throw new Exception("UnitId invalid.");

                if (files == null || files.Count == 0)
                    throw new Exception("Nu există fișiere pentru upload.");

                DmsFilesFolder? targetFolder;

                // Folder id 0 sends the file to the unit's System/Templates folder, creating
                // either level when it is missing. Any other id must name a live, current folder
                // of the same unit, or the method returns (null, null) without uploading.
                if (folderId == 0)
                {
                    var systemFolder = await GetOrCreateFolderForPublicAsync(unitId, "System", null);
                    targetFolder = await GetOrCreateFolderForPublicAsync(unitId, "Templates", systemFolder.Id);
                }
                else
                {
                    targetFolder = await _dmsDB.DmsFilesFolders
                        .FirstOrDefaultAsync(f => f.Id == folderId
                            && f.UnitId == unitId
                            && f.DeletedDate == null
                            && f.IsCurrentVersion == true
                            && f.IsFolder == true);

                    if (targetFolder == null)
                        return (null, null);
                }

                DmsFilesFolder? existingFolder = null;
                DmsFile? existingFile = null;
                int dmsFileVersionId = 0;
                int? previousVersionFileFolderId = null;

                // Versioning: the newest DmsFileVersion row of the given entry (highest Id)
                // supplies the version chain id and becomes the previous version. For example, an
                // entry 80 whose latest version row has VersionId 57 makes the new row VersionId
                // 57, PreviousVersionId 80.
                if (fileFolderId.HasValue)
                {
                    existingFolder = await _dmsDB.DmsFilesFolders
                        .Include(ff => ff.Tags)
                        .Include(ff => ff.DmsExtraFieldValues)
                        .FirstOrDefaultAsync(ff => ff.Id == fileFolderId.Value && ff.UnitId == unitId);

                    var previousVersion = existingFolder == null
                        ? null
                        : await _dmsDB.DmsFileVersions
                            .Where(fv => fv.FileFolderId == existingFolder.Id)
                            .OrderByDescending(fv => fv.Id)
                            .FirstOrDefaultAsync();

                    if (previousVersion != null)
                    {
                        // A version row with a null VersionId leaves this at 0, so the chain
                        // restarts from the new file's id below.
                        dmsFileVersionId = previousVersion.VersionId ?? 0;
                        previousVersionFileFolderId = previousVersion.FileFolderId;

                        var previousFolder = await _dmsDB.DmsFilesFolders
                            .FirstOrDefaultAsync(ff => ff.Id == previousVersion.FileFolderId && ff.UnitId == unitId);

                        if (previousFolder != null)
                        {
                            // The earlier entry is demoted and saved before the blob upload
                            // happens.
                            previousFolder.IsCurrentVersion = false;
                            await _dmsDB.Instance.SaveChangesAsync();
                        }
                    }
                }

                // One file reaches here (several are split above); it gets a DmsFilesFolder row, a
                // version row, and the copied permissions and tags.
                foreach (var file in files)
                {
                    var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file.FileName);
                    var extension = Path.GetExtension(file.FileName);
                    // ".pdf" becomes "pdf"; a name without an extension gives an empty string, and
                    // no dot is added back.
                    var extensionTrimmed = extension.StartsWith(".") ? extension.Substring(1) : extension;

                    string fileName;

                    // The fixed "no attached document" placeholder names keep their exact name
                    // even if it repeats in the folder. Every other name is made unique within the
                    // target folder.
                    if (IsNoAttachmentName(fileNameWithoutExtension))
                    {
                        fileName = string.IsNullOrEmpty(extensionTrimmed) ? fileNameWithoutExtension : $"{fileNameWithoutExtension}.{extensionTrimmed}";
                    }
                    else
                    {
                        fileName = GenerateUniqueFileName(fileNameWithoutExtension, extensionTrimmed, targetFolder.Id);
                    }

                    const string containerName = "dms";
                    // The folder's name, not its id, is passed as a path segment, so files from
                    // folders with the same name in one unit share a segment.
                    string containerFolderName = targetFolder.Name ?? "Public";

                    var azureFileName = _azureBlobService.GenerateFileName(
                        new[] { containerName, unitId.ToString(), containerFolderName },
                        fileName,
                        includeTimestamp: true
                    );

                    var azureUrl = await _azureBlobService.UploadFileToBlob(
                        azureFileName,
                        file.FileBytes,
                        unitId,
                        file.ContentType
                    );

                    // An empty URL stops the whole upload. Files of the same list stored before
                    // it keep their entries, and the earlier entry stays non-current.
                    if (string.IsNullOrEmpty(azureUrl))
                        return (null, null);

                    existingFile = new DmsFile
                    {
                        Name = fileName,
                        Url = azureUrl,
                        UnitId = unitId,
                        Date = OraRomaniei(),
                        UserId = PublicUserId,
                        Type = file.ContentType,
                        DownloadsCount = 0,
                        Size = (int)file.Length
                    };

                    _dmsDB.DmsFiles.Add(existingFile);
                }

                // This save assigns existingFile.Id, which is needed for the version id and the
                // entry's FileId.
                await _dmsDB.Instance.SaveChangesAsync();

                if (existingFile == null)
                    return (null, null);

                // The first upload of a document starts its own chain: a new file with id 57 gets
                // VersionId 57.
                if (dmsFileVersionId == 0)
                    dmsFileVersionId = existingFile.Id;

                var dmsFilesFolder = new DmsFilesFolder
                {
                    UnitId = unitId,
                    UserId = existingFolder?.UserId ?? PublicUserId,
                    FileId = existingFile.Id,
                    LastWriteTime = OraRomaniei(),
                    ParentId = targetFolder.Id,
                    Name = fileFolderId.HasValue && existingFolder?.IsFolder != true
                        ? (existingFolder?.Name ?? existingFile.Name)
                        : existingFile.Name,
                    IsFolder = false,
                    IsPublic = true,
                    CategoryId = categoryId.HasValue ? categoryId : existingFolder?.CategoryId,
                    IsCurrentVersion = true,
                    EntryDate = fileFolderId.HasValue ? existingFolder?.EntryDate : OraRomaniei()
                };

                _dmsDB.DmsFilesFolders.Add(dmsFilesFolder);
                // Saving assigns dmsFilesFolder.Id, which the version row and the copied
                // permissions refer to.
                await _dmsDB.Instance.SaveChangesAsync();

                var dmsFileVersion = new DmsFileVersion
                {
                    FileFolderId = dmsFilesFolder.Id,
                    VersionId = dmsFileVersionId,
                    PreviousVersionId = previousVersionFileFolderId
                };

                _dmsDB.DmsFileVersions.Add(dmsFileVersion);
                await _dmsDB.Instance.SaveChangesAsync();

                if (existingFolder != null)
                {
                    await ClonePermissionsAsync(existingFolder.Id, dmsFilesFolder.Id);
                }

                if (existingFolder?.Tags != null)
                {
                    // The same tag objects loaded with the old entry are attached to the new one.
                    foreach (var tag in existingFolder.Tags)
                        dmsFilesFolder.Tags.Add(tag);

                    await _dmsDB.Instance.SaveChangesAsync();
                }

                // An upload into the default Templates folder with a category makes this file that
                // category's template. The category must belong to the same unit.
                if (folderId == 0 && categoryId.HasValue)
                {
                    var category = await _dmsDB.DmsCategories
                        .FirstOrDefaultAsync(c => c.Id == categoryId.Value && c.UnitId == unitId);

                    if (category != null)
                    {
                        category.TemplateFileId = existingFile.Id;
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                }

                return (existingFile.Id, dmsFilesFolder.Id);
            }
            catch (Exception ex)
            {
                // Every failure, including argument errors from folder creation, is rethrown as a
                // plain Exception with a prefixed message. The original exception is kept as the
                // inner exception.
                throw new Exception($"Error uploading files for public flow: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the id of the new file-folder entry, not of the file row. Since categoryId is
        /// always given, uploads with folderId 0 also set the category's template.
        /// </summary>
        public async Task<int> UploadSingleFileToFolderPublicAsync(
            int folderId,
            int unitId,
            IFormFile file,
            int categoryId)
        {
            if (file == null || file.Length <= 0)
                throw new Exception("Fișier invalid.");

            // The whole file is buffered in memory because the upload path works on byte arrays.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);

            var dto = new FormFileLikeDTO
            {
                FileBytes = ms.ToArray(),
                ContentType = file.ContentType,
                FileName = file.FileName,
                Name = file.Name,
                Length = file.Length,
                Exists = true
            };

            var (_, fileFolderId) = await UploadFilesToAzureForPublicAsync(
                folderId,
                unitId,
                new List<FormFileLikeDTO> { dto },
                categoryId,
                null);

            // A missing folder or an empty blob URL yields a null id. Here that becomes an
            // exception rather than a null return.
            if (!fileFolderId.HasValue)
                throw new Exception("Upload failed.");

            return fileFolderId.Value;
        }

        /// <summary>
        /// Copies every permission row of the old entry to the new one, keeping the same user,
        /// department or group and the same flags. Nothing is saved when the source has no
        /// permissions.
        /// </summary>
        private async Task ClonePermissionsAsync(int fromFileFolderId, int toFileFolderId)
        {
            var existingPermissions = await _dmsDB.DmsFilesPermissions
                .Where(p => p.FileFolderId == fromFileFolderId)
                .ToListAsync();

            if (!existingPermissions.Any())
                return;

            foreach (var permission in existingPermissions)
            {
                var newPermission = new DmsFilesPermission
                {
                    FileFolderId = toFileFolderId,
                    UserId = permission.UserId,
                    DepartmentId = permission.DepartmentId,
                    GroupId = permission.GroupId,
                    CanPreview = permission.CanPreview,
                    CanOpenExternally = permission.CanOpenExternally,
                    CanAddVersion = permission.CanAddVersion,
                    CanEdit = permission.CanEdit,
                    CanDelete = permission.CanDelete,
                    CanViewVersions = permission.CanViewVersions,
                    CanSendToWorkflow = permission.CanSendToWorkflow,
                    CanSign = permission.CanSign,
                    CanDownload = permission.CanDownload,
                    CanShareExtern = permission.CanShareExtern,
                    CanConnect = permission.CanConnect
                };

                _dmsDB.DmsFilesPermissions.Add(newPermission);
            }

            await _dmsDB.Instance.SaveChangesAsync();
        }

        private string GenerateUniqueFileName(string baseName, string extension, int folderId)
        {
            if (IsNoAttachmentName(baseName))
                return string.IsNullOrEmpty(extension) ? baseName : $"{baseName}.{extension}";

            // The names of current, non-deleted entries directly under the folder are loaded once
            // and compared in memory, ignoring case.
            var existingNames = _dmsDB.DmsFilesFolders
                .Where(f => f.ParentId == folderId && f.DeletedDate == null && f.IsCurrentVersion == true)
                .Select(f => f.Name)
                .ToList();

            string extensionWithDot = string.IsNullOrEmpty(extension) ? "" : $".{extension}";
            string fileName = $"{baseName}{extensionWithDot}";

            int counter = 1;
            // The counter grows until a free name is found. If "raport.pdf" and "raport(1).pdf"
            // exist, the result is "raport(2).pdf".
            while (existingNames.Any(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase)))
            {
                fileName = $"{baseName}({counter}){extensionWithDot}";
                counter++;
            }

            return fileName;
        }

        /// <summary>
        /// Matches the placeholder name with or without Romanian diacritics, ignoring case.
        /// </summary>
        private static bool IsNoAttachmentName(string name)
        {
            return name.Equals("Fara document atasat", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Fără document atașat", StringComparison.OrdinalIgnoreCase);
        }

        private DateTime OraRomaniei()
        {
            // TimeZoneConverter resolves the IANA id on both Windows and Linux. The conversion
            // follows Romanian daylight saving, so stored times are local wall-clock times, not
            // UTC.
            var romaniaTimeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, romaniaTimeZone);
        }
    }
}
