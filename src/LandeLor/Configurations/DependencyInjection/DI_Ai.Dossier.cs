/*
 * Supplies the body of AddDossierServices, so AddAiModule registers the dossier check and reply
 * letter services as scoped.
 */
using LandeLor.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Ai
    {
        static partial void AddDossierServices(IServiceCollection services)
        {
            services.AddScoped<AiDossierCheckService>();
            services.AddScoped<AiDossierResponseService>();
        }
    }
}
