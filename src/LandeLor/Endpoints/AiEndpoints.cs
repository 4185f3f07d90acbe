namespace LandeLor.Endpoints
{
    public static class AiEndpoints
    {
        /// <summary>AI import, dossiers and keys: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapAiEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
