using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Announcements
    {
        /// <summary>Announcements: the services of the area.</summary>
        public static IServiceCollection AddAnnouncementsModule(this IServiceCollection services, IConfiguration configuration)
        {
            return services;
        }
    }
}
