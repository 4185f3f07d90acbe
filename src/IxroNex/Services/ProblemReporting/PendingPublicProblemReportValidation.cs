/*
 * Mutable record of a pending report: unit and category ids, reporter details, expiry time and a
 * validated flag.
 */
namespace IxroNex.Services.ProblemReporting
{
    internal class PendingPublicProblemReportValidation
    {
        public int UnitId { get; set; }
        public int ProblemReportCategoryId { get; set; }
        public string ReporterName { get; set; }
        /// <summary>
        /// Starts as null; the null-forgiving operator only silences nullable warnings, so callers
        /// must assign it.
        /// </summary>
        public string ReporterEmail { get; set; } = null!;
        public DateTime ExpiresAt { get; set; }
        public bool Validated { get; set; }
    }
}
