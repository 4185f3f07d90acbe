using LandeLor.Authenticator;
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Interfaces;

public interface IRegistrationService
{
    /// <summary>
    /// Draws the next number of the unit's main register (secondaryRegisterId null) or of a
    /// secondary register, and returns it with its formatted text.
    /// </summary>
    Task<(int Number, string Formatted)> GetNextRegisterNumber(int unitId, int? secondaryRegisterId, string categoryAbbreviation);
    Task<bool> RegisterFileAsync(int fileFolderId, PetentDataDTO? PetentData, bool isDummy, bool applyPdfStamp);
    Task<RegistrationLabelDTO> GetRegistrationLabelAsync(int fileFolderId);
    /// <summary>
    /// statusCode is one of RegisterStatusCodes.
    /// </summary>
    Task SetRegisterStatusAsync(int fileFolderId, string statusCode);
    Task ApplyRegistrationNumberToPdfAsync(int fileFolderId);
}
