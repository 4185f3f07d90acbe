// Stand-in for the maker's authenticator library (PELVAVIOAuthenticatorDB): the signed-in user
// that the token-validation middleware puts into HttpContext.Items["User"], and the user rows
// that IUserService.GetAllUsers reads from the sign-in host.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELVAVIOAuthenticatorDB.Models.User
{
    public class UserDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? PersonId { get; set; }
        public string? UserName { get; set; }
        public string? EmailAddress { get; set; }
        public int? LanguageId { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Every other field the sign-in host sends (the user's person, default department ...),
        /// kept so that a JSON round trip to another type loses nothing.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
