/*
 * Registers ProblemReportingService as IProblemReportingService with scoped lifetime, so one
 * instance is shared within each scope, and returns the same collection so registrations can be
 * chained.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using LandeLor.Interfaces;
using IxroNex.Services.ProblemReporting;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_ProblemReporting
    {
        public static IServiceCollection AddProblemReportingModule(this IServiceCollection services)
        {
            services.AddScoped<IProblemReportingService, ProblemReportingService>();

            return services;
        }

    }
}
