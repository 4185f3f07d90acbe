namespace LandeLor.Endpoints
{
    public static class ProblemReportingAreaEndpoints
    {
        /// <summary>Problem reporting, cameras and Monitor Oficial: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapProblemReportingAreaEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
