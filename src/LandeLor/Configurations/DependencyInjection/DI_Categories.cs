using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Categories
    {
        /// <summary>Categories and metadata: the services of the area.</summary>
        public static IServiceCollection AddCategoriesModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<EnvironmentUnitStorageSettingsProvider>();
            services.AddSingleton<IUnitStorageSettingsProvider>(sp => sp.GetRequiredService<EnvironmentUnitStorageSettingsProvider>());
            return services;
        }
    }
}
