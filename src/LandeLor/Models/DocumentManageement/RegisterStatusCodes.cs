/*
 * Five uppercase snake-case register status codes: in progress, finalized, canceled, in
 * clarifications and overdue.
 */
namespace LandeLor.Models.DocumentManageement
{
    public static class RegisterStatusCodes
    {
        public const string InProgress = "IN_PROGRESS";
        public const string Finalized = "FINALIZED";
        public const string Canceled = "CANCELED";
        public const string InClarifications = "IN_CLARIFICATIONS";
        public const string Overdue = "OVERDUE";
    }
}
