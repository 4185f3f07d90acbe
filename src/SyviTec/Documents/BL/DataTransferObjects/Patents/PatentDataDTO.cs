using System;

namespace LandeLor.Authenticator
{
    /// <summary>
    /// DTO carrying petent data.
    /// </summary>
    public class PetentDataDTO
    {
        /// <summary>
        /// Patent Id.
        /// </summary>
        public int? PetentId { get; set; }

        /// <summary>
        /// Directory kind of the petent ("person" or "company").
        /// </summary>
        public string? PetentType { get; set; }

        /// <summary>
        /// Representative Id associated with the patent.
        /// </summary>
        public int? PetentRepresentativeId { get; set; }

        /// <summary>
        /// Patent outgoing number.
        /// </summary>
        public string PetentOutgoingNumber { get; set; }

        /// <summary>
        /// Deadline days for the patent.
        /// </summary>
        public int? DeadlineDays { get; set; }

        /// <summary>
        /// Deadline date for the patent.
        /// </summary>
        public DateTime? DeadlineDate { get; set; }

        /// <summary>
        /// Page count for the patent.
        /// </summary>
        public int? PageCount { get; set; }

        /// <summary>
        /// Observations or comments for the patent.
        /// </summary>
        public string PetentObservations { get; set; }

        /// <summary>
        /// Array of deliverable category ids.
        /// </summary>
        public int[] DeliverableCategoryIds { get; set; }

        /// <summary>
        /// Further files started in the same flow with the primary one.
        /// </summary>
        public int[]? AdditionalFileFolderIds { get; set; }

        /// <summary>
        /// Base URL of the client public site.
        /// </summary>
        public string ClientPublicBaseUrl { get; set; }

        /// <summary>
        /// Petitioner's identity and contact fields from a scanned folder's intake form
        /// (RegistrationService.SaveScannedFilesAsync keeps them in DmsPetentDirectories).
        /// </summary>
        public string? TAX_NUMBER { get; set; }
        public string? FIRST_NAME { get; set; }
        public string? FAM_NAME { get; set; }
        public string? FATHER_NAME { get; set; }
        public string? MOTHER_NAME { get; set; }
        public string? BIRTHPLACE { get; set; }
        public DateTime? BIRTHDATE { get; set; }
        public string? GENDER { get; set; }
        public string? GENDER_NAME { get; set; }
        public string? GOVERNORATE { get; set; }
        public string? GOVERNORATE_NAME { get; set; }
        public string? NATIONALITY_CODE { get; set; }
        public string? NATIONALITY_NAME { get; set; }
        public string? ID_SAMPLE { get; set; }
        public string? RELIGION { get; set; }
        public string? PHONE { get; set; }
        public string? MOBILE { get; set; }
        public string? HOME_TEL { get; set; }
        public string? EMAIL { get; set; }
        public string? WORK_PLACE { get; set; }
        public string? JOB { get; set; }
        public string? Address { get; set; }
        public string? ADDRESS_INFO_DESCRIPTION { get; set; }
        public string? BUILDING_NUMBER { get; set; }
    }
}
