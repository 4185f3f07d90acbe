/*
 * Supplies the body of AddWorkFlowServices: the workflow service can be resolved by class or by
 * interface.
 */
using LandeLor.Interfaces;
using LandeLor.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static partial class DI_Workflow
    {
        // DuplicateFlowTemplateAsync and GetWorkflowTemplateWithStepsAsync are the class's own, not the interface's.
        static partial void AddWorkFlowServices(IServiceCollection services)
        {
            services.AddScoped<WorkFlowService>();
            // Callers that resolve by class and callers that resolve by interface share one
            // instance per scope.
            services.AddScoped<IWorkFlowService>(sp => sp.GetRequiredService<WorkFlowService>());
        }
    }
}
