namespace LandeLor.Interfaces;

public interface IAzureBlobService
{
    /// <summary>
    /// Null when the blob cannot be read.
    /// </summary>
    Task<byte[]?> ReadBlobInByteArray(string url);
    Task WriteBlobFromByteArray(string url, byte[] content);
    /// <summary>
    /// Joins the path segments and the file name into a blob name, optionally with a timestamp
    /// that keeps equal names apart.
    /// </summary>
    string GenerateFileName(string[] pathSegments, string fileName, bool includeTimestamp);
    /// <summary>
    /// Returns the blob's URL, or an empty string when the upload failed. The content type, when
    /// given, is stored with the blob and answered when it is read through its link.
    /// </summary>
    Task<string> UploadFileToBlob(string fileName, byte[] content, int unitId, string? contentType = null);
    string GetBlobSasUri(string url);
    /// <summary>
    /// Creates the container when missing; false when the storage cannot be reached.
    /// </summary>
    Task<bool> TryEnsureConnectionAsync();
    /// <summary>
    /// Removes the blob a URL names; a blob that is already gone is no error.
    /// </summary>
    Task DeleteBlobByUrlAsync(string url);
}
