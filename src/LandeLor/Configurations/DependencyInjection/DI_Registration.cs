using LandeLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Registration
    {
        /// <summary>Registration and online forms: the services of the area.</summary>
        public static IServiceCollection AddRegistrationModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<OnlineFormTaxService>();
            return services;
        }
    }
}
