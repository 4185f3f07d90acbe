namespace LandeLor.Endpoints
{
    public static class DirectoryEndpoints
    {
        /// <summary>Directory (persons, addresses, users, units): routes under /api/...</summary>
        public static IEndpointRouteBuilder MapDirectoryEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
