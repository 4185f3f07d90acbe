/*
 * Parameters for a sign operation, plus the JSON body that adds a signed file version and carries
 * the file either as a byte array or as Base64 text.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class PELVAVIOScanSignExeParams
    {
        public string Aplication { get; set; } = "dms";
        public string UploadEntityId { get; set; } = "";
        /// <summary>
        /// No initializer, so Authentication, User and Bearer start as null, unlike their
        /// empty-string defaults in the scan parameters.
        /// </summary>
        public string Authentication { get; set; }
        public string User { get; set; }
        public string Bearer { get; set; }
        public int IdFile { get; set; }
        public string UrlGetFileInBytesArray { get; set; } = "";
        public string UrlPostAddFileFolderVersion { get; set; } = "";
        public string UrlPostDeleteFile { get; set; } = "";
        public string UrlGetListScan { get; set; } = "";
        public string Operation { get; set; } = "SIGN";
    }

    public class AddSignedVersionJsonRequest
    {
        public int FileFolderId { get; set; }
        public int? FileId { get; set; }
        public string FileName { get; set; }

        // Exactly one of these must be set:
        public byte[]? ByteArray { get; set; }
        public string? Base64 { get; set; }
    }
}
