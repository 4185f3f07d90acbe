/*
 * Uploads photos to a public problem report and returns the report's photo list. It filters out
 * empty files, checks that the report exists, is email-validated and belongs to a category that
 * allows photos, then finds a user of the unit to act as the uploader. It builds a folder chain in
 * document management, uploads each file separately and reads back the stored file's URL. It then
 * queues a public photo row for each file and saves once at the end.
 */
using static IxroNex.Services.AnnouncementService;
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOKronosys.Authenticator.Client;

namespace IxroNex.Services.ProblemReporting
{
    public partial class ProblemReportingService : IProblemReportingService
    {
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<IxroNex.Models.ProblemReporting.ProblemReportPhotoDto>> UploadPublicPhotosAsync(int unitId, int reportId, System.Collections.Generic.List<Microsoft.AspNetCore.Http.IFormFile> files)
        {
            {
                // Null entries and zero-length files are dropped before the count check, so a list
                // holding a null, an empty file and one real file continues with one file.
                files = files?.Where(f => f != null && f.Length > 0).ToList() ?? new System.Collections.Generic.List<Microsoft.AspNetCore.Http.IFormFile>();
                if (files.Count == 0)
                    throw new System.ArgumentException("Cel putin o poza este obligatorie.");

                // The category is included because its AllowPhotos flag and name are read below;
                // soft-deleted reports and reports from another unit are treated as not found.
                var report = await _db.DmsProblemReports
                    .Include(r => r.ProblemReportCategory)
                    .FirstOrDefaultAsync(r => r.UnitId == unitId && r.Id == reportId && !r.IsDeleted);

                if (report is null)
                    throw new System.ArgumentException("Sesizarea nu a fost gasita.");
                // Uploads are refused until the report's email has been validated, which the code
                // signals with InvalidOperationException rather than ArgumentException.
                if (!report.EmailValidatedAt.HasValue)
                    throw new System.InvalidOperationException("Sesizarea trebuie validata inainte de incarcarea pozelor.");
                if (!report.ProblemReportCategory.AllowPhotos)
                    throw new System.ArgumentException("Categoria selectata nu permite incarcarea pozelor.");

                // The DMS calls need a user id, so the first user found for the unit stands in as
                // uploader; with no ordering, the database decides which user that is.
                var uploaderUserId = await _db.UsersViews
                    .AsNoTracking()
                    .Where(u => u.UnitId == unitId)
                    .Select(u => (int?)u.Id)
                    .FirstOrDefaultAsync();
                if (uploaderUserId is null)
                    throw new System.InvalidOperationException("Nu exista un utilizator valid pentru incarcarea pozelor publice.");

                // Each GetOrCreateFolderAsync call gets the previous folder's Id as parent, giving
                // System, then the public photos folder, then the category, then the report.
                var reportsRoot = await _documentManagementService.GetOrCreateFolderAsync(unitId, uploaderUserId.Value, "System");
                var publicReportsFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, uploaderUserId.Value, "Poze sesizari publice", reportsRoot.Id);
                var categoryFolder = await _documentManagementService.GetOrCreateFolderAsync(
                    unitId,
                    uploaderUserId.Value,
                    SafeFolderName(report.ProblemReportCategory.Name, $"Categorie_{report.ProblemReportCategoryId}"),
                    publicReportsFolder.Id);
                // The report code names the folder, with a name built from the report id passed as
                // the fallback.
                var reportFolder = await _documentManagementService.GetOrCreateFolderAsync(
                    unitId,
                    uploaderUserId.Value,
                    SafeFolderName(report.Code, $"Sesizare_{report.Id}"),
                    categoryFolder.Id);

                foreach (var file in files)
                {
                    // Each file is buffered fully into memory because the DMS upload takes a byte
                    // array.
                    await using var stream = new MemoryStream();

                    await file.CopyToAsync(stream);

                    var fileDto = new FormFileLikeDTO
                    {
                        FileBytes = stream.ToArray(),
                        Name = file.FileName,
                        FileName = file.FileName,
                        ContentType = file.ContentType,
                        Length = file.Length
                    };

                    // Files are sent one per call so that each returned file-folder id can be
                    // matched to its own photo row.
                    var (_, fileFolderId) = await _documentManagementService.UploadFilesToAzure(
                        reportFolder.Id,
                        uploaderUserId.Value,
                        new System.Collections.Generic.List<FormFileLikeDTO> { fileDto },
                        null,
                        null,
                        false,
                        false);

                    if (!fileFolderId.HasValue)
                        throw new System.InvalidOperationException("Upload-ul pozei in DMS a esuat.");

                    // Stored values are preferred, and the posted file's content type and length
                    // are used when the entry has no linked file; a missing URL still fails below.
                    var fileDetails = await _db.DmsFilesFolders
                        .AsNoTracking()
                        .Where(f => f.Id == fileFolderId.Value)
                        .Select(f => new
                        {
                            FileUrl = f.File != null ? f.File.Url : null,
                            FileName = f.File != null ? f.File.Name : f.Name,
                            ContentType = f.File != null ? f.File.Type : file.ContentType,
                            FileSize = f.File != null ? f.File.Size : (int?)file.Length
                        })
                        .FirstOrDefaultAsync();

                    if (fileDetails == null || string.IsNullOrWhiteSpace(fileDetails.FileUrl))
                        throw new System.InvalidOperationException("Poza a fost incarcata fara URL.");

                    _db.DmsProblemReportPhotos.Add(new DmsProblemReportPhoto
                    {
                        ProblemReportId = reportId,
                        FileName = fileDetails.FileName ?? file.FileName,
                        ContentType = fileDetails.ContentType,
                        FileSize = fileDetails.FileSize ?? file.Length,
                        FileUrl = fileDetails.FileUrl,
                        IsPublic = true,
                        CreatedAt = OraRomaniei(),
                        CreatedByUserId = null,
                        IsDeleted = false
                    });
                }

                // The photo rows queued in the loop are only written here, so a throw during the
                // loop reaches no save in this method.
                await _db.Instance.SaveChangesAsync();
                return await GetPhotosAsync(reportId);
            }
        }
    }
}
