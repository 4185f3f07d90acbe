/*
 * Maps the Monitor Oficial configuration, problem-report and camera routes, each handler
 * forwarding route, query and body values to a service. Before any route is mapped, it opens a
 * scope and creates the tables of ProblemReportingCameraContext. PostgreSQL's duplicate-table
 * error, raised when those tables already exist, is swallowed so later startups continue, while
 * any other failure escapes and stops the mapping. Staff groups require a signed-in user, whose
 * unit, id and sometimes user name scope the service calls. The public groups and the public
 * Monitor Oficial read take no user and pick their target by unit id, embed key or token. Camera
 * routes add a filter that turns validation failures into 400.
 */
using System.ComponentModel.DataAnnotations;
using IxroNex.Models.MonitorOficialSection;
using IxroNex.Models.ProblemReporting;
using IxroNex.Services.ProblemReporting;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace LandeLor.Endpoints
{
    public static class ProblemReportingAreaEndpoints
    {
        /// <summary>Problem reporting, cameras and Monitor Oficial: routes under /api/problem-reporting, /api/monitor-oficial and /api/public/...</summary>
        public static IEndpointRouteBuilder MapProblemReportingAreaEndpoints(this IEndpointRouteBuilder app)
        {
            // The camera context keeps its own tables; EnsureCreated of the main context does not make them.
            using (var scope = app.ServiceProvider.CreateScope())
                try { scope.ServiceProvider.GetRequiredService<ProblemReportingCameraContext>().GetService<IRelationalDatabaseCreator>().CreateTables(); }
                catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.DuplicateTable) { }

            // U is the caller's user id and Unit the caller's unit id. Both read the user stored
            // in HttpContext.Items and assume they run inside a RequireDmsUser group.
            static int U(HttpContext h) => h.DmsUser()!.Id;
            static int Unit(HttpContext h) => h.DmsUser()!.UnitId;

            // Monitor Oficial
            var m = app.MapGroup("/api/monitor-oficial").RequireDmsUser();
            // Monitor Oficial configuration is kept per caller's unit, and saving it also passes
            // the user id.
            m.MapGet("/", (HttpContext h, IMonitorOficialSectionService s) => s.GetConfigAsync(Unit(h)));
            m.MapPut("/", (HttpContext h, IMonitorOficialSectionService s, SaveMonitorOficialSectionRequest r) => s.SaveConfigAsync(Unit(h), U(h), r));
            m.MapPost("/{configId:int}/js", (HttpContext h, IMonitorOficialSectionService s, int configId) => s.GenerateJsAsync(configId, Unit(h)));
            // Copies the configuration from the caller's unit to the unit given in the route.
            m.MapPost("/clone/{targetUnitId:int}", (HttpContext h, IMonitorOficialSectionService s, int targetUnitId) => s.CloneToUnitAsync(Unit(h), targetUnitId));
            // Mapped directly on app, outside any group, so it needs no user. A null configuration
            // for the key becomes 404.
            app.MapGet("/api/public/monitor-oficial/{key}", async (IMonitorOficialSectionService s, string key) => await s.GetPublicConfigAsync(key) is { } c ? Results.Ok(c) : Results.NotFound());

            // problem reports: staff under /api/problem-reporting, the public form, map, chat and feedback under /api/public/problem-reporting
            static string Base(HttpContext h) => $"{h.Request.Scheme}://{h.Request.Host}";
            // A user without a user name is passed on as the empty string. The resolve, reject and
            // staff chat routes take this name.
            static string Name(HttpContext h) => h.DmsUser()!.UserName ?? "";
            var r = app.MapGroup("/api/problem-reporting").RequireDmsUser();
            r.MapGet("/categories", (HttpContext h, IProblemReportingService s) => s.GetCategoriesAsync(Unit(h), U(h)));
            r.MapPost("/categories", (HttpContext h, IProblemReportingService s, SaveProblemReportCategoryRequest q) => s.CreateCategoryAsync(Unit(h), U(h), q));
            r.MapPut("/categories/{id:int}", (HttpContext h, IProblemReportingService s, int id, SaveProblemReportCategoryRequest q) => s.UpdateCategoryAsync(Unit(h), U(h), id, q));
            r.MapDelete("/categories/{id:int}", (HttpContext h, IProblemReportingService s, int id) => s.DeleteCategoryAsync(Unit(h), U(h), id));
            r.MapPut("/categories/{id:int}/metadata", (HttpContext h, IProblemReportingService s, int id, SaveProblemReportCategoryMetadataRequest q) => s.SaveMetadataAsync(Unit(h), U(h), id, q));
            r.MapPut("/categories/{id:int}/alerts", (HttpContext h, IProblemReportingService s, int id, SaveProblemReportCategoryAlertsRequest q) => s.SaveAlertsAsync(Unit(h), U(h), id, q));
            r.MapPut("/categories/{id:int}/permissions", (HttpContext h, IProblemReportingService s, int id, SaveProblemReportCategoryPermissionsRequest q) => s.SavePermissionsAsync(Unit(h), U(h), id, q));
            // Base(h) is the request's scheme and host with no path, so the service receives the
            // address of the host that received this request.
            r.MapPost("/categories/{id:int}/js", (HttpContext h, IProblemReportingService s, int id) => s.GenerateJsAsync(Unit(h), U(h), id, Base(h)));
            // search passes only the filter. The page route adds page and pageSize, which default
            // to 1 and 20 when the query omits them.
            r.MapPost("/reports/search", (HttpContext h, IProblemReportingService s, ProblemReportFilterRequest f) => s.GetReportsAsync(Unit(h), U(h), f));
            r.MapPost("/reports/page", (HttpContext h, IProblemReportingService s, ProblemReportFilterRequest f, int? page, int? pageSize) => s.GetReportsPagedAsync(Unit(h), U(h), f, page ?? 1, pageSize ?? 20));
            r.MapPost("/reports/map", (HttpContext h, IProblemReportingService s, ProblemReportFilterRequest f) => s.GetMapReportsAsync(Unit(h), U(h), f));
            r.MapGet("/reports/{id:int}", (HttpContext h, IProblemReportingService s, int id) => s.GetReportAsync(Unit(h), U(h), id));
            r.MapPut("/reports/{id:int}/status", (HttpContext h, IProblemReportingService s, int id, UpdateProblemReportStatusRequest q) => s.UpdateStatusAsync(Unit(h), U(h), id, q));
            // Resolve and reject take the same request type, and both pass the acting user's name.
            r.MapPost("/reports/{id:int}/resolve", (HttpContext h, IProblemReportingService s, int id, ResolveProblemReportRequest q) => s.ResolveReportAsync(Unit(h), U(h), id, q, Name(h)));
            r.MapPost("/reports/{id:int}/reject", (HttpContext h, IProblemReportingService s, int id, ResolveProblemReportRequest q) => s.RejectReportAsync(Unit(h), U(h), id, q, Name(h)));
            // Files come from the multipart form, and isPublic is false unless the query sets it.
            // DisableAntiforgery lets the form post without an antiforgery token.
            r.MapPost("/reports/{id:int}/photos", (HttpContext h, IProblemReportingService s, int id, IFormFileCollection files, bool? isPublic) => s.UploadPhotosAsync(Unit(h), U(h), id, files.ToList(), isPublic ?? false)).DisableAntiforgery();
            // Photos are deleted by the photo's own id, not through a report route.
            r.MapDelete("/photos/{id:int}", (HttpContext h, IProblemReportingService s, int id) => s.DeletePhotoAsync(Unit(h), U(h), id));
            r.MapGet("/reports/{id:int}/chat", (HttpContext h, IProblemReportingService s, int id) => s.GetChatAsync(Unit(h), U(h), id));
            r.MapPost("/reports/{id:int}/chat", (HttpContext h, IProblemReportingService s, int id, SendProblemReportChatMessageRequest q) => s.SendChatMessageAsync(Unit(h), U(h), id, Name(h), q));
            // categoryId is optional and is passed on as null when absent.
            r.MapGet("/feedback", (HttpContext h, IProblemReportingService s, int? categoryId) => s.GetFeedbackDashboardAsync(Unit(h), U(h), categoryId));
            // The cleanup service is injected as its concrete type and receives no unit or user.
            // Its result is returned under the property deleted.
            r.MapPost("/chat/cleanup", async (ProblemReportChatCleanupService s) => new { deleted = await s.CleanupExpiredMessagesAsync() });

            // This is the public group: it has no user filter, and none of its handlers calls
            // DmsUser. Targets are chosen by unit id, embed key or token.
            var p = app.MapGroup("/api/public/problem-reporting");
            // The key query value is required. The script is returned as text with a JavaScript
            // content type and is built with this host's base address.
            p.MapGet("/widget.js", async (HttpContext h, IProblemReportingService s, string key) => Results.Text(await s.GetWidgetJavascriptAsync(Base(h), key), "application/javascript"));
            p.MapGet("/{unitId:int}/categories", (IProblemReportingService s, int unitId) => s.GetPublicCategoriesAsync(unitId));
            // An absent publication value is sent as "form".
            p.MapGet("/categories/{key}", (IProblemReportingService s, string key, string? publication) => s.GetPublicCategoriesByEmbedKeyAsync(key, publication ?? "form"));
            p.MapPost("/{unitId:int}/validation-code", (IProblemReportingService s, int unitId, PublicProblemReportValidationRequest q) => s.SendPublicValidationCodeAsync(unitId, q));
            // The token comes from the query string, and the result is wrapped as the property
            // valid.
            p.MapPost("/validate-email", async (IProblemReportingService s, string token) => new { valid = await s.ValidateEmailAsync(token) });
            // The base address is passed on along with the submission.
            p.MapPost("/{unitId:int}/reports", (HttpContext h, IProblemReportingService s, int unitId, SubmitProblemReportRequest q) => s.SubmitPublicReportAsync(unitId, q, Base(h)));
            // This is the anonymous photo upload for a report in the given unit. Like the staff
            // upload, it skips antiforgery checks.
            p.MapPost("/{unitId:int}/reports/{id:int}/photos", (IProblemReportingService s, int unitId, int id, IFormFileCollection files) => s.UploadPublicPhotosAsync(unitId, id, files.ToList())).DisableAntiforgery();
            // monthsBack and key are optional and are passed on as null when absent.
            p.MapGet("/{unitId:int}/map", (IProblemReportingService s, int unitId, int? monthsBack, string? key) => s.GetPublicMapAsync(unitId, monthsBack, key));
            // Chat and feedback are addressed by token alone, with no unit.
            p.MapGet("/chat/{token}", (IProblemReportingService s, string token) => s.GetPublicChatAsync(token));
            p.MapPost("/chat/{token}", (IProblemReportingService s, string token, SendProblemReportChatMessageRequest q) => s.SendPublicChatMessageAsync(token, q));
            p.MapGet("/feedback/{token}", (IProblemReportingService s, string token) => s.GetPublicFeedbackAsync(token));
            p.MapPost("/feedback/{token}", (IProblemReportingService s, string token, SubmitProblemReportFeedbackRequest q) => s.SubmitPublicFeedbackAsync(token, q));

            // NVRs and cameras; the service's ValidationException is a broken rule (400).
            var c = app.MapGroup("/api/problem-reporting").RequireDmsUser().AddEndpointFilter(async (context, next) =>
            {
                // DataAnnotations' ValidationException derives from Exception, not
                // ArgumentException, so UseDmsErrors would answer it with 500; catching it here
                // answers 400 with its message. This group shares the /api/problem-reporting
                // prefix with r but is a separate group, so the filter applies only to the NVR and
                // camera routes.
                try { return await next(context); }
                catch (ValidationException e) { return Results.BadRequest(new { message = e.Message }); }
            });
            // Each camera handler receives the request's cancellation token, which ASP.NET Core
            // signals when the client aborts.
            c.MapGet("/nvrs", (HttpContext h, ProblemReportingCameraService s, CancellationToken ct) => s.GetNvrs(Unit(h), ct));
            c.MapPut("/nvrs", (HttpContext h, ProblemReportingCameraService s, SaveProblemReportNvr r, CancellationToken ct) => s.SaveNvr(Unit(h), r, ct));
            c.MapDelete("/nvrs/{id:int}", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.DeleteNvr(Unit(h), id, ct));
            // Sync acts on one NVR, chosen by the route id within the caller's unit.
            c.MapPost("/nvrs/{id:int}/sync", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.Sync(Unit(h), id, ct));
            // mapOnly defaults to false.
            c.MapGet("/cameras", (HttpContext h, ProblemReportingCameraService s, bool? mapOnly, CancellationToken ct) => s.GetCameras(Unit(h), mapOnly ?? false, ct));
            c.MapPut("/cameras", (HttpContext h, ProblemReportingCameraService s, SaveProblemReportCamera r, CancellationToken ct) => s.SaveCamera(Unit(h), r, ct));
            c.MapDelete("/cameras/{id:int}", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.DeleteCamera(Unit(h), id, ct));
            // Wrapping the value gives the response a named url property instead of a bare JSON
            // string.
            c.MapGet("/cameras/{id:int}/rtsp", async (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => new { url = await s.GetRtspUrl(Unit(h), id, ct) });
            // A live stream is prepared by this POST. Releasing it is a DELETE that carries the
            // stream name in the route.
            c.MapPost("/cameras/{id:int}/live", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.PrepareLiveStream(Unit(h), id, ct));
            c.MapDelete("/cameras/{id:int}/live/{streamName}", (HttpContext h, ProblemReportingCameraService s, int id, string streamName, CancellationToken ct) => s.ReleaseLiveStream(Unit(h), id, streamName, ct));
            // Deconstructing the result into an anonymous object gives the JSON response the named
            // properties url and durationSeconds.
            c.MapPost("/cameras/{id:int}/recording", async (HttpContext h, ProblemReportingCameraService s, int id, ProblemReportRecordingRequest r, CancellationToken ct) =>
            { var (url, durationSeconds) = await s.GetRecordingSource(Unit(h), id, r, ct); return new { url, durationSeconds }; });
            return app;
        }
    }
}
