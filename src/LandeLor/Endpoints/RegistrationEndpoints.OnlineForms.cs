/*
 * Maps the online-form routes onto OnlineFormsService in two groups. One sits under
 * /api/onlineforms behind RequireDmsUser; its expired-form cleanup takes the unit from the
 * signed-in DmsUser. The other sits under /api/public/onlineforms with no user, and there the
 * caller names unitId and orderId as query values. Handlers bind route, query, JSON body or form
 * values and pass them on, and the two download routes turn a null service result into a 404 and a
 * file into a file response.
 */
using LandeLor.Models.DocumentManageement;
using LandeLor.Services;
using Microsoft.AspNetCore.Mvc;

namespace LandeLor.Endpoints
{
    public static partial class RegistrationEndpoints
    {
        static partial void MapOnlineForms(IEndpointRouteBuilder app)
        {
            var forms = app.MapGroup("/api/onlineforms").RequireDmsUser();
            forms.MapPost("/payment/{orderId}/effects/{effect}", (string orderId, string effect, OnlineFormsService service) => service.ProcessPaidOnlinePaymentEffectsAsync(orderId, effect));
            // clientBaseUrl is a non-nullable string bound from the query string, so a request
            // without it fails binding with a 400 before the service runs.
            forms.MapPost("/cleanup-expired", (HttpContext http, OnlineFormsService service, string clientBaseUrl) => service.CleanupExpiredFormsAsync(http.DmsUser()!.UnitId, clientBaseUrl));
            forms.MapPost("/cleanup/{tempRootFolderId:int}", (int tempRootFolderId, OnlineFormsService service) => service.CleanUpAsync(tempRootFolderId));

            // The forms are filled in by petitioners, who have no user.
            var pub = app.MapGroup("/api/public/onlineforms");
            pub.MapPost("/petent", (CreateRegistrationPetentRequest request, int unitId, OnlineFormsService service) => service.CreateRegistrationPetentAsync(request, unitId));
            pub.MapGet("/petent/exists", (string type, string identifier, int unitId, OnlineFormsService service) => service.CheckRegistrationPetentExistsAsync(type, identifier, unitId));
            pub.MapGet("/{categoryId:int}/pending", (int categoryId, int unitId, string orderId, OnlineFormsService service) => service.GetPendingAsync(categoryId, unitId, orderId));
            // The `is { } file` pattern sends a 404 when the service returns null; otherwise the
            // bytes go out with the content type and file name the service chose.
            pub.MapGet("/{categoryId:int}/pending/signed", async (int categoryId, int unitId, string orderId, OnlineFormsService service) =>
                await service.DownloadPendingSignedAsync(categoryId, unitId, orderId) is { } file ? Results.File(file.Bytes, file.ContentType, file.FileName) : Results.NotFound());
            pub.MapGet("/{categoryId:int}/pending/attachment/{tempFileFolderId:int}", async (int categoryId, int tempFileFolderId, int unitId, string orderId, OnlineFormsService service) =>
                await service.DownloadPendingAttachmentAsync(categoryId, unitId, orderId, tempFileFolderId) is { } file ? Results.File(file.Bytes, file.ContentType, file.FileName) : Results.NotFound());
            // The request binds from a multipart form, and HttpContext is taken as well so the
            // handler can reach the raw uploaded files.
            pub.MapPost("/{categoryId:int}/finalize", (int categoryId, [FromForm] FinalizeOnlinePaymentRequest request, HttpContext http, OnlineFormsService service) =>
            {
                // The form binder keeps at most one file of a repeated (browser form) or indexed Attachments field.
                request.Attachments = http.Request.Form.Files.Where(f => f.Name == "Attachments" || f.Name.StartsWith("Attachments[")).ToList();
                return service.FinalizePaymentAsync(categoryId, request, null);
            }).DisableAntiforgery();
            pub.MapPost("/{categoryId:int}/submit", (int categoryId, SubmitPendingRequestModel request, OnlineFormsService service) => service.SubmitPendingAsync(categoryId, request, null));
            pub.MapPost("/{categoryId:int}/confirm", (int categoryId, string orderId, OnlineFormsService service) => service.ConfirmPendingAsync(categoryId, orderId, null));
            pub.MapPost("/{categoryId:int}/payment", (int categoryId, OnlineFormPaymentStartRequest request, OnlineFormsService service) => service.StartPaymentAsync(categoryId, request));
        }
    }
}
