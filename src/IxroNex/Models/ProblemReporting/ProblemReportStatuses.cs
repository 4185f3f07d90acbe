/*
 * Four problem-report status keys: new, inProgress, done and rejected. Only inProgress uses camel
 * case.
 */
namespace IxroNex.Models.ProblemReporting
{
    public static class ProblemReportStatuses
    {
        public const string New = "new";
        public const string InProgress = "inProgress";
        public const string Done = "done";
        public const string Rejected = "rejected";
    }
}
