/*
 * Parameter bag for a scan operation: application tag, scan and sign flags, user and bearer
 * credentials, the upload entity, and endpoint URLs for uploading, listing, deleting, fetching and
 * versioning files.
 */
namespace LandeLor.Models.DocumentManageement
{
    public class PELVAVIOScanExeParams
    {
        public string Aplication { get; set; } = "dms";
        public bool IsSign { get; set; } = false;
        public bool IsScan { get; set; } = true;
        public string UploadEntityId { get; set; } = "";
        public string Authentication { get; set; } = "";
        public string User { get; set; } = "";
        public string Bearer { get; set; } = "";
        /// <summary>
        /// Defaults to "SCAN", with IsScan true and IsSign false, so an unmodified instance
        /// describes a scan.
        /// </summary>
        public string Operation { get; set; } = "SCAN";
        public string UrlPostUploadScan { get; set; } = "";
        public string UrlGetListScan { get; set; } = "";
        public string UrlPostDeleteFile { get; set; } = "";
        public string UrlGetFileInBytesArray { get; set; } = "";
        public string UrlPostAddFileFolderVersion { get; set; } = "";
        public int IdFile { get; set; } = 0;

    }
}
