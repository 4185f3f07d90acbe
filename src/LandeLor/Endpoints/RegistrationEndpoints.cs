namespace LandeLor.Endpoints
{
    public static class RegistrationEndpoints
    {
        /// <summary>Registration and online forms: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapRegistrationEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
