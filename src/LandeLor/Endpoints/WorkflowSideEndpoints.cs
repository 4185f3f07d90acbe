namespace LandeLor.Endpoints
{
    public static class WorkflowSideEndpoints
    {
        /// <summary>Services around the workflow: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapWorkflowSideEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
