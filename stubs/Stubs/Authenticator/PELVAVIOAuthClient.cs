// Stand-in for the maker's authenticator client library (PELVAVIOPelrelin.Authenticator.Client):
// static access to the signed-in user of the current request, read from the UserDTO that the
// token-validation middleware put into HttpContext.Items["User"]. The library hands the user's
// id on as text (the history rows store it so).
using System.Globalization;
using Microsoft.AspNetCore.Http;
using PELVAVIOAuthenticatorDB.Models.User;

namespace PELVAVIOPelrelin.Authenticator.Client
{
    public static class PELVAVIOAuthClient
    {
        // HttpContextAccessor keeps the current context in an async-local slot shared by all its
        // instances; the program registers it (AddHttpContextAccessor), which fills that slot.
        private static readonly HttpContextAccessor Http = new();

        /// <summary>The current request's user, or null outside a request or without a valid token.</summary>
        public static Task<CurrentUser?> GetCurrentUserAsync() =>
            Task.FromResult(Http.HttpContext?.Items["User"] is UserDTO user ? new CurrentUser(user) : null);
    }

    public sealed class CurrentUser(UserDTO user)
    {
        public string Id { get; } = user.Id.ToString(CultureInfo.InvariantCulture);
        public int UnitId => user.UnitId;
        public string? UserName => user.UserName;
        public string? EmailAddress => user.EmailAddress;
        public bool IsSuperAdmin => user.IsSuperAdmin;
        public UserDTO User => user;
    }
}
