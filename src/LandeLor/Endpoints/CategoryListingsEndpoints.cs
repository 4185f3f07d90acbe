namespace LandeLor.Endpoints
{
    public static class CategoryListingsEndpoints
    {
        /// <summary>Category listings: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapCategoryListingsEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
