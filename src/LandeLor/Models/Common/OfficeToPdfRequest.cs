/*
 * Carries one uploaded Office document, bound from the multipart form field named "file" rather
 * than the property name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace LandeLor.Models.Common
{
    public class OfficeToPdfRequest
    {
        /// <summary>
        /// Fișierul Office (.doc/.docx/.xls/.xlsx/.ppt/.pptx).
        /// </summary>
        [FromForm(Name = "file")]
        public IFormFile File { get; set; } = default!;
    }
}
