/*
 * Maps the register routes under /api/registration onto RegistrationService, all behind
 * RequireDmsUser. Handlers forward route, query and body values; where a call is scoped to a unit,
 * the unit comes from the current DmsUser rather than the request, and for /stats the user id does
 * as well.
 */
using LandeLor.Authenticator;
using LandeLor.Services;

namespace LandeLor.Endpoints
{
    public static partial class RegistrationEndpoints
    {
        static partial void MapRegisters(IEndpointRouteBuilder app)
        {
            var reg = app.MapGroup("/api/registration").RequireDmsUser();
            // petent is a nullable JSON body, so it may be left out; isDummy and applyPdfStamp are
            // optional query flags that default to false and true.
            reg.MapPost("/register/{fileFolderId:int}", (int fileFolderId, PetentDataDTO? petent, RegistrationService service, bool isDummy = false, bool applyPdfStamp = true) =>
                service.TryRegisterFileFolderAsync(fileFolderId, petent, isDummy, applyPdfStamp));
            reg.MapPost("/register/{fileFolderId:int}/secondary/{secondaryRegisterId:int}", (int fileFolderId, int secondaryRegisterId, RegistrationService service, string? observations) =>
                service.SecondaryRegisterFileResolutionAsync(fileFolderId, secondaryRegisterId, observations));
            reg.MapPost("/stamp/{fileFolderId:int}", (int fileFolderId, RegistrationService service) => service.ApplyRegistrationNumberToPdfAsync(fileFolderId));
            // abbreviation is a required query value and secondaryRegisterId an optional one.
            reg.MapGet("/next-number", async (HttpContext http, RegistrationService service, int? secondaryRegisterId, string abbreviation) =>
            {
                var (number, formatted) = await service.GetNextRegisterNumber(http.DmsUser()!.UnitId, secondaryRegisterId, abbreviation);
                // The value tuple is repacked into an anonymous object because its elements are
                // fields, which System.Text.Json skips by default; this way the JSON carries
                // number and formatted.
                return new { number, formatted };
            });
            reg.MapGet("/label/{fileFolderId:int}", (int fileFolderId, RegistrationService service) => service.GetRegistrationLabelAsync(fileFolderId));
            reg.MapPost("/status/{fileFolderId:int}", (int fileFolderId, string statusCode, RegistrationService service) => service.SetRegisterStatusAsync(fileFolderId, statusCode));
            // secondaryRegisterId is a required query int here, and the service takes languageId
            // before it, the reverse of the handler's parameter order.
            reg.MapGet("/items", (HttpContext http, RegistrationService service, int secondaryRegisterId, string? languageId) =>
                service.GetGeneralRegRegisterItemsAsync(http.DmsUser()!.UnitId, languageId, secondaryRegisterId));
            reg.MapGet("/stats", (HttpContext http, RegistrationService service) => service.FilesStatisticsAsync(http.DmsUser()!.UnitId, http.DmsUser()!.Id));
            reg.MapGet("/registers", (HttpContext http, RegistrationService service) => service.GetRegisters(http.DmsUser()!.UnitId));
            // Unlike /register, the petent body here is non-nullable and therefore required, and
            // applyPdfStamp defaults to false.
            reg.MapPost("/scanned/{fileFolderId:int}", (int fileFolderId, PetentDataDTO petent, RegistrationService service, bool isDummy = false, bool applyPdfStamp = false) =>
                service.SaveScannedFilesAsync(fileFolderId, petent, isDummy, applyPdfStamp));
            reg.MapGet("/secondary-registers", (HttpContext http, RegistrationService service) => service.GetSecondaryRegisterForUnitTray2(http.DmsUser()!.UnitId));
            reg.MapGet("/secondary-registers/file/{fileFolderId:int}", (int fileFolderId, RegistrationService service) => service.GetSecondaryRegisterForFilesInTray(fileFolderId));
        }
    }
}
