/*
 * Bulk-deletes chat messages of problem reports closed as done or rejected at least five days ago,
 * judged by Bucharest local time.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting
{
    public class ProblemReportChatCleanupService
    {
        private const int RetentionDaysAfterClosure = 5;

        private readonly IApplicationDbContext _db;

        public ProblemReportChatCleanupService(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<int> CleanupExpiredMessagesAsync()
        {
            // If it is 10 June 12:00 in Bucharest, the cutoff is 5 June 12:00, and resolutions at
            // or before that are removed.
            var cutoff = OraRomaniei().AddDays(-RetentionDaysAfterClosure);

            // This runs as one database DELETE without loading entities and returns the number of
            // rows removed.
            return await _db.DmsProblemReportChatMessages
                .Where(message =>
                    (message.ProblemReport.Status == "done" || message.ProblemReport.Status == "rejected")
                    && message.ProblemReport.DmsProblemReportResolution != null
                    && message.ProblemReport.DmsProblemReportResolution.ResolvedAt <= cutoff)
                .ExecuteDeleteAsync();
        }

        private static DateTime OraRomaniei()
        {
            var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            // ResolvedAt is compared against this local time, not UTC.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }
    }
}
