using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using IxroNex.Services.Contracts;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOPelrelin.Authenticator.Client;
using PELVAVIOPelrelin.Authenticator.TokenValidation;
using Azure.Storage.Blobs;

namespace IxroNex.Services.ServiceImplementations
{
    public partial class AIImportService : IAIImportService
    {
        /// <summary>
        /// Find which already-saved files (matching the user's filter) duplicate
        /// any of the import files in the current batch. Only ids and names are
        /// selected so this stays fast no matter how many files are saved.
        /// </summary>
        public async Task<List<DuplicateCheckResultDto>> CheckDuplicatesAsync(
            int unitId, int userId, CheckDuplicatesRequest req)
        {
            // Fresh import — nothing to dedupe against yet.
            if (req?.JobIds == null || req.JobIds.Count == 0)
                return new List<DuplicateCheckResultDto>();

            // Only files that reached one of these statuses have a stored counterpart worth
            // comparing; any other status is ignored.
            var savedStatuses = new HashSet<string> { "Done", "DryRunDone", "NeedsReview" };

            // This batch: id, file name, and the file folder it is linked to.
            var thisBatch = await _dmsDB.DmsAiimportFiles
                .AsNoTracking()
                .Where(f => req.JobIds.Contains(f.JobId)
                         && f.FileFolderId != null
                         && savedStatuses.Contains(f.Status))
                .Join(_dmsDB.DmsAiimportJobs.AsNoTracking().Where(j => j.UnitId == unitId && j.UserId == userId),
                      f => f.JobId, j => j.Id,
                      (f, j) => new { f.Id, f.OriginalFileName, f.FileFolderId })
                .ToListAsync();

            // An empty batch means the jobs belong to another unit or user, or have no saved files
            // yet.
            if (thisBatch.Count == 0)
                return new List<DuplicateCheckResultDto>();

            // FileFolderId is never null here, since the query filtered nulls out. These ids are
            // excluded below so a batch file never matches its own saved copy.
            var justImportedIds = thisBatch
                .Select(f => f.FileFolderId.Value)
                .ToHashSet();

            // Candidate existing files: same unit, not a folder, not deleted, and
            // not part of this batch — pick up any file whose name matches a
            // batch filename (ignoring case).
            var fileNames = thisBatch
                .GroupBy(f => Path.GetFileName(f.OriginalFileName ?? "").ToLowerInvariant())
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .Select(g => g.Key)
                .ToList();
                
            // Filtering on ff.Name.ToLower() inside the query makes the database compare names
            // case-insensitively against the already-lowered batch names, so a stored "Report.PDF"
            // matches an imported "report.pdf".
            var existing = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => ff.UnitId == unitId
                          && ff.IsFolder == false
                          && ff.DeletedDate == null
                          && !justImportedIds.Contains(ff.Id)
                          && ff.Name != null
                          && fileNames.Contains(ff.Name.ToLower()))
                .Select(ff => new { ff.Id, ff.Name })
                .ToListAsync();

            if (existing.Count == 0)
                return new List<DuplicateCheckResultDto>();

            // When several existing files share a name that differs only in case, they collapse to
            // one key and only the first returned is reported, so each import file gets at most
            // one counterpart.
            var existingByName = existing
                .GroupBy(ff => (ff.Name ?? "").ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First());

            // Flag the duplicates: compare by file name (ignoring case).
            var duplicates = new List<DuplicateCheckResultDto>();
            foreach (var f in thisBatch)
            {
                // The key must be built the same way as fileNames above (file part only, lowered
                // invariantly), or a name found by the query would miss here.
                var fileName = Path.GetFileName(f.OriginalFileName ?? "").ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(fileName)) continue;

                if (existingByName.TryGetValue(fileName, out var match))
                {
                    // Several import files with the same name all point to the same existing file.
                    duplicates.Add(new DuplicateCheckResultDto
                    {
                        ImportFileId = f.Id,
                        ExistingFileFolderId = match.Id,
                        ExistingFileName = match.Name ?? fileName
                    });
                }
            }

            return duplicates;
        }
    }
}
