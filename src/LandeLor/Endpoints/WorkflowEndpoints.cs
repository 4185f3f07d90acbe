namespace LandeLor.Endpoints
{
    public static class WorkflowEndpoints
    {
        /// <summary>Workflow engine: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapWorkflowEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
