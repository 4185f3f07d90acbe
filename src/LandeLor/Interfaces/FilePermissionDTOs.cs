namespace LandeLor.Interfaces
{
    /// <summary>One rights entry of a file entry, for a user, a department or a group (DmsFilesPermission).</summary>
    public class FilePermissionDTO
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public int? UserId { get; set; }
        public int? DepartmentId { get; set; }
        public int? GroupId { get; set; }
        public bool? CanPreview { get; set; }
        public bool? CanDownload { get; set; }
        public bool? CanEdit { get; set; }
        public bool? CanDelete { get; set; }
        public bool? CanSendToWorkflow { get; set; }
    }

    /// <summary>A user's rights on a file entry: the owner's, or those of every entry that applies to the user.</summary>
    public class FilePermissionEffectiveDTO
    {
        public bool IsOwner { get; set; }
        public bool? CanPreview { get; set; }
        public bool? CanAddFile { get; set; }
        public bool? CanSendWorkflow { get; set; }
    }
}
