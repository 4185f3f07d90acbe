/*
 * Declares the asynchronous contract for AI-assisted import of uploaded files. It covers
 * extracting text, starting import jobs, polling their status, finalizing and cleaning them up,
 * and editing a job by overriding a category or removing a file. It also covers classification,
 * making sure system folders exist, looking up a folder id, checking for duplicates and
 * plugin-facing AI endpoints. Nearly every operation is scoped by unitId and userId, and the job
 * operations also take a jobId.
 */
using Microsoft.AspNetCore.Http;
using System.Threading;
using System.Threading.Tasks;
using IxroNex.Models.Plugin;
using IxroNex.Services.Contracts;

namespace LandeLor.Interfaces
{
    public interface IAIImportService
    {
        /// <summary>
        /// This is the only method here that accepts a CancellationToken, which defaults to none.
        /// </summary>
        Task<string> ExtractDossierTextAsync(int unitId, int userId, IFormFile file, CancellationToken cancellationToken = default);
        /// <summary>
        /// The uploads come in as a list of IFormFile, while ImportPdfBytesAsync starts from a
        /// request alone; both return AIImportStartResponse.
        /// </summary>
        Task<AIImportStartResponse> StartAsync(int unitId, int userId, AIImportStartRequest req, List<IFormFile> files);
        Task<AIImportJobStatusResponse> GetStatusAsync(int jobId, int unitId, int userId);
        Task FinalizeAsync(int jobId, int unitId, int userId, AIImportFinalizeRequest req);
        Task CleanupAsync(int jobId, int unitId, int userId);

        Task OverrideCategoryAsync(int jobId, int unitId, int userId, AIImportOverrideCategoryRequest req);
        /// <summary>
        /// This removes a single file, identified by importFileId, from the given job.
        /// </summary>
        Task RemoveFileFromJobAsync(int jobId, int unitId, int userId, int importFileId);

        // 1. AI Classify
        Task<AIImportClassifyResponse> ClassifyAsync(
            int unitId, int userId,
            AIImportClassifyRequest req, IFormFile file);

        // 2. AI Classify For Category
        Task<AIImportClassifyResponse> ClassifyForCategoryAsync(
            int unitId, int userId,
            AIImportClassifyForCategoryRequest req,
            IFormFile file);

        Task<AIImportStartResponse> ImportPdfBytesAsync(
            int unitId,
            int userId,
            AIImportPdfBytesMinimalRequest req);

        /// <summary>
        /// Each Ensure method returns its own response type for its folder set.
        /// </summary>
        Task<SystemFacturiFoldersResponse> EnsureSystemFacturiFoldersAsync(int unitId, int userId);
        Task<SystemSuccesiuniFoldersResponse> EnsureSystemSuccesiuniFoldersAsync(int unitId, int userId);
        Task<SystemArchiveFoldersResponse> EnsureSystemArchiveFoldersAsync(int unitId, int userId);

        /// <summary>
        /// The result is int?, so callers must handle the case where no id comes back.
        /// </summary>
        Task<int?> GetFolderIdByNameAsync(int unitId, string folderName);

        /// <summary>
        /// Unlike ClassifyForCategoryAsync, this variant takes no unitId or userId.
        /// </summary>
        Task<AIImportClassifyResponse> ClassifyForCategoryPublicAsync(
            AIImportClassifyForCategoryRequest req,
            IFormFile file);

        // Duplicate Check
        Task<List<DuplicateCheckResultDto>> CheckDuplicatesAsync(int unitId, int userId, CheckDuplicatesRequest req);

        // Plugin-oriented AI endpoints
        Task<PluginAiSuggestCategoriesResponseDto> SuggestPluginCategoriesAsync(
            int unitId,
            int userId,
            PluginAiSuggestCategoriesRequestDto req,
            IFormFile file);

        Task<PluginAiExtractFieldsResponseDto> ExtractPluginFieldsForCategoryAsync(
            int unitId,
            int userId,
            PluginAiExtractFieldsRequestDto req,
            IFormFile file);
    }
}
