// Stand-in for the maker's authenticator library (PELVAVIOAuthenticatorDB): the signed-in user
// that the token-validation middleware puts into HttpContext.Items["User"].
namespace PELVAVIOAuthenticatorDB.Models.User
{
    public class UserDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? PersonId { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsActive { get; set; }
    }
}
