/*
 * Problem-reporting principal kinds whose string values are identical to those in
 * AnnouncementPrincipalTypes: User, Group, Department, Position.
 */
namespace IxroNex.Models.ProblemReporting
{
    public static class ProblemReportPrincipalTypes
    {
        public const string User = "User";
        public const string Group = "Group";
        public const string Department = "Department";
        public const string Position = "Position";
    }
}
