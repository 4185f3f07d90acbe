/*
 * Lowercase sender tags for problem-report chat messages, citizen or responsible.
 */
namespace IxroNex.Models.ProblemReporting
{
    public static class ProblemReportChatSenderTypes
    {
        public const string Citizen = "citizen";
        public const string Responsible = "responsible";
    }
}
