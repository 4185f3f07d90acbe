/*
 * Holds the request and result shapes of an online form flow: creating a Petent record, starting
 * and finalizing a payment, submitting a pending request and reporting its result. It also holds
 * the shapes of an ANAF v9 company lookup and of the address split out of it. None of the types
 * has behaviour. The using directive brings in IFormFile, which lets FinalizeOnlinePaymentRequest
 * carry uploaded files.
 */
using Microsoft.AspNetCore.Http;

namespace LandeLor.Models.DocumentManageement
{
    public class CreateRegistrationPetentRequest
    {
        /// <summary>"person" or "company".</summary>
        public string? Type { get; set; }
        public string? FullName { get; set; }
        public string? Cnp { get; set; }
        public string? Cif { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? Address { get; set; }
        public bool IncludeRepresentative { get; set; }
    }

    public class OnlineFormPaymentStartRequest
    {
        /// <summary>
        /// OrderId and ReturnUrl start as empty strings, not null, so a request built without them
        /// still holds non-null text.
        /// </summary>
        public string OrderId { get; set; } = "";
        public string ReturnUrl { get; set; } = "";
    }

    /// <summary>The signed form and its attachments, kept as a draft (pending) until submitted or paid.</summary>
    public class FinalizeOnlinePaymentRequest
    {
        public string? OrderId { get; set; }
        public string? ValuesJson { get; set; }
        public string? FilledHtml { get; set; }
        public IFormFile? SignedFile { get; set; }
        /// <summary>
        /// Attachments and AttachmentCategoryIds are two separate lists. Nothing in this type ties
        /// their lengths or order together, so any pairing by index belongs to the code that reads
        /// them.
        /// </summary>
        public List<IFormFile>? Attachments { get; set; }
        public List<int>? AttachmentCategoryIds { get; set; }
        public string? VerificationMethod { get; set; }
        public string? VerificationTarget { get; set; }
        public string? PetentFullName { get; set; }
        public string? PetentEmail { get; set; }
        public string? PetentPhone { get; set; }
        public string? PetentContactCnp { get; set; }
        public string? ResumeUrl { get; set; }
    }

    public class SubmitPendingRequestModel
    {
        public string? OrderId { get; set; }
        public string? ValuesJson { get; set; }
        public int? PetentPersonId { get; set; }
        public string? PetentFullName { get; set; }
        public string? PetentEmail { get; set; }
        public string? PetentPhone { get; set; }
        public string? PetentContactCnp { get; set; }
    }

    public class OnlineFormSubmitResultDto
    {
        public bool Success { get; set; }
        /// <summary>
        /// FlowRootFileFolderId is a plain int, so a result built without setting it holds 0, while
        /// RegistrationNumber stays null.
        /// </summary>
        public int FlowRootFileFolderId { get; set; }
        public string? RegistrationNumber { get; set; }
    }

    /// <summary>ANAF v9 VAT-payer lookup: one code with its query date.</summary>
    public class AnafCompanyRequestDto
    {
        /// <summary>
        /// The lower-case names carry no naming attribute, so they serialize exactly as written.
        /// Because cui is an int, any leading zeros in a code are lost.
        /// </summary>
        public int cui { get; set; }
        public string? data { get; set; }
    }

    public class AnafV9RootResponseDto
    {
        /// <summary>
        /// found stays null when the key is absent, so readers must check for null as well as for
        /// an empty list.
        /// </summary>
        public List<AnafV9FoundDto>? found { get; set; }
    }

    public class AnafV9FoundDto
    {
        public AnafV9GeneralDataDto? date_generale { get; set; }
    }

    public class AnafV9GeneralDataDto
    {
        public string? denumire { get; set; }
        public string? adresa { get; set; }
        public string? telefon { get; set; }
        public string? email { get; set; }
    }

    /// <summary>An ANAF address split into the directory's address parts.</summary>
    public class ParsedAnafAddress
    {
        public int UnitId { get; set; }
        public string? Country { get; set; }
        public string? County { get; set; }
        public string? Settlement { get; set; }
        public string? Village { get; set; }
        public string? Street { get; set; }
        public string? Number { get; set; }
        public string? Block { get; set; }
        public string? Sector { get; set; }
        public string? Floor { get; set; }
        public string? Apartment { get; set; }
        public string? PostalCode { get; set; }
    }
}
