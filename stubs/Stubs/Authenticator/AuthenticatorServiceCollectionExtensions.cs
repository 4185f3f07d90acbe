// Stand-in for the maker's authenticator client library (PELVAVIOPelrelin.Authenticator.Client):
// registers the directory client services and points the named client
// "PelvavioAuthServiceClient" at the sign-in host (setting AuthService:BaseUrl).
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PELVAVIOPelrelin.Authenticator.TokenValidation;

namespace PELVAVIOPelrelin.Authenticator.Client
{
    public static class AuthenticatorServiceCollectionExtensions
    {
        public static IServiceCollection AddAuthenticatorClient(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddHttpContextAccessor();
            services.AddMemoryCache();

            // Adds to whatever else the program configures for this name (its DmsAuthClientHandler);
            // the base address also serves the program's own relative calls (api/UnitDetails/...).
            var baseUri = AuthServiceClientBase.BaseUri(configuration);
            services.AddHttpClient(AuthServiceClientBase.HttpClientName, client =>
            {
                if (baseUri is not null) client.BaseAddress = baseUri;
            });
            // The token check uses a client of its own, outside the program's directory handler.
            services.AddHttpClient(AuthenticatorTokenValidationMiddleware.HttpClientName, client =>
            {
                if (baseUri is not null) client.BaseAddress = baseUri;
                client.Timeout = TimeSpan.FromSeconds(15);
            });

            services.AddScoped<IPersonService, PersonService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IUnitService, UnitService>();
            services.AddScoped<UserService>();
            services.AddScoped<IUserService>(sp => sp.GetRequiredService<UserService>());
            services.AddScoped<PELVAVIOKronosys.Authenticator.Client.IUserService>(sp => sp.GetRequiredService<UserService>());
            return services;
        }
    }
}
