/*
 * String names for four announcement principal kinds, user, group, department and position, each
 * written with a leading capital.
 */
namespace IxroNex.Models.Announcements
{
    public static class AnnouncementPrincipalTypes
    {
        public const string User = "User";
        public const string Group = "Group";
        public const string Department = "Department";
        public const string Position = "Position";
    }
}
