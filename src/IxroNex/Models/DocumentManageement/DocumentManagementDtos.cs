namespace IxroNex.Models.DocumentManageement
{
    /// <summary>
    /// An uploaded file held in memory (FileBytes), or as a stream (Content), with the form
    /// file's name, type and length.
    /// </summary>
    public class FormFileLikeDTO
    {
        public byte[] FileBytes { get; set; }
        public Stream? Content { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public long Length { get; set; }
        public bool Exists { get; set; }
    }
}
