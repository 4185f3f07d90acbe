/*
 * Declares asynchronous document and staged-upload operations; every method takes a unitId beside
 * the id it acts on, and staged files are added by folder or, for Outlook uploads, with no folder.
 */
using Microsoft.AspNetCore.Http;
using IxroNex.Models.Plugin;

namespace LandeLor.Interfaces
{
    public interface IPluginService
    {
        Task<DocumentDTO> GetDocumentById(int docId, int unitId, int userId);
        Task<int> AddStagedFile(List<IFormFile> files, int resposibleUserId, int folderId, int unitId);
        Task<StagedSessionResultDTO> AddOutlookStagedFiles(List<IFormFile> files, int responsibleUserId, int unitId);
        /// <summary>
        /// Bytes, file name and content type of a staged file come from three separate calls, all
        /// keyed by the same stagedId and unitId.
        /// </summary>
        Task<byte[]> DownloadStagedFile(int stagedId, int unitId);
        Task<string> GetStagedFileName(int stagedId, int unitId);
        Task<string> GetStagedFileContentType(int stagedId, int unitId);
        Task<bool> RenameAsync(int itemId, string newName, int unitId);
        Task<bool> MoveAsync(int itemId, int newParentId, int unitId);
        Task<bool> InheritExtraFields(int itemId, int parentVersionItemId, int unitId);
        Task<byte[]> DownloadFile(int docId, int unitId);
        Task<string> GetFileName(int docId, int unitId);
        Task<List<OutlookStagedFileContentDTO>> GetOutlookStagedFiles(string sessionId, int unitId);
        Task<StagedSessionResultDTO> AddStagedFiles(List<IFormFile> files, int responsibleUserId, int folderId, int unitId);
        Task<List<OutlookStagedFileContentDTO>> GetStagedFilesBySession(string sessionId, int unitId, int userId);
        /// <summary>
        /// Both usage queries return a byte total as long plus a file count; the ForItems variant
        /// is scoped by item ids rather than by userId.
        /// </summary>
        Task<(long totalSizeInBytes, int storedFilesCount)> GetStorageUsage(int unitId, int userId);
        Task<(long totalSizeInBytes, int storedFilesCount)> GetStorageUsageForItems(int unitId, IReadOnlyCollection<int> itemIds);
    }
}
