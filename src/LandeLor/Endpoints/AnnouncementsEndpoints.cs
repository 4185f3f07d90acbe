namespace LandeLor.Endpoints
{
    public static class AnnouncementsEndpoints
    {
        /// <summary>Announcements: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapAnnouncementsEndpoints(this IEndpointRouteBuilder app)
        {
            return app;
        }
    }
}
