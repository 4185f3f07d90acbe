/*
 * Supplies the body of AddRegisterServices: the registration service is scoped, and its interface
 * resolves to the same instance within a scope.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Registration
    {
        static partial void AddRegisterServices(IServiceCollection services)
        {
            services.AddScoped<RegistrationService>();
            services.AddScoped<IRegistrationService>(sp => sp.GetRequiredService<RegistrationService>());
        }
    }
}
