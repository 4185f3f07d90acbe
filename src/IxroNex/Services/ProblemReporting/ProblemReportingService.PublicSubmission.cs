/*
 * Runs the public side of problem reporting: listing the categories an anonymous form may show,
 * confirming a reporter's email with a short-lived code, storing a submitted report with a
 * per-unit yearly registration number, and soft-deleting photos. Codes live in
 * PendingPublicValidations, shared by SendPublicValidationCodeAsync, ValidateEmailAsync and the
 * submission check. The expected order is to send a code, validate it, then submit.
 * ValidateEmailAsync also accepts tokens stored on saved reports and sends their emails the first
 * time.
 */
using static IxroNex.Services.AnnouncementService;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    public async Task DeletePhotoAsync(int unitId, int userId, int photoId, bool canEditAnyCategory = false)
    {
        // The unit filter makes a photo from another unit look missing, so that case throws the
        // same not-found error.
        var photo = await _db.DmsProblemReportPhotos
            .Include(p => p.ProblemReport).ThenInclude(r => r.ProblemReportCategory).ThenInclude(c => c.DmsProblemReportCategoryPermissions)
            .FirstOrDefaultAsync(p => p.Id == photoId && p.ProblemReport.UnitId == unitId && !p.IsDeleted)
            ?? throw new ArgumentException("Poza nu a fost gasita.");
        // Any user with edit or resolve rights on the report's category may delete, and
        // canEditAnyCategory is passed on to EnsureCategoryRight.
        EnsureCategoryRight(photo.ProblemReport.ProblemReportCategory, userId, canEditAnyCategory, p => p.CanEdit || p.CanResolve);
        // Soft delete: the row stays and is only flagged.
        photo.IsDeleted = true;
        await _db.Instance.SaveChangesAsync();
    }

    public async Task<List<PublicProblemReportCategoryDto>> GetPublicCategoriesAsync(int unitId)
    {
        // Only the metadata fields flagged public and not deleted are loaded, so non-public fields
        // never reach the mapped DTO.
        var categories = await _db.DmsProblemReportCategories.AsNoTracking()
            .Where(c => c.UnitId == unitId && c.IsActive && !c.IsDeleted)
            .Include(c => c.DmsProblemReportCategoryMetadata.Where(m => !m.IsDeleted && m.IsPublic))
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();
        return categories.Select(MapPublicCategory).ToList();
    }

    public async Task SendPublicValidationCodeAsync(int unitId, PublicProblemReportValidationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ReporterEmail))
            throw new ArgumentException("Adresa de email este obligatorie pentru validare.");

        // The category must belong to this unit and allow the public form before any code is
        // issued or sent.
        var categoryExists = await _db.DmsProblemReportCategories.AsNoTracking()
            .AnyAsync(c => c.Id == request.ProblemReportCategoryId && c.UnitId == unitId && c.IsActive && c.IsPublicFormEnabled && !c.IsDeleted);
        if (!categoryExists)
            throw new ArgumentException("Categoria selectata nu este disponibila.");

        CleanupExpiredPublicValidations();
        var token = await GenerateEmailValidationCodeAsync();
        // The entry expires 20 minutes after OraRomaniei() and stays unvalidated until
        // ValidateEmailAsync sets Validated.
        PendingPublicValidations[token] = new PendingPublicProblemReportValidation
        {
            UnitId = unitId,
            ProblemReportCategoryId = request.ProblemReportCategoryId,
            ReporterEmail = NormalizeEmail(request.ReporterEmail),
            ReporterName = Trim(request.ReporterName, 250),
            ExpiresAt = OraRomaniei().AddMinutes(20),
            Validated = false
        };
        // The entry is stored before sending, so it already exists when the code arrives. If
        // sending throws, the entry stays until it expires.
        await SendValidationEmailAsync(request.ReporterEmail, request.ReporterName, token);
    }

    public async Task<ProblemReportDto> SubmitPublicReportAsync(int unitId, SubmitProblemReportRequest request, string apiBaseUrl)
    {
        // The category is tracked and loaded with alerts and permissions because
        // AddInAppNotificationsAsync receives it.
        var category = await _db.DmsProblemReportCategories
            .Include(c => c.DmsProblemReportCategoryMetadata.Where(m => !m.IsDeleted && m.IsPublic))
            .Include(c => c.DmsProblemReportCategoryAlerts)
            .Include(c => c.DmsProblemReportCategoryPermissions)
            .FirstOrDefaultAsync(c => c.Id == request.ProblemReportCategoryId && c.UnitId == unitId && c.IsActive && c.IsPublicFormEnabled && !c.IsDeleted)
            ?? throw new ArgumentException("Categoria selectata nu este disponibila.");

        // Both checks run before the transaction and lock, so rejected requests take no lock.
        ValidatePublicReport(category, request);
        EnsurePublicValidationCompleted(unitId, request);
        var now = OraRomaniei();
        var transaction = await _db.Instance.Database.BeginTransactionAsync();
        try
        {
            // This PostgreSQL lock on (unitId, year) is held until commit or rollback. It
            // serializes submissions for one unit and year, so two requests cannot read the same
            // LastNumber.
            await _db.Instance.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock({unitId}, {now.Year})");
            var registrationCounter = await _db.DmsProblemReportRegistrationCounters
                .SingleOrDefaultAsync(counter => counter.UnitId == unitId && counter.Year == now.Year);
            // The first report of a year creates the counter at 0. The increment then gives 1, and
            // a counter at 41 gives 42.
            if (registrationCounter == null)
            {
                registrationCounter = new DmsProblemReportRegistrationCounter { UnitId = unitId, Year = now.Year, LastNumber = 0 };
                _db.DmsProblemReportRegistrationCounters.Add(registrationCounter);
            }

            registrationCounter.LastNumber++;

            // EmailValidatedAt is set to now because validation was already enforced above.
            // PublicChatToken is a Guid in "N" format, 32 hex digits. Text fields are cut to their
            // column limits.
            var report = new DmsProblemReport
            {
                UnitId = unitId,
                ProblemReportCategoryId = category.Id,
                Code = await GenerateReportCodeAsync(unitId, now),
                RegistrationNumber = registrationCounter.LastNumber,
                RegistrationYear = now.Year,
                PublicChatToken = Guid.NewGuid().ToString("N"),
                Title = request.Title.Trim(),
                Description = Trim(request.Description, 4000), ReporterName = Trim(request.ReporterName, 250),
                ReporterEmail = Trim(request.ReporterEmail, 250), ReporterPhone = Trim(request.ReporterPhone, 50),
                Address = Trim(request.Address, 500), Latitude = request.Latitude, Longitude = request.Longitude,
                LocationSource = Trim(request.LocationSource, 50),
                Status = "new", SubmittedAt = now, EmailValidationToken = Trim(request.EmailValidationCode, 80), EmailValidatedAt = now,
                CreatedAt = now, IsDeleted = false
            };
            _db.DmsProblemReports.Add(report);
            // This first save assigns report.Id, which the notifications, metadata values and
            // status history below all need.
            await _db.Instance.SaveChangesAsync();
            await AddInAppNotificationsAsync(report, category, now);
            // Values come from the request, with keys, labels and types normalized here rather
            // than read from the category definitions.
            _db.DmsProblemReportMetadataValues.AddRange(request.MetadataValues.Select(v => new DmsProblemReportMetadataValue
            {
                ProblemReportId = report.Id,
                ProblemReportCategoryMetadataId = v.ProblemReportCategoryMetadataId,
                FieldKey = SafeFieldKey(v.FieldKey, v.Label),
                Label = v.Label.Trim(),
                FieldType = NormalizeFieldType(v.FieldType),
                ValueText = Trim(v.ValueText, 4000),
                ValueNumber = v.ValueNumber,
                ValueDate = v.ValueDate,
                CreatedAt = now
            }));
            _db.DmsProblemReportStatusHistories.Add(new DmsProblemReportStatusHistory
            {
                ProblemReportId = report.Id,
                OldStatus = null,
                NewStatus = "new",
                Comment = "Sesizare depusa din formularul public.",
                ChangedAt = now,
                ChangedByUserId = null
            });
            await _db.Instance.SaveChangesAsync();
            // Committing releases the advisory lock. Everything before this point is rolled back
            // together if a step fails.
            await transaction.CommitAsync();

            // The report is reloaded after commit with alerts and metadata for the emails. An
            // email failure still propagates to the caller, but the report stays stored.
            var reportForEmails = await _db.DmsProblemReports
                .Include(r => r.ProblemReportCategory).ThenInclude(c => c.DmsProblemReportCategoryAlerts)
                .Include(r => r.DmsProblemReportMetadataValues)
                .FirstAsync(r => r.Id == report.Id);
            await SendValidatedReportEmailsAsync(reportForEmails);
            return await GetPublicReportDtoAsync(report.Id);
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back.
            if (transaction != null) await transaction.DisposeAsync();
        }
    }

    public async Task<bool> ValidateEmailAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;
        var trimmedToken = token.Trim();
        CleanupExpiredPublicValidations();
        // Pending codes are checked first. Only when no pending entry matches does the lookup fall
        // back to tokens stored on reports.
        if (PendingPublicValidations.TryGetValue(trimmedToken, out var pending))
        {
            // This catches an entry that expired after the cleanup ran.
            if (pending.ExpiresAt < OraRomaniei())
            {
                PendingPublicValidations.TryRemove(trimmedToken, out _);
                return false;
            }

            // The entry is kept so the submission check can find it marked validated.
            pending.Validated = true;
            return true;
        }

        var report = await _db.DmsProblemReports
            .Include(r => r.ProblemReportCategory).ThenInclude(c => c.DmsProblemReportCategoryAlerts)
            .Include(r => r.DmsProblemReportMetadataValues)
            .FirstOrDefaultAsync(r => r.EmailValidationToken == trimmedToken && !r.IsDeleted);
        if (report == null) return false;
        // Repeat validations keep the first timestamp and send no further emails, although
        // UpdatedAt changes on every call.
        var firstValidation = report.EmailValidatedAt == null;
        report.EmailValidatedAt ??= OraRomaniei();
        report.UpdatedAt = OraRomaniei();
        await _db.Instance.SaveChangesAsync();
        if (firstValidation)
        {
            await SendValidatedReportEmailsAsync(report);
        }
        return true;
    }
}
