using Microsoft.AspNetCore.Diagnostics;
using PELVAVIOAuthenticatorDB.Models.User;

namespace LandeLor.Endpoints
{
    /// <summary>What every area's endpoints share: the caller's user and the error answers.</summary>
    public static class EndpointSupport
    {
        /// <summary>The signed-in user that the token-validation middleware put into HttpContext.Items.</summary>
        public static UserDTO? DmsUser(this HttpContext http) => http.Items["User"] as UserDTO;

        /// <summary>Endpoints of the group answer 401 without a signed-in user.</summary>
        public static RouteGroupBuilder RequireDmsUser(this RouteGroupBuilder group) =>
            group.AddEndpointFilter(async (context, next) =>
                context.HttpContext.DmsUser() is null ? Results.Unauthorized() : await next(context));

        /// <summary>
        /// The services signal refusals with exceptions: access (401/403), a missing row (404), a
        /// rule broken by the request (400); anything else is a 500.
        /// </summary>
        public static void UseDmsErrors(this WebApplication app) =>
            app.UseExceptionHandler(error => error.Run(async context =>
            {
                var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
                context.Response.StatusCode = exception switch
                {
                    UnauthorizedAccessException or System.Security.SecurityException => context.DmsUser() is null ? 401 : 403,
                    KeyNotFoundException => 404,
                    ArgumentException or InvalidOperationException or FormatException => 400,
                    _ => 500
                };
                await context.Response.WriteAsJsonAsync(new { message = exception?.Message });
            }));
    }
}
