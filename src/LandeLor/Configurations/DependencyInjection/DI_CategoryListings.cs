/*
 * Registers the categorized document listing service, mapping the LandeLor interface to the
 * IxroNex class as scoped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_CategoryListings
    {
        /// <summary>Category listings: the services of the area.</summary>
        public static IServiceCollection AddCategoryListingsModule(this IServiceCollection services, IConfiguration configuration)
        {
            // Both types are written with full namespaces because the file imports neither
            // namespace.
            services.AddScoped<LandeLor.Interfaces.IDocumentCategorizedService, IxroNex.Services.DocumentCategorizedService>();
            return services;
        }
    }
}
