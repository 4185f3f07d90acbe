using IxroNex.Services;
using LandeLor.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Ai
    {
        /// <summary>AI import, dossiers and keys: the services of the area.</summary>
        public static IServiceCollection AddAiModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IEncryptKeysService, EncryptKeysService>();
            services.AddScoped<IKeysSettingsService, KeysSettingsService>();
            services.AddScoped<IOcrUsageService, OcrUsageService>();
            services.AddScoped<IAIImportService, IxroNex.Services.ServiceImplementations.AIImportService>();
            AddDossierServices(services);
            return services;
        }

        /// <summary>The dossier check and reply letter (DI_Ai.Dossier.cs, joined with IWorkFlowService).</summary>
        static partial void AddDossierServices(IServiceCollection services);
    }
}
