/*
 * Runs an AI-assisted bulk import and reports its progress. StartAsync checks the request, saves a
 * job row and one file row per upload, picks a target folder, then handles the files one at a
 * time. PowerPoint, DWG and DXF files go straight to fixed categories. Other files have their text
 * extracted, and the AI either matches them to the selected categories or creates categories and
 * extra fields, after which the file is uploaded and its field values are saved. Every step change
 * is saved right away, so the rows that GetStatusAsync reads and summarizes show each file's
 * current step.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using LandeLor;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using UglyToad.PdfPig;

namespace IxroNex.Services.ServiceImplementations
{
    public partial class AIImportService : IAIImportService
    {
        /// <summary>
        /// Every write in this class goes through _dmsDB.Instance.SaveChangesAsync, which commits
        /// all tracked changes together, including the job and file entities changed since the last
        /// save.
        /// </summary>
        private readonly IApplicationDbContext _dmsDB;
        private readonly IDocumentManagementServices _documentManagementServices;
        private readonly IExtraFieldsService _extraFieldsService;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IKeysSettingsService _keySettingsService;
        private readonly IAiUsageService _aiUsageService;
        private readonly IOcrUsageService _ocrUsageService;

        /// <summary>
        /// Name of the fallback category for files the AI could not place. It is written to
        /// DetectedCategoryName whenever a file lands in the category id returned by
        /// EnsureUncategorizedCategoryAsync.
        /// </summary>
        private const string UncategorizedName = "Necategorisit";
        private const int DefaultLanguageId = 1;
        /// <summary>
        /// Category names written to DetectedCategoryName when a file is placed by its extension
        /// instead of by the AI.
        /// </summary>
        private const string PowerPointCategoryName = "PowerPoint";
        private const string DwgCategoryName = "Fisiere DWG";
        private const string DxfCategoryName = "Fisiere DXF";
        public AIImportService(
            IApplicationDbContext dmsDB,
            IDocumentManagementServices documentManagementServices,
            IExtraFieldsService extraFieldsService,
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory,
            IKeysSettingsService keySettingsService,
            IAiUsageService aiUsageService,
            IOcrUsageService ocrUsageService
        )
        {
            _dmsDB = dmsDB;
            _documentManagementServices = documentManagementServices;
            _extraFieldsService = extraFieldsService;
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _keySettingsService = keySettingsService;
            _aiUsageService = aiUsageService;
            _ocrUsageService = ocrUsageService;
        }

        /// <summary>
        /// Processes the whole request before returning, so the response already holds the final
        /// job status. Failures before the file loop throw to the caller, while failures inside the
        /// loop are recorded on the file row and the loop moves on to the next file.
        /// </summary>
        public async Task<AIImportStartResponse> StartAsync(
            int unitId,
            int userId,
            AIImportStartRequest req,
            List<IFormFile> files)
        {
            // A null or empty file list is rejected before any job row is written.
            if (files == null || files.Count == 0)
                throw new ArgumentException("Nu ai trimis niciun fișier.");

            // ✅ CategoryIds devine opțional dacă CreateCategories=true
            if (!req.CreateCategories)
            {
                // The category list is required only when matching against existing categories;
                // with CreateCategories it is neither checked nor used.
                if (req.CategoryIds == null || req.CategoryIds.Count == 0)
                    throw new ArgumentException("Trebuie să selectezi cel puțin o categorie.");
            }

            // ✅ Validăm CategoryIds DOAR dacă CreateCategories=false
            List<int> allowedCategoryIds = new List<int>();
            if (!req.CreateCategories)
            {
                // ✅ validăm că toate CategoryIds există în unit
                allowedCategoryIds = await _dmsDB.DmsCategories
                    .AsNoTracking()
                    .Where(c => c.UnitId == unitId && req.CategoryIds.Contains(c.Id))
                    .Select(c => c.Id)
                    .ToListAsync();

                // Every requested id must come back from the unit-filtered query. For example, ids
                // [4, 9] where 9 belongs to another unit return [4], so 1 != 2 and the call
                // throws. Duplicates also fail: [4, 4] returns one row against a count of two.
                if (allowedCategoryIds.Count != req.CategoryIds.Count)
                    throw new ArgumentException("Unele categorii selectate nu există sau nu aparțin unității.");
            }

            // 1️⃣ Creează Job
            var now = DateTime.UtcNow;
            // The value stays UTC clock time with its Kind removed. The same value feeds the
            // default folder name below, so the date in that name is the UTC date.
            now = DateTime.SpecifyKind(now, DateTimeKind.Unspecified); // SQL Server datetime
            var job = new DmsAiimportJob
            {
                UnitId = unitId,
                UserId = userId,
                Prompt = req.Prompt,
                Status = "Pending",
                CreatedAt = now
            };

            // The job must be saved before the file rows are built, because saving is what fills
            // job.Id, which each file row uses as its JobId.
            _dmsDB.DmsAiimportJobs.Add(job);
            await _dmsDB.Instance.SaveChangesAsync();

            // Creează rânduri DMS_AIImportFiles pentru pipeline/observabilitate
            var jobFiles = files.Select(f => new DmsAiimportFile
            {
                JobId = job.Id,
                OriginalFileName = string.IsNullOrWhiteSpace(f.FileName) ? "file" : f.FileName,
                Status = "Pending"
            }).ToList();

            // jobFiles is built in the same order as files, and the loop pairs them by index, so
            // jobFiles[i] is always the row for files[i]. A blank file name is stored as "file".
            _dmsDB.DmsAiimportFiles.AddRange(jobFiles);
            await _dmsDB.Instance.SaveChangesAsync();

            // The job moves to Processing only after all of its file rows exist.
            job.Status = "Processing";
            await _dmsDB.Instance.SaveChangesAsync();

            // 2️⃣ Rezolvă folderul (FolderId existing SAU creează folder nou pentru import)
            int finalFolderId;
            // A positive FolderId is used as given. Null, zero or a negative value fall through to
            // creating a new import folder.
            if (req.FolderId != null && req.FolderId.Value > 0)
            {
                finalFolderId = req.FolderId.Value;
            }
            else
            {
                // The trimmed ImportFolderName is used when present; otherwise the name is built
                // from now in dd.MM.yyyy form.
                var folderName = !string.IsNullOrWhiteSpace(req.ImportFolderName)
                    ? req.ImportFolderName.Trim()
                    : $"Import fișiere {now:dd.MM.yyyy}";

                finalFolderId = await CreateImportFolderAsync(unitId, userId, folderName, null);
                job.ErrorMessage = null;
                await _dmsDB.Instance.SaveChangesAsync();
            }

            // Cache în cadrul job-ului: categoryKey -> dms categoryId
            // key = fallback: categoryName normalizat (dacă AI nu dă key)
            var jobCategoryByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // cache nume categorie creată în job (ca să nu facă dedupe inutil când categoriile au nume identic)
            var jobCreatedCategoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // cache ExtraFields create: categoryId -> (name -> drtExtraFieldId)
            var extraFieldsByCategory = new Dictionary<int, Dictionary<string, int>>();

            // ✅ loadăm meta catE
            var categoriesMeta = new List<CategoryMeta>();
            // The fallback category id is resolved for every job, including CreateCategories jobs,
            // because the short-text path uploads into it in both modes.
            var uncategorizedId = await EnsureUncategorizedCategoryAsync(unitId, userId);
            // hard ban
            allowedCategoryIds = allowedCategoryIds.Where(id => id != uncategorizedId).ToList();

            if (!req.CreateCategories)
            {
                // If the user selected only the fallback category, removing it leaves nothing, and
                // the call throws at this point. The job and file rows saved above stay in the
                // database.
                if (allowedCategoryIds.Count == 0)
                    throw new ArgumentException("Nu există categorii valide pentru clasificare după excluderea categoriei Necategorisit.");

                // Category and field metadata are loaded once and reused for every file's AI call
                // in this job.
                categoriesMeta = await LoadCategoriesMetaAsync(unitId, allowedCategoryIds);
            }

            // subfolder (încurajat pentru "Import fisiere")
            int effectiveFolderId = string.IsNullOrWhiteSpace(req.SubFolderPath)
                ? finalFolderId
                : await ResolveOrCreateFolderPathAsync(unitId, userId, finalFolderId, req.SubFolderPath);

            // Files are processed one after another. Each iteration has its own try/catch, so an
            // exception only marks that file's row.
            for (var i = 0; i < files.Count; i++)
            {
                var fileEntity = jobFiles[i];
                var formFile = files[i];

                try
                {
                    // Each status change is saved at once, so the row always shows the step that
                    // is running.
                    fileEntity.Status = "Analyzing";
                    await _dmsDB.Instance.SaveChangesAsync();

                  

                    // ✅ 1) Forced assignments (PowerPoint / DWG / DXF)  -> NU trimit la AI
                    int? forcedCatId = null;
                    string? forcedCatName = null;

                    // Extensions are checked in order PowerPoint, DWG, DXF, and the first match
                    // wins. Matched files skip text extraction and the AI and go to the fixed
                    // category for their type.
                    if (IsPowerPoint(formFile.FileName))
                    {
                        forcedCatId = await EnsurePowerPointCategoryAsync(unitId);
                        forcedCatName = PowerPointCategoryName;
                    }
                    else if (IsDwg(formFile.FileName))
                    {
                        forcedCatId = await EnsureDwgCategoryAsync(unitId);
                        forcedCatName = DwgCategoryName;
                    }
                    else if (IsDxf(formFile.FileName))
                    {
                        forcedCatId = await EnsureDxfCategoryAsync(unitId);
                        forcedCatName = DxfCategoryName;
                    }

                    if (forcedCatId != null)
                    {
                        fileEntity.CategoryId = forcedCatId.Value;
                        fileEntity.DetectedCategoryName = forcedCatName;

                        // Clears any text or error left on the row, since no extraction runs for
                        // files placed by extension.
                        fileEntity.ExtractedText = null;
                        fileEntity.ErrorMessage = null;

                        fileEntity.Status = req.DryRun ? "DryRunDone" : "Uploading";
                        await _dmsDB.Instance.SaveChangesAsync();

                        if (!req.DryRun)
                        {
                            var fileLike = await ToFormFileLikeAsync(formFile);
                            // The second item of the returned tuple is the id of the stored
                            // file-folder entry. A null value is turned into an exception, which
                            // the catch records as Error.
                            var (_, fileFolderId) = await _documentManagementServices.UploadFilesToAzure(
                                effectiveFolderId,
                                userId,
                                new List<FormFileLikeDTO> { fileLike },
                                forcedCatId.Value,
                                null,
                                false,
                                false
                            );

                            if (fileFolderId == null)
                                throw new Exception("Upload în DMS a eșuat (FileFolderId null).");

                            fileEntity.FileFolderId = fileFolderId.Value;
                            await _dmsDB.Instance.SaveChangesAsync();
                        }

                        // This assignment runs in both modes, so a dry-run file placed by
                        // extension ends as Done.
                        fileEntity.Status = "Done";
                        await _dmsDB.Instance.SaveChangesAsync();
                        continue;
                    }

                    // 2) Extract text MVP (incl OCR fallback din ExtractTextMvpAsync)
                    var extractedText = await ExtractTextMvpAsync(unitId, userId, formFile);
                    // The extracted text is stored on the row before the length check, so short or
                    // failed extractions can still be inspected.
                    fileEntity.ExtractedText = extractedText;
                    await _dmsDB.Instance.SaveChangesAsync();

                    // dacă nu există text suficient -> NeedsReview
                    if (string.IsNullOrWhiteSpace(extractedText) || extractedText.Trim().Length < 30)
                    {
                        // Text counts as too short when it is blank or shorter than 30 characters
                        // after trimming. For example, 29 visible characters send the file to the
                        // fallback category with NeedsReview.
                        fileEntity.Status = "NeedsReview";
                        fileEntity.ErrorMessage = "Nu am putut extrage text (posibil scan/OCR necesar).";

                        fileEntity.Status = req.DryRun ? "DryRunDone" : "Uploading";
                        await _dmsDB.Instance.SaveChangesAsync();

                        if (!req.DryRun)
                        {
                            var fileLike = await ToFormFileLikeAsync(formFile);
                            var (_, fileFolderId) = await _documentManagementServices.UploadFilesToAzure(
                                effectiveFolderId,
                                userId,
                                new List<FormFileLikeDTO> { fileLike },
                                uncategorizedId,
                                null,
                                false,
                                false
                            );

                            if (fileFolderId == null)
                                throw new Exception("Upload în DMS a eșuat (FileFolderId null).");

                            fileEntity.FileFolderId = fileFolderId.Value;
                            fileEntity.CategoryId = uncategorizedId;
                            fileEntity.DetectedCategoryName = UncategorizedName;
                        }

                        // The row ends as NeedsReview in both modes. In a dry run no category or
                        // FileFolderId is written, because those are set only after an upload.
                        fileEntity.Status = "NeedsReview";
                        await _dmsDB.Instance.SaveChangesAsync();

                        continue;
                    }

                    // 3) AI: classify + fill fields
                    fileEntity.Status = "Categorizing";
                    await _dmsDB.Instance.SaveChangesAsync();

                    // Without CreateCategories, the AI chooses among the preloaded categories.
                    // Otherwise it proposes a new category and its field schema.
                    if (!req.CreateCategories)
                    {
                        // A) Match existing categories
                        var aiPick = await AskAiToPickCategoryAndFillFieldsAsync(
                            unitId,
                          userId,
                            req.Prompt,
                            extractedText,
                            categoriesMeta
                        );

                        // Fallback dacă AI n-a găsit categoria potrivită
                      
                        bool hasGoodMatch =
                            (aiPick?.IsMatch ?? false) &&
                            aiPick.CategoryId.HasValue &&
                            aiPick.CategoryId.Value > 0 &&
                            aiPick.CategoryId.Value != uncategorizedId &&
                            allowedCategoryIds.Contains(aiPick.CategoryId.Value) &&
                            (aiPick.CategoryConfidence ?? 0) >= 0.70m;

                        // A pick is accepted only if IsMatch is true, the id is positive, not the
                        // fallback category, inside the allowed list, and the confidence is at
                        // least 0.70; a missing confidence counts as 0. For example, an allowed id
                        // with confidence 0.69 takes this fallback path and ends as NeedsReview.
                        if (!hasGoodMatch)
                        {
                            fileEntity.CategoryId = uncategorizedId;
                            fileEntity.DetectedCategoryName = UncategorizedName;
                            // The AI's own reason is kept as the row message when it gives one.
                            fileEntity.ErrorMessage = aiPick?.Reason ?? "Nu s-a găsit o categorie potrivită.";

                            fileEntity.Status = req.DryRun ? "DryRunDone" : "Uploading";
                            await _dmsDB.Instance.SaveChangesAsync();

                            if (!req.DryRun)
                            {
                                var fileLike = await ToFormFileLikeAsync(formFile);
                                var (_, fileFolderId) = await _documentManagementServices.UploadFilesToAzure(
                                    effectiveFolderId,
                                    userId,
                                    new List<FormFileLikeDTO> { fileLike },
                                    uncategorizedId,
                                    null,
                                    false,
                                    false
                                );

                                if (fileFolderId == null)
                                    throw new Exception("Upload în DMS a eșuat (FileFolderId null).");

                                fileEntity.FileFolderId = fileFolderId.Value;
                            }

                            fileEntity.Status = "NeedsReview";
                            await _dmsDB.Instance.SaveChangesAsync();
                            continue;
                        }

                        // hasGoodMatch has already confirmed that aiPick and its CategoryId are
                        // non-null here.
                        var pickedCategoryId = aiPick.CategoryId!.Value;

                        fileEntity.CategoryId = pickedCategoryId;
                        // The category name comes from the metadata loaded for this job, not from
                        // the AI response.
                        var pickedMeta = categoriesMeta.FirstOrDefault(x => x.CategoryId == pickedCategoryId);
                        fileEntity.DetectedCategoryName = pickedMeta?.CategoryName;
                        await _dmsDB.Instance.SaveChangesAsync();

                        // map fields
                        fileEntity.Status = "MappingMetadata";
                        await _dmsDB.Instance.SaveChangesAsync();

                        // The audit is written from the raw AI fields before the upload step, so
                        // it is recorded in dry runs too.
                        await SaveMetadataAuditAsync(fileEntity.Id, aiPick.Fields);

                        // BuildExtraFieldsDtoForSaveAsync ✅ nu mai creăm câmpuri aici
                        var extraFieldsDto = await BuildExtraFieldsDtoForSaveAsync(
                            unitId,
                            pickedCategoryId,
                            aiPick.Fields
                        );

                        // 4) Upload
                        fileEntity.Status = req.DryRun ? "DryRunDone" : "Uploading";
                        await _dmsDB.Instance.SaveChangesAsync();

                        if (!req.DryRun)
                        {
                            var fileLike = await ToFormFileLikeAsync(formFile);
                            var (_, fileFolderId) = await _documentManagementServices.UploadFilesToAzure(
                                effectiveFolderId,
                                userId,
                                new List<FormFileLikeDTO> { fileLike },
                                pickedCategoryId,
                                null,
                                false,
                                false
                            );

                            if (fileFolderId == null)
                                throw new Exception("Upload în DMS a eșuat (FileFolderId null).");

                            fileEntity.FileFolderId = fileFolderId.Value;
                            // SavingMetadata is set only after the upload succeeds. If writing the
                            // field values then throws, the row becomes Error but keeps the
                            // FileFolderId of the uploaded file.
                            fileEntity.Status = "SavingMetadata";
                            await _dmsDB.Instance.SaveChangesAsync();

                            // 5) Save extra fields
                            await _extraFieldsService.ModifyExtraFieldsValues(
                                fileFolderId.Value,
                                extraFieldsDto,
                                unitId
                            );
                        }

                        // Both modes finish as Done. In a dry run no upload is made and no field
                        // values are written.
                        fileEntity.Status = "Done";
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                    else
                    {
                        // B) Create categories on the fly (AI call #2)
                        var ai = await AskAiToCreateCategoryAndMetadataAsync(
                            req.Prompt,
                              extractedText,
                            unitId,
                           userId
                        );

                        // A blank category name from the AI throws, and the catch marks this file
                        // as Error.
                        if (string.IsNullOrWhiteSpace(ai.CategoryName))
                            throw new Exception("AI nu a returnat CategoryName valid.");

                        // Unificare categorie pe key (sau fallback pe nume)
                        var categoryKey = !string.IsNullOrWhiteSpace(ai.CategoryKey)
                            ? ai.CategoryKey!
                            : ai.CategoryName;

                        // The AI's key, or its category name when the key is blank, is passed with
                        // the job-wide caches, so files that share a key within the job go into
                        // the same category. A dry run uses id 0 and creates no category.
                        var catId = req.DryRun ? 0 : await GetOrCreateJobCategoryAsync(
                            unitId,
                            categoryKey,
                            ai.CategoryName,
                            jobCategoryByKey,
                            jobCreatedCategoryNames
                        );

                        if (!req.DryRun) fileEntity.CategoryId = catId;

                        var actualCatName = await _dmsDB.DmsCategories
                            .AsNoTracking()
                            .Where(c => c.Id == catId)
                            .Select(c => c.Name)
                            .FirstOrDefaultAsync();
                        // The name is read back from the database for the resolved id. When the
                        // query returns null, the AI's proposed name is kept.
                        fileEntity.DetectedCategoryName = actualCatName ?? ai.CategoryName;
                        await _dmsDB.Instance.SaveChangesAsync();

                        // ExtraFields creation
                        foreach (var f in ai.FieldsSchema ?? new List<AiFieldSchema>())
                        {
                            // Unnamed fields are skipped, and in a dry run no field is created at
                            // all.
                            if (string.IsNullOrWhiteSpace(f.Name) || req.DryRun) continue;

                            // The AI's type string is turned into a type code, and
                            // extraFieldsByCategory caches the fields created for each category
                            // across the files of this job.
                            var typeCode = MapTypeToTypeCode(f.Type);

                            await EnsureFieldForCategoryAsync(
                                unitId,
                                catId,
                                f.Name,
                                typeCode,
                                extraFieldsByCategory
                            );
                        }

                        // Upload
                        fileEntity.Status = req.DryRun ? "DryRunDone" : "Uploading";
                        await _dmsDB.Instance.SaveChangesAsync();

                        if (!req.DryRun)
                        {
                            // V3.2: reutilizăm folderul (nu mai creăm unul per categorie/fișier)
                            var fileLike = await ToFormFileLikeAsync(formFile);
                            // Every file in the job is uploaded into the same effective folder,
                            // whatever its category.
                            var (_, ffId) = await _documentManagementServices.UploadFilesToAzure(
                               effectiveFolderId,
                                userId,
                                new List<FormFileLikeDTO> { fileLike },
                                catId,
                                null,
                                false,
                                false
                            );

                            if (ffId == null)
                                throw new Exception("Upload în DMS a eșuat (FileFolderId null).");

                            var fileFolderId = ffId.Value;

                            fileEntity.FileFolderId = fileFolderId;
                            fileEntity.Status = "SavingMetadata";
                            await _dmsDB.Instance.SaveChangesAsync();

                            // Build extra fields DTOs from names
                            var extraDtos = await BuildExtraFieldsDtoFromNamesAsync(
                                unitId,
                                catId,
                                ai.FieldsValues
                            );

                            // The field values are matched by name against the fields ensured for
                            // catId above.
                            await _extraFieldsService.ModifyExtraFieldsValues(
                                fileFolderId,
                                extraDtos,
                                unitId
                            );
                        }

                        // Audit
                        await SaveMetadataAuditFromNamesAsync(fileEntity.Id, ai.FieldsValues);

                        // Reaching this point means the category, fields, upload, values and audit
                        // all completed. The audit also runs in dry runs.
                        fileEntity.Status = "Done";
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from any step above lands here. The message is stored and the
                    // loop goes on with the next file.
                    fileEntity.Status = "Error";
                    fileEntity.ErrorMessage = ex.Message;
                    await _dmsDB.Instance.SaveChangesAsync();
                }
            }

            // 4️⃣ Finish job
            var anyError = await _dmsDB.DmsAiimportFiles.AnyAsync(x => x.JobId == job.Id && x.Status == "Error");
            var anyReview = await _dmsDB.DmsAiimportFiles.AnyAsync(x => x.JobId == job.Id && x.Status == "NeedsReview");

            // Error takes precedence over NeedsReview. For example, one Error and one NeedsReview
            // among three files gives FinishedWithErrors; a NeedsReview with no Error gives
            // FinishedNeedsReview. Both checks read the saved rows, so they see every status
            // written in the loop.
            job.Status = anyError ? "FinishedWithErrors" : (anyReview ? "FinishedNeedsReview" : "Finished");
            job.FinishedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

            await _dmsDB.Instance.SaveChangesAsync();

            // The response holds only the first file's FileFolderId. It is null in a dry run, or
            // when that file did not reach the upload step.
            var firstFile = jobFiles.FirstOrDefault();

            return new AIImportStartResponse
            {
                JobId = job.Id,
                Status = job.Status,
                FilesCount = files.Count,
                FileFolderId = firstFile?.FileFolderId
            };
        }

        /// <summary>
        /// Read-only view of a job: it loads the job and its files without tracking, checks
        /// ownership, and returns per-status counts plus one entry per file ordered by row id.
        /// </summary>
        public async Task<AIImportJobStatusResponse> GetStatusAsync(int jobId, int unitId, int userId)
        {
            // 1) Încarcă job-ul din DMS_AIImportJobs
            var job = await _dmsDB.DmsAiimportJobs
                .AsNoTracking()
                .FirstOrDefaultAsync(j => j.Id == jobId);

            // An unknown job id throws KeyNotFoundException, not an empty response.
            if (job == null)
                throw new KeyNotFoundException($"Job-ul de import nu există (id={jobId}).");

            // 2) Security: job-ul să aparțină userului/unității
            if (userId > 0 && job.UserId != userId)
                throw new UnauthorizedAccessException("Nu ai acces la acest job de import.");

            // Each ownership check runs only when its id is positive; a userId or unitId of zero
            // or less skips that check.
            if (unitId > 0 && job.UnitId != unitId)
                throw new UnauthorizedAccessException("Job-ul nu aparține unității selectate.");

            // 3) Încarcă fișierele job-ului
            var files = await _dmsDB.DmsAiimportFiles
                .AsNoTracking()
                .Where(f => f.JobId == jobId)
                .OrderBy(f => f.Id)
                .ToListAsync();

            // 4) Summary
            int total = files.Count;

            // Uploading counts as queued. NeedsReview and Processing fall into no bucket, so the
            // counts can add up to less than Total. For example, files Done, NeedsReview, Error
            // and Analyzing give Total 4, Done 1, Failed 1, Processing 1 and Queued 0.
            int queued =
                files.Count(f => f.Status == "Queued" || f.Status == "Uploading" || f.Status == "Pending");

            int processing =
                files.Count(f =>
                    f.Status == "Analyzing" ||
                    f.Status == "Categorizing" ||
                    f.Status == "MappingMetadata" ||
                    f.Status == "SavingMetadata");

            int done =
                files.Count(f => f.Status == "Done" || f.Status == "DryRunDone");

            int failed =
                files.Count(f => f.Status == "Error");

            var summary = new AIImportJobStatusSummary
            {
                Total = total,
                Queued = queued,
                Processing = processing,
                Done = done,
                Failed = failed
            };

            // 5) Map files -> response
            var filesResp = files.Select(f => new AIImportJobStatusFile
            {
                Id = f.Id,
                FileName = f.OriginalFileName ?? f.DmsfileName ?? "(unknown)",
                SizeBytes = f.OriginalFileSize,
                Status = f.Status,
                Message = f.ErrorMessage,
                DMSFileId = f.FileFolderId
            }).ToList();

            // The display file name falls back from the original name to the DMS file name to a
            // placeholder. FileFolderId is exposed as DMSFileId.
            return new AIImportJobStatusResponse
            {
                Id = job.Id,
                Status = job.Status,
                CreatedAt = job.CreatedAt,
                FinishedAt = job.FinishedAt,
                ErrorMessage = job.ErrorMessage,
                Summary = summary,
                Files = filesResp
            };
        }


        /// <summary>
        /// The categories offered to the AI, each with its extra fields (id, name, type code).
        /// </summary>
        private async Task<List<CategoryMeta>> LoadCategoriesMetaAsync(int unitId, List<int> categoryIds)
        {
            // Category ids from other units are dropped by the UnitId filter, so the result can
            // hold fewer entries than categoryIds.
            var categories = await _dmsDB.DmsCategories.AsNoTracking()
                .Where(c => c.UnitId == unitId && categoryIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToListAsync();

            // Only non-deleted fields that belong to one of the listed categories are loaded. They
            // are ordered by DisplayOrder and then by Id, which is the order each category's field
            // list keeps.
            var fields = await _dmsDB.DmsExtraFields.AsNoTracking()
                .Where(x => x.UnitId == unitId && x.CategoryId != null && categoryIds.Contains(x.CategoryId.Value) && !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id)
                .Select(x => new { x.Id, x.Name, x.TypeCode, x.CategoryId })
                .ToListAsync();

            // Fields are grouped by category in memory. A null name becomes an empty string and a
            // null TypeCode becomes 1, and a category with no fields gets an empty list.
            return categories.Select(c => new CategoryMeta
            {
                CategoryId = c.Id,
                CategoryName = c.Name ?? "",
                Fields = fields.Where(f => f.CategoryId == c.Id)
                    .Select(f => (f.Id, f.Name ?? "", f.TypeCode ?? 1)).ToList()
            }).ToList();
        }
    }

}
