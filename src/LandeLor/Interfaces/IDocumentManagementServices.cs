/*
 * Declares the document service: folder lookup or creation, uploads to blob storage, and reading,
 * previewing and deleting files. It also covers category changes and DOCX, XLSX, text and HTML
 * conversions.
 */
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Interfaces;

public interface IDocumentManagementServices
{
    Task<DmsFilesFolder> GetOrCreateFolderAsync(int unitId, int userId, string name, int? parentId = null);
    /// <summary>
    /// Both ids in the returned pair are nullable, so callers must check each one before use.
    /// </summary>
    Task<(int? fileId, int? fileFolderId)> UploadFilesToAzure(int folderId, int userId, List<FormFileLikeDTO> files,
        int? categoryId = null, int? fileFolderId = null, bool isTemplateFile = false, bool isTestFile = false);
    /// <summary>
    /// Null when the blob cannot be read.
    /// </summary>
    Task<byte[]?> GetFileBytes(string url);
    Task<bool> DeleteFilesOrFolders(int fileFolderId);
    Task<byte[]> GetFilePreviewContent(int fileId, int userId, int unitId);
    Task<byte[]> GetFilePreviewContentByFileFolderId(int fileFolderId, int userId, int unitId);
    Task<string> GetFileDownloadUrl(int fileId);
    Task ChangeDocumentCategoryAsync(int fileFolderId, int newCategoryId, int unitId, int userId,
        bool logCategoryChanged = false, bool bypassAIRuleForThisSave = false);
    Task HardDeleteFileFolderAsync(int fileFolderId, int unitId, int userId, bool isSuperAdmin);
    /// <summary>
    /// The four converters are synchronous and work on byte arrays or a string, unlike the async
    /// members above.
    /// </summary>
    byte[] ConvertDocxToPdfWithDevExpress(byte[] docx);
    byte[] ConvertXlsxToPdfWithDevExpress(byte[] xlsx);
    byte[] ConvertTxtToPdfLandscape(byte[] txt);
    byte[] ConvertHtmlToDocx(string html);
}
