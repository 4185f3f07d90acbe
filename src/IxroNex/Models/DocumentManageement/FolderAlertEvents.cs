/*
 * Twelve string keys for folder alert events. They cover additions, deletions, signing, versions,
 * property edits, downloads, workflow sends, permissions, external sharing, connections and
 * shredding.
 */
namespace IxroNex.Models.DocumentManageement
{
    public static class FolderAlertEvents
    {
        /// <summary>
        /// These values are lower camel case, unlike the capitalised principal-type strings, so any
        /// copy of a key elsewhere must keep this exact casing.
        /// </summary>
        public const string ItemAdded = "itemAdded";
        public const string ItemDeleted = "itemDeleted";
        public const string DocumentSigned = "documentSigned";
        public const string VersionAdded = "versionAdded";
        public const string VersionRestored = "versionRestored";
        public const string PropertiesEdited = "propertiesEdited";
        public const string DocumentDownloaded = "documentDownloaded";
        public const string SentToWorkflow = "sentToWorkflow";
        public const string PermissionsChanged = "permissionsChanged";
        public const string SharedExternally = "sharedExternally";
        public const string ConnectionsChanged = "connectionsChanged";
        public const string ItemShredded = "itemShredded";
    }
}
