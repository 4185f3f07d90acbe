/*
 * Appends uploaded photos to an existing problem report of a unit and returns the report's photo
 * list. The report is loaded and access-checked first. Then a chain of folders is found or
 * created: root, four-digit year, "Sesizari", report number and RootFolderName. Each file is
 * buffered in memory and passed to the upload service. Finally the files folder's photo catalog is
 * read back, and photos in it without a display order get one.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.Admin;
using IxroNex.Models.DocumentManageement;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    public async Task<List<ProblemReportPhotoDto>> AppendProblemReportPhotosAsync(
        int unitId,
        int userId,
        int reportId,
        List<IFormFile> files,
        bool isPublic,
        bool canEditAnyCategory)
    {
        // A null or empty list returns an empty result before any database lookup or access check.
        if (files == null || files.Count == 0)
        {
            return new List<ProblemReportPhotoDto>();
        }

        var report = await _db.DmsProblemReports
            .FirstOrDefaultAsync(x => x.Id == reportId && x.UnitId == unitId && !x.IsDeleted);
        if (report == null)
        {
            throw new KeyNotFoundException("Sesizarea nu a fost găsită.");
        }

        var canUpload = await CanAccessReportAsync(report, unitId, userId, isPublic, canEditAnyCategory);
        if (!canUpload)
        {
            throw new UnauthorizedAccessException("Nu aveți acces la sesizarea solicitată.");
        }

        var root = await GetRootFolderAsync(unitId);
        // ToString("0000") pads the year to four digits, so 987 becomes "0987" and 2024 stays
        // "2024".
        var year = await GetOrCreateSubFolderAsync(unitId, root.Id, report.ReportYear.ToString("0000"));
        var reports = await GetOrCreateSubFolderAsync(unitId, year.Id, "Sesizari");
        var reportFolder = await GetOrCreateSubFolderAsync(unitId, reports.Id, report.ReportNumber);
        await CleanupProblemReportPhotoPlaceholderAsync(unitId, reportFolder.Id);

        var filesFolder = await GetOrCreateExactChildFolderAsync(
            unitId,
            reportFolder.Id,
            RootFolderName);

        foreach (var file in files)
        {
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            // Rewinds the buffer after the copy; otherwise the upload would start reading at its
            // end and find no bytes.
            stream.Position = 0;

            // A blank or missing content type is sent as application/octet-stream.
            var mappedFile = new FormFileLikeDTO
            {
                FileName = file.FileName,
                ContentType = string.IsNullOrWhiteSpace(file.ContentType)
                    ? "application/octet-stream"
                    : file.ContentType,
                Length = file.Length,
                Content = stream
            };

            await _uploadService.UploadFileToRemoteServerAsync(
                mappedFile,
                filesFolder.DepartmentId,
                filesFolder.Id,
                false,
                unitId,
                userId);
        }

        var catalog = await GetPhotoCatalogAsync(filesFolder.Id, unitId, userId);
        await BackfillMissingPhotoDisplayOrderAsync(report.Id, catalog.ByFileName.Values);
        return catalog.All;
    }
}
