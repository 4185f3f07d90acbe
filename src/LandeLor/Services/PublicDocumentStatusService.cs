/*
 * Looks up the status of a registered document for an unauthenticated caller, returning a result
 * only when the registration number and the 13-digit CNP both match within the given unit. The CNP
 * is turned into a subquery of matching person ids, which EF composes into the register query
 * rather than running on its own. The register query is then narrowed either by serial/year or by
 * the full registration number. The newest matching row is paired with its folder's latest step to
 * work out the status and last-update time. Every rejected or unmatched input yields null.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using SyviTecDB.Models;

namespace LandeLor.Services;

/// <summary>Lookup public status fără autentificare — match unit cod + (CNP petent + nr/an).</summary>
public sealed class PublicDocumentStatusService
{
    private readonly IApplicationDbContext _db;
    public PublicDocumentStatusService(IApplicationDbContext db) => this._db = db;

    /// <summary>
    /// Returns null for invalid input or no match, so callers cannot tell a malformed request from
    /// a missing document.
    /// </summary>
    public async Task<PublicDocumentStatusResult?> FindAsync(int unitId, string? registrationNumber, string? cnp)
    {
        var num = (registrationNumber ?? "").Trim();
        var identity = (cnp ?? "").Trim();

        // The unit must be positive and the trimmed number must be 1 to 200 characters long.
        if (unitId <= 0 || num.Length == 0 || num.Length > 200) return null;
        // The CNP must be exactly 13 ASCII digits after trimming, so " 1234567890123 " passes and
        // "123-456" does not.
        if (!Regex.IsMatch(identity, @"^[0-9]{13}$")) return null;

        // Caută petenti care au CNP = introdus (cetățean e Person; companie poate avea reprezentant cu CNP).
        var personIds = _db.PersonsViews
            .Where(p => p.Id != null
                && p.UnitId == unitId
                && p.PersonalIdentificationNumber == identity)
            .Select(p => p.Id);

        var query = _db.DmsRegisters
            .AsNoTracking()
            .Where(r => r.UnitId == unitId
                && r.SecoundaryRegisterId == null
                && r.IsDummy != true
                && r.FileFolder!.UnitId == unitId
                && r.FileFolder.DeletedDate == null
                && r.FileFolder.IsCurrentVersion == true
                && ((r.PetentType == "person"  && personIds.Contains(r.PetentId))
                  || personIds.Contains(r.PetentRepresentativeId)));

        // Acceptă:
        //   • "<nr>/<yyyy>"  — ex: "10049/2025"  (nu testem prefix numeric separat; Year vine ca an gata)
        //   • registrationNumber complet ("26-922355423-2", "DSCTB-22-19") — match exact case-insensitive.
        var match = Regex.Match(num, @"^([0-9]+)/([0-9]{4})$");
        // A digit run too long for int makes TryParse fail, so the text falls through to the exact
        // registration-number comparison.
        if (match.Success && int.TryParse(match.Groups[1].Value, out var serial) && int.TryParse(match.Groups[2].Value, out var year))
        {
            // For example, "10049/2025" gives serial 10049 and year 2025.
            query = query.Where(r => r.Number == serial && r.Year == year);
        }
        else
        {
            var normalized = num.ToUpperInvariant();
            // Both sides are uppercased, so "dsctb-22-19" matches a stored "DSCTB-22-19".
            query = query.Where(r => r.RegistrationNumber != null && r.RegistrationNumber.ToUpper() == normalized);
        }

        // When several rows match, the one with the highest Id wins.
        var registration = await query
            .OrderByDescending(r => r.Id)
            .Select(r => new
            {
                FileFolderId = r.FileFolderId,
                RegistrationNumber = r.RegistrationNumber,
                Number = r.Number,
                Year = r.Year,
                Date = r.Date,
                DeadlineDate = r.DeadlineDate,
                // Status code/name din registru.
                StatusCode = r.Status != null ? r.Status.Code : null,
                StatusName = r.Status != null ? r.Status.Name : null,
                Category = r.FileFolder != null && r.FileFolder.Category != null ? r.FileFolder.Category.Name : null,
            })
            .FirstOrDefaultAsync();
        if (registration == null) return null;

        // Ultimul pas vizibil — pentru LastUpdatedAt + statusul curent real al folderului.
        var lastStep = await _db.DmsFilesSteps.AsNoTracking()
            .Where(s => s.FileFolderId == registration.FileFolderId)
            .OrderByDescending(s => s.EntryDate)
            .ThenByDescending(s => s.Id)
            .Select(s => new { s.Status, s.EntryDate, s.CompletionDate })
            .FirstOrDefaultAsync();

        // The register's own status takes precedence; only when it is missing does the latest step
        // decide between FINALIZED and IN_PROGRESS.
        var statusCode = registration.StatusCode ?? (lastStep?.Status == "Completed" ? "FINALIZED" : "IN_PROGRESS");
        var statusName = registration.StatusName ?? (statusCode == "FINALIZED" ? "Finalizat" : "În lucru");

        // Overdue: în lucru + termen expirat (fără să atingem starea reală din BD).
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
            TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest")).Date;
        // OVERDUE is derived at read time from the deadline and today's date in Bucharest, and is
        // never written back.
        if (statusCode == "IN_PROGRESS" && registration.DeadlineDate.HasValue && registration.DeadlineDate.Value.Date < today)
        {
            statusCode = "OVERDUE";
            statusName = "Întârziat";
        }

        // A missing registration number is rebuilt as "Number/Year", and LastUpdatedAt falls back
        // from step completion to step entry to the registration date.
        return new PublicDocumentStatusResult
        {
            RegistrationNumber = registration.RegistrationNumber ?? $"{registration.Number}/{registration.Year}",
            RegisteredAt       = registration.Date,
            CategoryName       = registration.Category,
            Status             = statusName,
            StatusCode         = statusCode,
            LastUpdatedAt      = lastStep?.CompletionDate ?? lastStep?.EntryDate ?? registration.Date,
        };
    }
}
