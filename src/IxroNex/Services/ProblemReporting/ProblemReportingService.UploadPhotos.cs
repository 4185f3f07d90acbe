/*
 * Attaches uploaded photos to a problem report. It drops empty files, loads the report for writing
 * and checks that the user may edit or resolve its category. It then builds a nested folder chain
 * System, Poze sesizari publice, category and report in document management. Each file is
 * buffered, uploaded alone into that album folder and read back from the database to build a photo
 * row. All rows are saved together once the loop ends.
 */
using static IxroNex.Services.AnnouncementService;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    public async Task<List<ProblemReportPhotoDto>> UploadPhotosAsync(
        int unitId,
        int userId,
        int reportId,
        List<IFormFile> files,
        bool isPublic,
        bool canEditAnyCategory)
    {
        // A null list, null entries and zero-length files are filtered out before the count check,
        // so a request holding only empty files is rejected like an empty one.
        files = files?.Where(f => f != null && f.Length > 0).ToList() ?? new List<IFormFile>();
        if (files.Count == 0) throw new ArgumentException("Cel putin o poza este obligatorie.");

        var report = await GetReportForWriteAsync(unitId, reportId);
        // This permission check runs before any folder lookup or upload.
        EnsureCategoryRight(
            report.ProblemReportCategory,
            userId,
            canEditAnyCategory,
            p => p.CanEdit || p.CanResolve);

        var rootFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, "System");
        var photosFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, "Poze sesizari publice", rootFolder.Id);
        // SafeFolderName gets an id-based fallback, for example Categorie_7 for category id 7.
        var categoryFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, SafeFolderName(report.ProblemReportCategory.Name, $"Categorie_{report.ProblemReportCategoryId}"), photosFolder.Id);
        var albumFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, SafeFolderName(report.Code, $"Sesizare_{report.Id}"), categoryFolder.Id);

        foreach (var file in files)
        {
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);

            var fileLike = new FormFileLikeDTO
            {
                FileBytes = stream.ToArray(),
                Name = file.FileName,
                FileName = file.FileName,
                ContentType = file.ContentType,
                Length = file.Length
            };

            // Uploading one file per call lets the returned folder entry id belong to this file
            // alone.
            var (_, fileFolderId) = await _documentManagementService.UploadFilesToAzure(
                albumFolder.Id,
                userId,
                new List<FormFileLikeDTO> { fileLike });

            // Throwing here abandons the photo rows added in earlier iterations, because they are
            // saved only after the loop.
            if (!fileFolderId.HasValue) throw new InvalidOperationException("Upload-ul pozei in DMS a esuat.");

            // When the entry has no linked File, the name falls back to the entry's own name, and
            // the type and size fall back to the request's values.
            var uploaded = await _db.DmsFilesFolders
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

            if (uploaded == null || string.IsNullOrWhiteSpace(uploaded.FileUrl)) throw new InvalidOperationException("Poza a fost incarcata fara URL.");

            _db.DmsProblemReportPhotos.Add(new DmsProblemReportPhoto
            {
                ProblemReportId = reportId,
                FileName = uploaded.FileName ?? file.FileName,
                ContentType = uploaded.ContentType,
                FileSize = uploaded.FileSize ?? file.Length,
                FileUrl = uploaded.FileUrl,
                IsPublic = isPublic,
                CreatedAt = OraRomaniei(),
                CreatedByUserId = userId,
                IsDeleted = false
            });
        }

        await _db.Instance.SaveChangesAsync();
        // The result is re-read through GetPhotosAsync rather than built from the rows added here.
        return await GetPhotosAsync(reportId);
    }
}
