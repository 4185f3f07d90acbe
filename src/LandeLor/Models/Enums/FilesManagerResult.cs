/*
 * Outcome codes for file-manager operations, from OK = 1 to VersionNotFound = 14. No member uses
 * 0, which is the default value of an unset result.
 */
namespace LandeLor.Models.Enums
{
    public enum FilesManagerResult
    {
        OK = 1,
        InvalidAuthentication = 2,
        FolderNotFound = 3,
        ParentFolderNotFound = 4,
        FolderNameMissing = 5,
        FolderNotEmpty = 6,
        FileNotFound = 7,
        FileNameMissing = 8,
        FileContentMissing = 9,
        FileHasToBeMovedToRecycleBinFirst = 10,
        DBError = 11,
        ParentVersionNotFound = 12,
        VersionNameMissing = 13,
        VersionNotFound = 14
    }
}
