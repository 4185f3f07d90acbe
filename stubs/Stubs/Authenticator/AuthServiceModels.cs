// Stand-in for the maker's authenticator library (PELVAVIOAuthService.Models): the directory
// records the sign-in host sends and receives, and its answer to a save. The program maps these
// by a JSON round trip, so each keeps every field the host sends beside the typed ones it reads.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELVAVIOAuthService.Models
{
    public class PersonDTO
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? PersonalIdentificationNumber { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    public class AddressDTO
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    /// <summary>One unit as the host lists it for the unit pickers: the unit and its company.</summary>
    public class UnitNamesDTO
    {
        public int Id { get; set; }
        public int? CompanyId { get; set; }
        public string? CompanyName { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    /// <summary>The host's answer to an add or an edit: Err with Message, else the record's Id.</summary>
    public class ResponseDetailDTO
    {
        public bool Err { get; set; }
        public string? Message { get; set; }
        public int Id { get; set; }
        public string? Code { get; set; }
    }

    /// <summary>The codes the host writes into ResponseDetailDTO.Code.</summary>
    public static class ResponseCodes
    {
        public const string ResponseSuccess = "SUCCESS";
        public const string ResponseNotFound = "NOT_FOUND";
        public const string ResponseInvalid = "INVALID";
    }
}
