/*
 * Fixed strings for step statuses, step types, a table status and an action type, plus
 * ExecuteStatus, the three-way outcome of a step operation. The strings are compared as exact
 * text, so changing a value changes which stored rows and requests match it.
 */
namespace LandeLor.Services
{
    public static class StepStatusType
    {
        /// <summary>
        /// The same "In Progress" text is one of the four open statuses that
        /// DmsFilesStepQueries.Pending accepts.
        /// </summary>
        public const string InProgress = "In Progress";
        public const string Completed = "Completed";
        /// <summary>
        /// The member is spelled Cancelled, but the stored text is "Canceled" with one l, so
        /// compare against this constant rather than retyping the word.
        /// </summary>
        public const string Cancelled = "Canceled";
        public const string EmailSent = "Email Sent";
    }

    public static class StepTypeStatus
    {
        public const string System = "System";
        public const string Initiator = "Initiator";
        public const string ManualDecision = "ManualDecision";
        public const string ManualDialog = "ManualDialog";
        public const string ManualCheckbox = "ManualCheckbox";
        public const string ManualDate = "ManualDate";
        public const string Signature = "Signature";
    }

    public static class TableStatusType
    {
        public const string Completed = "Completed";
    }

    public static class ActionType
    {
        public const string Correction = "Correction";
    }

    public enum ExecuteStatus
    {
        /// <summary>
        /// Ok is the first member and has the value 0, so a CompleteStepResult whose Status is
        /// never assigned reads as Ok.
        /// </summary>
        Ok,
        BadRequest,
        NotFound
    }
}
