/*
 * Registers the announcement services: the key encryption singleton only if none is registered
 * yet, one shared image-model holder, and the announcement service.
 */
using IxroNex.Services;
using LandeLor.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Announcements
    {
        /// <summary>Announcements: the services of the area.</summary>
        public static IServiceCollection AddAnnouncementsModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.TryAddSingleton<IEncryptKeysService, EncryptKeysService>();
            services.AddSingleton<AnnouncementImageModels>();
            services.AddScoped<AnnouncementService>();
            // The interface resolves to the scoped class instance, so both names give the same
            // object within one scope.
            services.AddScoped<IAnnouncementService>(sp => sp.GetRequiredService<AnnouncementService>());
            return services;
        }
    }
}
