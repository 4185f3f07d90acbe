namespace IxroNex.Models.DocumentManageement
{
    /// <summary>An uploaded file held in memory (or as a stream), in place of an IFormFile.</summary>
    public class FormFileLikeDTO
    {
        public string? Name { get; set; }
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
        public long Length { get; set; }
        public bool Exists { get; set; }
        public byte[]? FileBytes { get; set; }
        public Stream? Content { get; set; }
    }
}
