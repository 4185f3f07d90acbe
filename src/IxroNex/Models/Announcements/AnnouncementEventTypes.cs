/*
 * String constants naming two announcement events, a view and an attachment download.
 */
namespace IxroNex.Models.Announcements
{
    public static class AnnouncementEventTypes
    {
        public const string AnnouncementView = "AnnouncementView";
        public const string AttachmentDownload = "AttachmentDownload";
    }
}
