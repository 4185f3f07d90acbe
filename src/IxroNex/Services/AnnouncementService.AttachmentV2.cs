using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using LandeLor.Models;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    /// <summary>
    /// Serviciu Anunturi - UPDATED with Azure Blob Storage integration
    /// Handles announcement CRUD operations with file uploads to Azure
    /// </summary>
    public partial class AnnouncementService : IAnnouncementService
    {
        /// <summary>
        /// Adauga atasament pentru un anunt - UPDATED to use Azure Blob Storage
        /// Uploads file to Azure and creates DmsFilesFolder entry
        /// </summary>
        /// <param name="userId">ID-ul utilizatorului care face upload</param>
        /// <param name="announcementId">ID-ul anuntului</param>
        /// <param name="folderId">ID-ul folderului in DMS</param>
        /// <param name="file">Fisierul de upload</param>
        /// <param name="isCoverImage">True daca este imagine cover</param>
        /// <param name="isInlineImage">True daca este imagine inline</param>
        /// <returns>Rezultatul operatiunii</returns>
        /// <exception cref="System.IO.IOException">Eroare la upload fisier</exception>
        /// <exception cref="System.InvalidOperationException">Upload failed or file URL missing</exception>
        public async Task<DmsAnnouncementAttachment> AddAttachmentV2Async(
            int userId,
            int announcementId,
            int folderId,
            IFormFile file,
            bool isCoverImage = false,
            bool isInlineImage = false)
        {
            // 1. Copiaza IFormFile intr-un buffer reutilizabil
            await using var memoryStream = new MemoryStream();
            // The whole file is buffered in memory so its bytes can be handed to the document
            // service as an array.
            await file.CopyToAsync(memoryStream);

            // 2. Construieste DTO (cu buffer nou)
            var formFileDto = new FormFileLikeDTO
            {
                FileBytes = memoryStream.ToArray(),
                Name = file.FileName,
                FileName = file.FileName,
                ContentType = file.ContentType,
                Length = file.Length
            };

            // 3. Upload catre DMS + Azure
            (int? libraryDocId, int? fileFolderId) uploadResult =
                await _documentManagementService.UploadFilesToAzure(
                    folderId: folderId,
                    userId: userId,
                    files: new List<FormFileLikeDTO> { formFileDto },
                    isTemplateFile: false,
                    isTestFile: false
                );

            // Only the file-folder id is checked; the library document id is not used in this
            // method, so a missing one is not treated as a failure.
            if (!uploadResult.fileFolderId.HasValue)
                throw new InvalidOperationException("Upload-ul fisierului in DMS a esuat.");

            // The stored details are read back after the upload instead of reusing the DTO, so the
            // record carries the URL, name, type and size the document service actually saved.
            // AsNoTracking keeps this row out of the context that is saved below.
            var fileFolder = await _db.DmsFilesFolders
                .AsNoTracking()
                .Where(f => f.Id == uploadResult.fileFolderId.Value)
                .Select(f => new
                {
                    FileUrl = f.File != null ? f.File.Url : null,
                    FileName = f.File != null ? f.File.Name : f.Name,
                    ContentType = f.File != null ? f.File.Type : file.ContentType,
                    FileSize = f.File != null ? f.File.Size : (int?)file.Length
                })
                .FirstOrDefaultAsync();

            // Without a URL the attachment could not be opened, so no record is written. The
            // upload itself has already happened at this point and is not rolled back here.
            if (fileFolder == null || string.IsNullOrWhiteSpace(fileFolder.FileUrl))
                throw new InvalidOperationException("Documentul a fost creat fara URL de fisier.");

            // The name falls back to the uploaded file's name when the stored name is null. The
            // size falls back to the request length, so a 2048-byte upload with no stored size is
            // recorded as 2048.
            DmsAnnouncementAttachment attachmentEntity = new DmsAnnouncementAttachment
            {
                AnnouncementId = announcementId,
                FileName = fileFolder.FileName ?? file.FileName,
                ContentType = fileFolder.ContentType,
                FileSize = fileFolder.FileSize ?? file.Length,
                FileUrl = fileFolder.FileUrl,
                IsCoverImage = isCoverImage,
                IsInlineImage = isInlineImage,
                DownloadCount = 0,
                CreatedAt = OraRomaniei(),
                CreatedByUserId = userId,
                IsDeleted = false
            };

            _db.DmsAnnouncementAttachments.Add(attachmentEntity);
            // Saving through the Instance context assumes it is the same context the attachment
            // was added to above; otherwise the new row would not be persisted.
            await _db.Instance.SaveChangesAsync();

            return attachmentEntity;
        }
    }
}
