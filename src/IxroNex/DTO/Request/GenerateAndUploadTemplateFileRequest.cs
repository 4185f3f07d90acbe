/*
 * Holds the input for generating a file from a template and uploading it into a folder;
 * DataAnnotations marks folder, template and file name as required.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IxroNex.DTO.Request
{
    public class GenerateAndUploadTemplateFileRequest
    {
        [Required]
        public int FolderId { get; set; }

        [Required]
        public int TemplateFileId { get; set; }

        [Required]
        public string FileName { get; set; }

        public int? CategoryId { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, not null, when never assigned.
        /// </summary>
        public Dictionary<string, string> ExtraFields { get; set; } = new();

        public string OutputFormat { get; set; } = "DOCX";
    }
}
