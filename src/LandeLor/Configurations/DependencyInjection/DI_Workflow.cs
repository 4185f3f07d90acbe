/*
 * Registers the workflow engine: the e-mail text and client sync services as scoped, then the
 * workflow service.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Workflow
    {
        /// <summary>Workflow engine: the services of the area.</summary>
        public static IServiceCollection AddWorkflowModule(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IEmailTextService, EmailTextService>();
            services.AddScoped<IClientSyncService, ClientSyncService>();
            // The workflow service itself is registered last, through the body in
            // DI_Workflow.Service.cs.
            AddWorkFlowServices(services);
            return services;
        }

        /// <summary>WorkFlowService (DI_Workflow.Service.cs, joined with it).</summary>
        static partial void AddWorkFlowServices(IServiceCollection services);
    }
}
