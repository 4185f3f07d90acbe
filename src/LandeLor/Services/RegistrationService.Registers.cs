/*
 * Shares one counter path between previewing and taking register numbers. RegisterCounterAsync
 * finds the counter row and its start value; GetNextRegisterNumber only reads it, while
 * GetAndIncrementRegisterNumberAsync creates or advances the row and saves. Taking a number relies
 * on the caller holding LockRegisterUnitAsync inside an open transaction, since the advisory lock
 * lasts only until that transaction ends. Local Bucharest time drives both the counter year and
 * the formatted dates. The remaining helpers resolve statuses, build labels with QR codes, and
 * gather and stamp registered PDFs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>
    /// The constructor, and the register helpers the other pieces call: the unit lock, the
    /// counters, number formats, statuses and the PDF stamp.
    /// </summary>
    public partial class RegistrationService : IRegistrationService
    {
        private readonly IApplicationDbContext _dmsDB;
        private readonly IDmsAuthDirectory _authDirectory;
        private readonly IAzureBlobService _azureBlobService;
        private readonly ISignatureService _signatureService;
        private readonly IConfiguration _configuration;

        public RegistrationService(IApplicationDbContext dmsDB, IDmsAuthDirectory authDirectory,
            IAzureBlobService azureBlobService, ISignatureService signatureService, IConfiguration configuration)
        {
            _dmsDB = dmsDB;
            _authDirectory = authDirectory;
            _azureBlobService = azureBlobService;
            _signatureService = signatureService;
            _configuration = configuration;
        }

        /// <summary>
        /// Converts the current UTC time with TimeZoneConverter, so the counter year and {an}
        /// change at Bucharest midnight rather than at UTC midnight.
        /// </summary>
        private DateTime OraRomaniei()
        {
            var timeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
        }

        /// <summary>Serializes the unit's register numbering until the current transaction ends.</summary>
        private Task LockRegisterUnitAsync(int unitId) =>
            _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(724810060, {unitId})");

        /// <summary>
        /// The counter row of the unit's register (or of a secondary register) for this year; a
        /// register whose reset policy is "NEVER" keeps one counter for all years (Year 0).
        /// </summary>
        private async Task<(DmsRegisterNumber? Row, int Year, int Start)> RegisterCounterAsync(int unitId, int? secondaryRegisterId)
        {
            string? policy; int? start;
            // A null secondaryRegisterId selects the unit's main register, configured in
            // DmsConfigs.
            if (secondaryRegisterId == null)
            {
                var config = await _dmsDB.DmsConfigs.FirstOrDefaultAsync(c => c.UnitId == unitId);
                policy = config?.RegistryResetPolicy; start = config?.RegistryStartNumber;
            }
            else
            {
                // A missing secondary register leaves policy and start null, which gives a yearly
                // counter starting at 1.
                var secondary = await _dmsDB.DmsSecondaryRegisters.FirstOrDefaultAsync(r => r.Id == secondaryRegisterId);
                policy = secondary?.RegistryResetPolicy; start = secondary?.RegistryStartNumber;
            }
            // The policy comparison ignores case, so "never" and "Never" both map to year 0; any
            // other value, including null, uses the current local year.
            int year = string.Equals(policy, "NEVER", StringComparison.OrdinalIgnoreCase) ? 0 : OraRomaniei().Year;
            // EF Core's null semantics make a null secondaryRegisterId match rows whose column is
            // null, so main and secondary counters stay separate.
            var row = await _dmsDB.DmsRegisterNumbers.FirstOrDefaultAsync(n =>
                n.UnitId == unitId && n.SecoundaryRegisterId == secondaryRegisterId && n.Year == year);
            // The start is clamped to at least 1: null, 0 or -5 all give 1, and 100 stays 100.
            return (row, year, Math.Max(start ?? 1, 1));
        }

        /// <summary>Takes the next number of the register; call under LockRegisterUnitAsync.</summary>
        private async Task<int> GetAndIncrementRegisterNumberAsync(int unitId, int? secondaryRegisterId = null)
        {
            // Without the unit lock, two callers could read the same row, or both insert a new
            // one, and hand out the same number.
            var (row, year, start) = await RegisterCounterAsync(unitId, secondaryRegisterId);
            if (row == null)
            {
                // Seeding at start minus one makes the first increment land on start. For example,
                // a start of 100 gives a stored 99 and a first number of 100.
                row = new DmsRegisterNumber { UnitId = unitId, SecoundaryRegisterId = secondaryRegisterId, Year = year, Number = start - 1 };
                _dmsDB.DmsRegisterNumbers.Add(row);
            }
            row.Number++;
            // Saved at once, so the new number is written within the caller's transaction before
            // the lock is released.
            await _dmsDB.Instance.SaveChangesAsync();
            return row.Number;
        }

        /// <summary>The number the register gives next, and its formatted form, without taking it.</summary>
        public async Task<(int Number, string Formatted)> GetNextRegisterNumber(int unitId, int? secondaryRegisterId, string categoryAbbreviation)
        {
            // A preview that takes no lock and reserves nothing. For example, a row at 41 gives
            // 42, and no row gives the start value.
            var (row, _, start) = await RegisterCounterAsync(unitId, secondaryRegisterId);
            int next = row == null ? start : row.Number + 1;
            // The format comes from the same source as the counter: the unit config for the main
            // register, or the secondary register otherwise.
            var format = secondaryRegisterId == null
                ? (await _dmsDB.DmsConfigs.FirstOrDefaultAsync(c => c.UnitId == unitId))?.RegistryFormat
                : (await _dmsDB.DmsSecondaryRegisters.FirstOrDefaultAsync(r => r.Id == secondaryRegisterId))?.RegistryFormat;
            return (next, FormatRegisterNumber(format, categoryAbbreviation, next));
        }

        /// <summary>
        /// Fills the register's format: {nr} the number, {tip} the category abbreviation, {an} the
        /// year, {data} today's date; without a format, "number/abbreviation/year".
        /// </summary>
        private string FormatRegisterNumber(string? format, string? type, int number)
        {
            // The time is read once, so {an} and {data} cannot disagree across midnight.
            var now = OraRomaniei();
            // For example, number 42 and abbreviation "CER" give "42/CER/" followed by the year; a
            // null abbreviation leaves the middle empty.
            if (string.IsNullOrWhiteSpace(format)) return $"{number}/{type}/{now.Year}";
            // The placeholders are replaced case-insensitively, one after another. For example,
            // "{NR}-{tip}" with 7 and "A" gives "7-A", and an unknown placeholder is left as
            // written.
            return format.Replace("{nr}", number.ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{tip}", type ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{an}", now.Year.ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{data}", now.ToString("dd.MM.yyyy"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws InvalidOperationException when no status has this code, so callers fail before
        /// changing anything.
        /// </summary>
        private async Task<int> GetRequiredRegisterStatusIdAsync(string code) =>
            (await _dmsDB.DmsRegisterStatuses.FirstOrDefaultAsync(s => s.Code == code))?.Id
            ?? throw new InvalidOperationException($"Statusul de registru {code} nu există.");

        /// <summary>
        /// Returned in SortOrder order.
        /// </summary>
        private Task<List<RegisterStatusDTO>> GetRegisterStatusesAsync(string? languageId = null) =>
            _dmsDB.DmsRegisterStatuses.OrderBy(s => s.SortOrder)
                .Select(s => new RegisterStatusDTO { Id = s.Id, Code = s.Code, Name = s.Name, Color = s.Color, SortOrder = s.SortOrder })
                .ToListAsync();

        /// <summary>
        /// The entry's status from its folder's steps: cancelled, in clarifications, in progress
        /// (overdue past the deadline); without such steps, the status stored on the entry.
        /// </summary>
        private static (int? StatusId, string? StatusCode, string? Status, string? Color, int? SortOrder) ResolveRegisterStatus(
            int? statusId, bool hasCancel, bool hasClars, bool hasInProgress, DateTime? deadlineDate, DateTime today,
            Dictionary<int, RegisterStatusDTO> byId, Dictionary<string, RegisterStatusDTO> byCode)
        {
            // Precedence is cancel, then clarifications, then in progress. In progress becomes
            // overdue only when the deadline's date is before today; a null deadline compares
            // false and stays in progress.
            string? code = hasCancel ? RegisterStatusCodes.Canceled
                : hasClars ? RegisterStatusCodes.InClarifications
                : hasInProgress ? (deadlineDate?.Date < today ? RegisterStatusCodes.Overdue : RegisterStatusCodes.InProgress)
                : null;
            // A computed code missing from byCode falls back to the stored status id. If that is
            // also missing, no status DTO is used.
            RegisterStatusDTO? status = code != null && byCode.TryGetValue(code, out var byCodeStatus) ? byCodeStatus
                : statusId != null && byId.TryGetValue(statusId.Value, out var stored) ? stored : null;
            // Without a DTO, the id and code fall back to the stored id and the computed code,
            // while the name, color and sort order are null.
            return (status?.Id ?? statusId, status?.Code ?? code, status?.Name, status?.Color, status?.SortOrder);
        }

        /// <summary>
        /// A step without a name shows its Status text as the action name.
        /// </summary>
        private static WorkflowActionDTO ConvertStepToWorkflowActionDTO(DmsFilesStep step) =>
            new WorkflowActionDTO { StepId = step.Id, ActionName = step.Name ?? step.Status, CreateDate = step.EntryDate, Notes = step.Comments };

        /// <summary>Sets the status of the file's primary register entry.</summary>
        public async Task SetRegisterStatusAsync(int fileFolderId, string statusCode)
        {
            int statusId = await GetRequiredRegisterStatusIdAsync(statusCode);
            // Every primary-register row of the entry gets the status; secondary-register rows are
            // left untouched, and with no rows the save writes nothing.
            var entries = await _dmsDB.DmsRegisters.Where(r => r.FileFolderId == fileFolderId && r.SecoundaryRegisterId == null).ToListAsync();
            foreach (var entry in entries) entry.StatusId = statusId;
            await _dmsDB.Instance.SaveChangesAsync();
        }

        public Task<bool> RegisterFileAsync(int fileFolderId, PetentDataDTO? petentData, bool isDummy, bool applyPdfStamp) =>
            TryRegisterFileFolderAsync(fileFolderId, petentData, isDummy, applyPdfStamp);

        /// <summary>
        /// A trailing slash on the configured base URL is trimmed. A missing setting produces the
        /// relative path "/registru/{id}".
        /// </summary>
        private string GetRegistrationDocumentUrl(int fileFolderId) =>
            $"{(_configuration["Workflow:ClientPublicBaseUrl"] ?? "").TrimEnd('/')}/registru/{fileFolderId}";

        /// <summary>Where the stamp goes: the category's active secondary register's StampX/StampY, else (10, 10).</summary>
        private async Task<(int X, int Y)> GetPdfStampPositionAsync(int? categoryId)
        {
            // With no category, and likewise with no matching register or a null coordinate, the
            // stamp falls back to (10, 10).
            if (!categoryId.HasValue) return (10, 10);
            // Takes the first active register of the category, with no unit condition and no
            // ordering.
            var register = await _dmsDB.DmsSecondaryRegisters.AsNoTracking().FirstOrDefaultAsync(r => r.CategoryId == categoryId.Value && r.IsActive);
            return (register?.StampX ?? 10, register?.StampY ?? 10);
        }

        /// <summary>The category's active secondary register open to the unit (or to every unit); null without one.</summary>
        private Task<DmsSecondaryRegister?> GetDefaultSecondaryRegisterAsync(int? unitId, int? categoryId) =>
            _dmsDB.DmsSecondaryRegisters.AsNoTracking().OrderBy(r => r.Id)
                .FirstOrDefaultAsync(r => r.CategoryId == categoryId && r.IsActive && (r.UnitId == null || r.UnitId == unitId));

        /// <summary>Removes the entry's metadata values inside the open transaction; returns how many went.</summary>
        private Task<int> CleanupMetadataRowsForFileAsync(IDbContextTransaction tx, int fileFolderId) =>
            _dmsDB.DmsExtraFieldValues.Where(v => v.FileFolderId == fileFolderId).ExecuteDeleteAsync();

        /// <summary>The petitioner kept under this personal number, or null.</summary>
        private Task<DmsPetentDirectory?> GetPersonInfo(int persId) =>
            _dmsDB.DmsPetentDirectories.FirstOrDefaultAsync(p => p.PERS_ID == persId);

        /// <summary>
        /// The text stamped on the PDF, combining the registration number and the date in
        /// day.month.year form.
        /// </summary>
        private static string FormatPdfRegistrationNumber(DmsRegister register) =>
            $"Nr. înreg. {register.RegistrationNumber} / {register.Date:dd.MM.yyyy}";

        /// <summary>The registration number and a QR code (data URL) for the file's label.</summary>
        public async Task<RegistrationLabelDTO> GetRegistrationLabelAsync(int fileFolderId)
        {
            // Uses the most recent primary entry by date, with ties broken by the higher id. An
            // unregistered entry throws KeyNotFoundException.
            var register = await _dmsDB.DmsRegisters.AsNoTracking()
                .Where(r => r.FileFolderId == fileFolderId && r.SecoundaryRegisterId == null)
                .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).FirstOrDefaultAsync()
                ?? throw new KeyNotFoundException("Documentul nu este înregistrat.");
            // The QR code encodes the public register URL built from configuration.
            var qr = _signatureService.GenerateQrCodeImage(GetRegistrationDocumentUrl(fileFolderId));
            // A null registration number becomes an empty string, and the PNG bytes are embedded
            // as a base64 data URL.
            return new RegistrationLabelDTO { RegistrationNumber = register.RegistrationNumber ?? "", QrDataUrl = "data:image/png;base64," + Convert.ToBase64String(qr) };
        }

        /// <summary>
        /// Walks the tree level by level, with one query per depth. Each level's files go into the
        /// result and its folders become the next level's parents. The root itself is never
        /// included, and the walk ends when a level holds no folders.
        /// </summary>
        private async Task<List<DmsFilesFolder>> GetAllFilesInFolderRecursively(int rootId)
        {
            var result = new List<DmsFilesFolder>();
            var parents = new List<int> { rootId };
            while (parents.Count > 0)
            {
                var children = await _dmsDB.DmsFilesFolders.Include(f => f.File)
                    .Where(f => f.ParentId != null && parents.Contains(f.ParentId.Value)).ToListAsync();
                result.AddRange(children.Where(c => c.IsFolder != true));
                parents = children.Where(c => c.IsFolder == true).Select(c => c.Id).ToList();
            }
            return result;
        }

        /// <summary>Stamps the registered files' PDFs and saves the new sizes.</summary>
        private async Task ApplyRegistrationNumberToPdfAsync(List<DmsFilesFolder> files)
        {
            // Loads the File reference for tracked entries that have a FileId but no loaded file,
            // before they are stamped.
            foreach (var file in files.Where(f => f.File == null && f.FileId != null))
                await _dmsDB.Instance.Entry(file).Reference(f => f.File).LoadAsync();
            // Stamping happens first, and the save afterwards stores whatever the stamping changed
            // on the tracked entities.
            await StampPdfsInRegistryForRegisteredFile(files);
            await _dmsDB.Instance.SaveChangesAsync();
        }

        public async Task ApplyRegistrationNumberToPdfAsync(int fileFolderId)
        {
            // Includes the File so the loader above has nothing to fetch. A missing id throws
            // KeyNotFoundException before any stamping.
            var file = await _dmsDB.DmsFilesFolders.Include(f => f.File).FirstOrDefaultAsync(f => f.Id == fileFolderId)
                ?? throw new KeyNotFoundException("Documentul nu există.");
            await ApplyRegistrationNumberToPdfAsync(new List<DmsFilesFolder> { file });
        }
    }
}
