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
    }
}
