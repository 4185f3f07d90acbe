/*
 * String keys for the two announcement display modes, list and cards.
 */
namespace IxroNex.Models.Announcements
{
    public static class AnnouncementDisplayModes
    {
        public const string List = "list";
        public const string Cards = "cards";
    }
}
