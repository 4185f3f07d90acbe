/*
 * Declares problem-report operations in two groups. Staff methods take unitId and userId, often
 * with a can…AnyCategory flag. Public methods take a unitId, embed key or string token instead of
 * a userId. Categories get metadata, alerts and permissions through dedicated request objects, and
 * reports move through status changes, resolution or rejection, photos, chat and feedback.
 */
using Microsoft.AspNetCore.Http;
using IxroNex.Models.ProblemReporting;

namespace LandeLor.Interfaces
{
    public interface IProblemReportingService
    {
        Task<List<ProblemReportCategoryDto>> GetCategoriesAsync(int unitId, int userId);
        Task<ProblemReportCategoryDto> CreateCategoryAsync(int unitId, int userId, SaveProblemReportCategoryRequest request);
        /// <summary>
        /// The trailing permission flag defaults to false, so the any-category behaviour is
        /// requested only when a caller passes true; the report, photo and chat methods below
        /// follow the same pattern.
        /// </summary>
        Task<ProblemReportCategoryDto> UpdateCategoryAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryRequest request, bool canEditAnyCategory = false);
        Task DeleteCategoryAsync(int unitId, int userId, int categoryId);
        Task<List<ProblemReportCategoryMetadataDto>> SaveMetadataAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryMetadataRequest request);
        Task<List<ProblemReportCategoryAlertDto>> SaveAlertsAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryAlertsRequest request);
        Task<List<ProblemReportCategoryPermissionDto>> SavePermissionsAsync(int unitId, int userId, int categoryId, SaveProblemReportCategoryPermissionsRequest request);
        /// <summary>
        /// The caller supplies apiBaseUrl here, as it also does for SubmitPublicReportAsync and
        /// GetWidgetJavascriptAsync.
        /// </summary>
        Task<GenerateProblemReportJsResult> GenerateJsAsync(int unitId, int userId, int categoryId, string apiBaseUrl, bool canGenerateForAnyCategory = false);
        Task<List<ProblemReportDto>> GetReportsAsync(int unitId, int userId, ProblemReportFilterRequest filter, bool canViewAnyCategory = false);
        /// <summary>
        /// When page and pageSize are omitted, the paged variant uses page 1 with 20 items per
        /// page; the list and map variants take the same filter without paging.
        /// </summary>
        Task<ProblemReportPagedResult> GetReportsPagedAsync(int unitId, int userId, ProblemReportFilterRequest filter, int page = 1, int pageSize = 20, bool canViewAnyCategory = false);
        Task<List<ProblemReportDto>> GetMapReportsAsync(int unitId, int userId, ProblemReportFilterRequest filter, bool canViewAnyCategory = false);
        Task<ProblemReportDto> GetReportAsync(int unitId, int userId, int reportId, bool canViewAnyCategory = false);
        Task<ProblemReportDto> UpdateStatusAsync(int unitId, int userId, int reportId, UpdateProblemReportStatusRequest request, bool canEditAnyCategory = false);
        /// <summary>
        /// Resolve and reject take the same ResolveProblemReportRequest type, plus a resolvedByName
        /// string next to the userId.
        /// </summary>
        Task<ProblemReportDto> ResolveReportAsync(int unitId, int userId, int reportId, ResolveProblemReportRequest request, string resolvedByName, bool canResolveAnyCategory = false);
        Task<ProblemReportDto> RejectReportAsync(int unitId, int userId, int reportId, ResolveProblemReportRequest request, string resolvedByName, bool canResolveAnyCategory = false);
        /// <summary>
        /// The staff caller sets isPublic for each upload batch; UploadPublicPhotosAsync has no
        /// such flag.
        /// </summary>
        Task<List<ProblemReportPhotoDto>> UploadPhotosAsync(int unitId, int userId, int reportId, List<IFormFile> files, bool isPublic, bool canEditAnyCategory = false);
        Task DeletePhotoAsync(int unitId, int userId, int photoId, bool canEditAnyCategory = false);

        Task<List<PublicProblemReportCategoryDto>> GetPublicCategoriesAsync(int unitId);
        /// <summary>
        /// Categories can be listed by unitId or by embed key; the embed-key form also takes a
        /// publication string that defaults to "form".
        /// </summary>
        Task<List<PublicProblemReportCategoryDto>> GetPublicCategoriesByEmbedKeyAsync(string embedKey, string publication = "form");
        Task SendPublicValidationCodeAsync(int unitId, PublicProblemReportValidationRequest request);
        Task<ProblemReportDto> SubmitPublicReportAsync(int unitId, SubmitProblemReportRequest request, string apiBaseUrl);
        Task<List<ProblemReportPhotoDto>> UploadPublicPhotosAsync(int unitId, int reportId, List<IFormFile> files);
        Task<bool> ValidateEmailAsync(string token);
        Task<List<PublicProblemReportMapItemDto>> GetPublicMapAsync(int unitId, int? monthsBack = null, string? embedKey = null);
        Task<string> GetWidgetJavascriptAsync(string apiBaseUrl, string embedKey);
        /// <summary>
        /// Public chat and feedback are reached by a string token alone, while the staff chat
        /// methods below reach the same chat DTO through unitId, userId and reportId.
        /// </summary>
        Task<ProblemReportChatDto> GetPublicChatAsync(string token);
        Task<ProblemReportChatDto> SendPublicChatMessageAsync(string token, SendProblemReportChatMessageRequest request);
        Task<ProblemReportChatDto> GetChatAsync(int unitId, int userId, int reportId, bool canViewAnyCategory = false);
        Task<ProblemReportChatDto> SendChatMessageAsync(int unitId, int userId, int reportId, string senderName, SendProblemReportChatMessageRequest request, bool canViewAnyCategory = false);
        Task<PublicProblemReportFeedbackDto> GetPublicFeedbackAsync(string token);
        Task<PublicProblemReportFeedbackDto> SubmitPublicFeedbackAsync(string token, SubmitProblemReportFeedbackRequest request);
        /// <summary>
        /// categoryId is optional here and defaults to null.
        /// </summary>
        Task<ProblemReportFeedbackDashboardDto> GetFeedbackDashboardAsync(int unitId, int userId, int? categoryId = null, bool canViewAnyCategory = false);
    }
}
