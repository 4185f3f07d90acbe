/*
 * Numbered file-manager actions. Folder actions use 1 to 6, and file, permission, version and tag
 * actions use 10 to 25.
 */
namespace LandeLor.Models.Enums
{
    public enum FilesManagerActions
    {
        viewFolder = 1,
        addFolder = 2,
        editFolder = 3,
        deleteFolder = 4,
        addFolderPermission = 5,
        deleteFolderPermission = 6,
        /// <summary>
        /// No member takes 7 to 9, so file actions start at 10 and run without gaps up to 25.
        /// </summary>
        viewFile = 10,
        addFile = 11,
        editFile = 12,
        sendFileToRecycleBin = 13,
        deleteFile = 14,
        downloadFile = 15,
        printFile = 16,
        addPermission = 17,
        deletePermission = 18,
        addFileFolderVersion = 19,
        editFileFolderVersion = 20,
        deleteFileFolderVersion = 21,
        getFileFolderVersions = 22,
        addTags = 23,
        deleteTags = 24,
        getFileFolderTags = 25
    }
}
