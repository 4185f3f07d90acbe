namespace LandeLor.Endpoints
{
    public static partial class WorkflowEndpoints
    {
        /// <summary>Workflow engine: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapWorkflowEndpoints(this IEndpointRouteBuilder app)
        {
            MapTemplates(app);
            MapRuns(app);
            return app;
        }

        /// <summary>The template routes (WorkflowEndpoints.Templates.cs, joined with WorkFlowService).</summary>
        static partial void MapTemplates(IEndpointRouteBuilder app);

        /// <summary>The running-flow routes (WorkflowEndpoints.Runs.cs, joined with WorkFlowService).</summary>
        static partial void MapRuns(IEndpointRouteBuilder app);
    }
}
