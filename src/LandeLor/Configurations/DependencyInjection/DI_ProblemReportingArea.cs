/*
 * Registers problem reporting, its chat cleanup, the go2rtc camera setup, the camera context and
 * archive client, the camera service and the Monitor Oficial section service.
 */
using IxroNex;
using IxroNex.Models.ProblemReporting;
using IxroNex.Services.ProblemReporting;
using LandeLor.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SyviTecDB.Models;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_ProblemReportingArea
    {
        /// <summary>Problem reporting, cameras and Monitor Oficial: the services of the area.</summary>
        public static IServiceCollection AddProblemReportingAreaModule(this IServiceCollection services, IConfiguration configuration)
        {
            // TryAdd keeps one key encryption registration when a module registered earlier has
            // already added it.
            services.TryAddSingleton<IEncryptKeysService, EncryptKeysService>();
            services.AddProblemReportingModule();
            services.AddScoped<ProblemReportChatCleanupService>();
            services.AddProblemReportingGo2Rtc();
            // The camera context is built in each scope around the application database context
            // resolved from that same scope.
            services.AddScoped(sp => new ProblemReportingCameraContext(sp.GetRequiredService<IApplicationDbContext>()));
            // The archive client is a singleton, so a single instance serves every request and
            // scope.
            services.AddSingleton<IProblemReportingCameraArchiveClient, HikvisionProblemReportingCameraArchiveClient>();
            services.AddScoped<ProblemReportingCameraService>();
            services.AddScoped<IMonitorOficialSectionService, MonitorOficialSectionService>();
            return services;
        }
    }
}
