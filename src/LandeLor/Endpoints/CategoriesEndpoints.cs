namespace LandeLor.Endpoints
{
    public static class CategoriesEndpoints
    {
        /// <summary>Categories and metadata: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapCategoriesEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
