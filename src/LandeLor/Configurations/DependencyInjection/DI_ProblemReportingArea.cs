using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_ProblemReportingArea
    {
        /// <summary>Problem reporting, cameras and Monitor Oficial: the services of the area.</summary>
        public static IServiceCollection AddProblemReportingAreaModule(this IServiceCollection services, IConfiguration configuration)
        {
            return services;
        }
    }
}
