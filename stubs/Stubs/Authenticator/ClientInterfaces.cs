// Stand-in for the maker's authenticator client library (PELVAVIOPelrelin.Authenticator.Client,
// and PELVAVIOKronosys.Authenticator.Client, its other name): the directory services the program
// calls. They talk HTTP to the sign-in host (stubs/Hosts), see AuthServiceClients.cs.
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.Models;

namespace PELVAVIOPelrelin.Authenticator.Client
{
    public interface IPersonService
    {
        /// <summary>The persons of one unit.</summary>
        Task<List<PersonDTO>> GetAllPersons(UserDTO user, int unitId, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> AddPerson(PersonDTO person, UserDTO user, int unitId, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> EditPerson(int id, PersonDTO person, UserDTO user, CancellationToken cancellationToken = default);
    }

    public interface IAddressService
    {
        Task<List<AddressDTO>> GetAllAddresses(CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> AddAddress(AddressDTO address, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> EditAddress(int id, AddressDTO address, CancellationToken cancellationToken = default);
    }

    public interface IUnitService
    {
        /// <summary>Every unit for a super admin, else the user's own unit.</summary>
        Task<List<UnitNamesDTO>> GetAllUnitsNames(UserDTO user, CancellationToken cancellationToken = default);
    }

    public interface IUserService
    {
        /// <summary>The users of one unit, each with its person.</summary>
        Task<List<UserDTO>> GetAllUsers(UserDTO user, int unitId, CancellationToken cancellationToken = default);

        /// <summary>The language the user chose on the sign-in host.</summary>
        Task<int> GetUserLanguageIdAsync(int userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// A tag's name in the language: the Name of its translation row for languageId (any
        /// collection property named ...Translations whose rows carry LanguageId and Name), else
        /// the tag's own Name.
        /// </summary>
        string GetTagTranslation(object tag, int languageId);
    }
}

namespace PELVAVIOKronosys.Authenticator.Client
{
    /// <summary>The same user service under the client library's other namespace.</summary>
    public interface IUserService : PELVAVIOPelrelin.Authenticator.Client.IUserService
    {
    }
}
