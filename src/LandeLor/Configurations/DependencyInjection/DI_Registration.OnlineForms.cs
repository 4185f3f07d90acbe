/*
 * Supplies the body of AddOnlineFormsServices: the online forms service is scoped, and its
 * interface resolves to the same instance within a scope.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Registration
    {
        static partial void AddOnlineFormsServices(IServiceCollection services)
        {
            services.AddScoped<OnlineFormsService>();
            services.AddScoped<IOnlineFormsService>(sp => sp.GetRequiredService<OnlineFormsService>());
        }
    }
}
