/*
 * Registers the services around the workflow as scoped. They cover step tasks, API triggers,
 * public document status, management and anonymization, and document headers. They also cover
 * e-mail and folder alerts, external signing, folder workflow metadata and admin cloning, and the
 * configuration section binds to DMSAppSettings.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using LandeLor.Workflow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_WorkflowSide
    {
        /// <summary>Services around the workflow: the services of the area.</summary>
        public static IServiceCollection AddWorkflowSideModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IWorkflowStepTaskService, WorkflowStepTaskService>();
            services.AddScoped<IWorkflowApiTriggerService, WorkflowApiTriggerService>();
            // This service, UnitDocumentHeaderService, ExternalSigningService and
            // FolderWorkflowMetadataService are registered by class only, so consumers must ask
            // for the class itself.
            services.AddScoped<PublicDocumentStatusService>();
            services.AddScoped<UnitDocumentHeaderService>();
            services.AddScoped<IWorkflowEmailAlertService, WorkflowEmailAlertService>();
            services.AddScoped<IFolderAlertService, FolderAlertService>();
            services.AddScoped<IPublicDocumentManagementService, PublicDocumentManagementService>();
            services.AddScoped<IPublicDocumentAnonymizationService, PublicDocumentAnonymizationService>();
            // Binds the AppSettings configuration section to DMSAppSettings, so services can read
            // it through IOptions<DMSAppSettings>.
            services.Configure<DMSAppSettings>(configuration.GetSection("AppSettings"));
            services.AddScoped<ExternalSigningService>();
            services.AddScoped<FolderWorkflowMetadataService>();
            services.AddScoped<IAdminCloneService, AdminCloneService>();
            return services;
        }
    }
}
