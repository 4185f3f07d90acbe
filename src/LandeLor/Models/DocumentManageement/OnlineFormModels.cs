/*
 * Shapes of an online form submission. OnlineFormPendingDto keeps form values as JSON text, the
 * filled HTML, signer contact and verification details, and attachment references that point at
 * temporarily stored file-folder entries. OnlineFormPendingSubmitModel is the multipart upload
 * that brings the raw attachment files with their category ids, an optional signed file, and a
 * verification method and target. OnlineAttachmentCategoryDto lists attachment categories by id
 * and name.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace LandeLor.Models.DocumentManageement
{
    public class OnlineAttachmentCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class OnlineFormPendingDto
    {
        public int CategoryId { get; set; }
        public string OrderId { get; set; } = "";
        /// <summary>
        /// Starts as an empty JSON object rather than empty text, so a fresh instance still holds
        /// parseable JSON.
        /// </summary>
        public string ValuesJson { get; set; } = "{}";
        public string? FilledHtml { get; set; }
        /// <summary>
        /// References files already stored, not their contents; each entry pairs a category id with
        /// a temporary file-folder id.
        /// </summary>
        public List<PendingAttachmentInfo> Attachments { get; set; } = new();
        public string? VerificationMethod { get; set; }
        public string? VerificationTarget { get; set; }
        public string? PetentFullName { get; set; }
        public string? PetentEmail { get; set; }
        public string? PetentPhone { get; set; }
        public string? PetentContactCnp { get; set; }
        public bool HasSignedFile { get; set; }
        public string? ResumeUrl { get; set; }
    }
    
    public class PendingAttachmentInfo
    {
        public int CategoryId { get; set; }
        public int TempFileFolderId { get; set; }
        public string? FileName { get; set; }
    }

    /// <summary>
    /// Pentru upload/submit: aici vin și fișierele (multipart).
    /// </summary>
    public class OnlineFormPendingSubmitModel
    {
        // Câmpuri simple (text) - HTML-ul completat de petent (conținutul formularului)
        public string? FilledHtml { get; set; }
        
        public string? OrderId { get; set; } = null;
        public string? ValuesJson { get; set; } = null;

        // Atașamente + categorii
        public List<IFormFile> Attachments { get; set; }
        /// <summary>
        /// Unlike the pending DTO's list, Attachments and these category ids have no initializer,
        /// so both are null on a fresh instance, and nothing here ties the lengths of the two lists
        /// together.
        /// </summary>
        public List<int> AttachmentCategoryIds { get; set; }

        // Fișierul completat de petent (Scenariu 3)
        public IFormFile? SignedFile { get; set; } = null;
        
        // Dacă petentul semnează digital (fără fișier)
        public string? VerificationMethod { get; set; } // "email" sau "sms"
        public string? VerificationTarget { get; set; } // email sau phone
        public string? PetentFullName { get; set; }
        public string? PetentEmail { get; set; }
        public string? PetentPhone { get; set; }
        public string? PetentContactCnp { get; set; }
        public string? ResumeUrl { get; set; }
    }
}
