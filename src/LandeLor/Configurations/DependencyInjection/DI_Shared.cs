/*
 * Registers the services every area uses. Messaging, notifications, AI usage, signatures,
 * permissions and document management are scoped; the Azure blob service is a singleton.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_Shared
    {
        /// <summary>Shared services used by every area: the services of the area.</summary>
        public static IServiceCollection AddSharedModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IMessagingService, MessagingService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IAiUsageService, AiUsageService>();
            services.AddScoped<ISignatureService, SignatureService>();
            services.AddScoped<IPermissionsService, PermissionsService>();
            // As a singleton, the blob service and everything it takes in its constructor live as
            // long as the application.
            services.AddSingleton<IAzureBlobService, AzureBlobService>();
            services.AddScoped<IDocumentManagementServices, DocumentManagementServices>();
            return services;
        }
    }
}
