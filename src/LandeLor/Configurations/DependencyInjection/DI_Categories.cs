/*
 * Registers the category, extra field, category info, perspective and unit storage settings
 * services.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Categories
    {
        /// <summary>Categories and metadata: the services of the area.</summary>
        public static IServiceCollection AddCategoriesModule(this IServiceCollection services, IConfiguration configuration)
        {
            // TryAddScoped leaves an existing OnlineFormTaxService registration as it is, and adds
            // one only when none exists yet.
            services.TryAddScoped<OnlineFormTaxService>();
            services.AddScoped<CategoriesService>();
            // The category and extra field interfaces resolve to their class instances, so
            // DailyUnitJobs, which asks for ExtraFieldsService by class, gets the same object as
            // interface callers in that scope.
            services.AddScoped<ICategoriesService>(sp => sp.GetRequiredService<CategoriesService>());
            services.AddScoped<ExtraFieldsService>();
            services.AddScoped<IExtraFieldsService>(sp => sp.GetRequiredService<ExtraFieldsService>());
            services.AddScoped<ICategoryInfoService, CategoryInfoService>();
            services.AddScoped<IPerspectiveService, PerspectiveService>();
            // The environment provider is a single shared instance, while the unit storage
            // settings interface maps to a separate scoped provider class.
            services.AddSingleton<EnvironmentUnitStorageSettingsProvider>();
            services.AddScoped<IUnitStorageSettingsProvider, AuthenticatorUnitStorageSettingsProvider>();
            return services;
        }
    }
}
