/*
 * Request shapes for bulk signing. One holds a list of file entries, each pairing a file id with
 * an upload entity id, and a single-file variant holds the same two fields under FileId.
 */
using System.Collections.Generic;

namespace IxroNex.Models.BulkSign
{
    public class BulkSignFileRequest
    {
        public int IdFile { get; set; }

        public string UploadEntityId { get; set; } = string.Empty;
    }

    public class BulkSignRequest
    {
        public List<BulkSignFileRequest> Files { get; set; } = new();
    }

    public class SingleBulkSignRequest
    {
        public int FileId { get; set; }

        public string UploadEntityId { get; set; } = string.Empty;
    }
}
