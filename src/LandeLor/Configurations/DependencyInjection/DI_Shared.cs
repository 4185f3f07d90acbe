using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Shared
    {
        /// <summary>Shared services used by every area: the services of the area.</summary>
        public static IServiceCollection AddSharedModule(this IServiceCollection services, IConfiguration configuration)
        {
            return services;
        }
    }
}
