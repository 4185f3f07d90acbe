/*
 * Pairs a registration number with its QR image as a data URL.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class RegistrationLabelDTO
    {
        public string QrDataUrl { get; set; } = ""; // data:image/png;base64,...
        public string RegistrationNumber { get; set; } = "";
    }
}
