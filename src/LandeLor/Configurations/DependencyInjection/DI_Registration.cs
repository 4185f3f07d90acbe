using LandeLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Registration
    {
        /// <summary>Registration and online forms: the services of the area.</summary>
        public static IServiceCollection AddRegistrationModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<OnlineFormTaxService>();
            AddRegisterServices(services);
            AddOnlineFormsServices(services);
            return services;
        }

        /// <summary>RegistrationService (DI_Registration.Registers.cs, joined with it).</summary>
        static partial void AddRegisterServices(IServiceCollection services);

        /// <summary>OnlineFormsService (DI_Registration.OnlineForms.cs, joined with it).</summary>
        static partial void AddOnlineFormsServices(IServiceCollection services);
    }
}
