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

            static int U(HttpContext h) => h.DmsUser()!.Id;
            static int Unit(HttpContext h) => h.DmsUser()!.UnitId;

            // M1, M2 Monitor Oficial
            var m = app.MapGroup("/api/monitor-oficial").RequireDmsUser();
            m.MapGet("/", (HttpContext h, IMonitorOficialSectionService s) => s.GetConfigAsync(Unit(h)));
            m.MapPut("/", (HttpContext h, IMonitorOficialSectionService s, SaveMonitorOficialSectionRequest r) => s.SaveConfigAsync(Unit(h), U(h), r));
            m.MapPost("/{configId:int}/js", (HttpContext h, IMonitorOficialSectionService s, int configId) => s.GenerateJsAsync(configId, Unit(h)));
            m.MapPost("/clone/{targetUnitId:int}", (HttpContext h, IMonitorOficialSectionService s, int targetUnitId) => s.CloneToUnitAsync(Unit(h), targetUnitId));
            app.MapGet("/api/public/monitor-oficial/{key}", async (IMonitorOficialSectionService s, string key) => await s.GetPublicConfigAsync(key) is { } c ? Results.Ok(c) : Results.NotFound());

            // P11-P14 NVRs and cameras; the service's ValidationException is a broken rule (400).
            var c = app.MapGroup("/api/problem-reporting").RequireDmsUser().AddEndpointFilter(async (context, next) =>
            {
                try { return await next(context); }
                catch (ValidationException e) { return Results.BadRequest(new { message = e.Message }); }
            });
            c.MapGet("/nvrs", (HttpContext h, ProblemReportingCameraService s, CancellationToken ct) => s.GetNvrs(Unit(h), ct));
            c.MapPut("/nvrs", (HttpContext h, ProblemReportingCameraService s, SaveProblemReportNvr r, CancellationToken ct) => s.SaveNvr(Unit(h), r, ct));
            c.MapDelete("/nvrs/{id:int}", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.DeleteNvr(Unit(h), id, ct));
            c.MapPost("/nvrs/{id:int}/sync", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.Sync(Unit(h), id, ct));
            c.MapGet("/cameras", (HttpContext h, ProblemReportingCameraService s, bool? mapOnly, CancellationToken ct) => s.GetCameras(Unit(h), mapOnly ?? false, ct));
            c.MapPut("/cameras", (HttpContext h, ProblemReportingCameraService s, SaveProblemReportCamera r, CancellationToken ct) => s.SaveCamera(Unit(h), r, ct));
            c.MapDelete("/cameras/{id:int}", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.DeleteCamera(Unit(h), id, ct));
            c.MapGet("/cameras/{id:int}/rtsp", async (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => new { url = await s.GetRtspUrl(Unit(h), id, ct) });
            c.MapPost("/cameras/{id:int}/live", (HttpContext h, ProblemReportingCameraService s, int id, CancellationToken ct) => s.PrepareLiveStream(Unit(h), id, ct));
            c.MapDelete("/cameras/{id:int}/live/{streamName}", (HttpContext h, ProblemReportingCameraService s, int id, string streamName, CancellationToken ct) => s.ReleaseLiveStream(Unit(h), id, streamName, ct));
            c.MapPost("/cameras/{id:int}/recording", async (HttpContext h, ProblemReportingCameraService s, int id, ProblemReportRecordingRequest r, CancellationToken ct) =>
            { var (url, durationSeconds) = await s.GetRecordingSource(Unit(h), id, r, ct); return new { url, durationSeconds }; });
            return app;
        }
    }
}
