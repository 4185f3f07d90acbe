/*
 * Stores and reads document bytes in Blob Storage, addressing each stored blob afterwards by its
 * full URL. Uploads go to the configured container and return the blob's URL. Reads, overwrites,
 * deletes and read links parse a URL back into a container and blob name through Blob, so they
 * reach any container of the same account. Each upload calls TryEnsureConnectionAsync, whose first
 * success sets a flag that skips the container check from then on.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using LandeLor.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LandeLor.Services
{
    /// <summary>
    /// Document bytes in Azure Blob Storage (Azurite locally): one container (settings
    /// AppSettings:AzureBlob:ConnectionString and :ContainerName), created when missing. A stored
    /// file is known by its blob URL.
    /// </summary>
    public class AzureBlobService : IAzureBlobService
    {
        private readonly BlobServiceClient _service;
        private readonly string _containerName;
        private readonly ILogger<AzureBlobService> _logger;
        /// <summary>
        /// Set only after CreateIfNotExistsAsync succeeds. A failure leaves it false, so the next
        /// call tries again.
        /// </summary>
        private bool _containerReady;

        public AzureBlobService(IConfiguration configuration, ILogger<AzureBlobService> logger)
        {
            _logger = logger;
            // When the settings are absent, the development storage connection string and the
            // container "dms" are used.
            _service = new BlobServiceClient(configuration["AppSettings:AzureBlob:ConnectionString"] ?? "UseDevelopmentStorage=true");
            _containerName = configuration["AppSettings:AzureBlob:ContainerName"] ?? "dms";
        }

        public string GenerateFileName(string[] pathSegments, string fileName, bool includeTimestamp)
        {
            // The prefix is UTC time to the millisecond in yyyyMMddHHmmssfff form plus an
            // underscore, so two calls in the same millisecond give the same name.
            var name = includeTimestamp ? $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{fileName}" : fileName;
            // Blank segments are dropped and slashes are trimmed from each segment's ends. For
            // example, ["unit5/", "", "/docs"] with "a.pdf" gives "unit5/docs/a.pdf"; the file
            // name itself is not trimmed.
            return string.Join("/", pathSegments.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim('/')).Append(name));
        }

        public async Task<string> UploadFileToBlob(string fileName, byte[] content, int unitId, string? contentType = null)
        {
            try
            {
                // The false result is not checked. If the container can't be reached, the upload
                // then fails into the catch below.
                await TryEnsureConnectionAsync();
                var blob = _service.GetBlobContainerClient(_containerName).GetBlobClient(fileName);
                // A null content uploads an empty blob; the content type is stored as a blob
                // header.
                await blob.UploadAsync(BinaryData.FromBytes(content ?? Array.Empty<byte>()), new BlobUploadOptions { HttpHeaders = new BlobHttpHeaders { ContentType = contentType } });
                return blob.Uri.AbsoluteUri;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Blob {BlobName} of unit {UnitId} could not be uploaded.", fileName, unitId);
                // A failure returns an empty string instead of a URL, so callers must test for it.
                return "";
            }
        }

        public async Task<byte[]?> ReadBlobInByteArray(string url)
        {
            try
            {
                // A missing blob (404) returns null silently. Other storage errors and bad URLs
                // return null with a warning, and any other exception propagates.
                return (await Blob(url).DownloadContentAsync()).Value.Content.ToArray();
            }
            catch (Azure.RequestFailedException ex) when (ex.Status == 404)
            {
                return null;
            }
            catch (Exception ex) when (ex is Azure.RequestFailedException or UriFormatException or ArgumentException)
            {
                _logger.LogWarning(ex, "Blob {Url} could not be read.", url);
                return null;
            }
        }

        /// <summary>
        /// Overwrites unconditionally and, unlike the read, lets every exception reach the caller.
        /// </summary>
        public async Task WriteBlobFromByteArray(string url, byte[] content) =>
            await Blob(url).UploadAsync(BinaryData.FromBytes(content), overwrite: true);

        /// <summary>A read-only link to the blob, valid for one hour.</summary>
        public string GetBlobSasUri(string url) =>
            Blob(url).GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1)).AbsoluteUri;

        public async Task<bool> TryEnsureConnectionAsync()
        {
            if (_containerReady) return true;
            try
            {
                await _service.GetBlobContainerClient(_containerName).CreateIfNotExistsAsync();
                return _containerReady = true;
            }
            catch (Exception ex) when (ex is Azure.RequestFailedException or HttpRequestException)
            {
                _logger.LogWarning(ex, "Blob container {Container} could not be reached.", _containerName);
                return false;
            }
        }

        /// <summary>
        /// Deleting a blob that does not exist is not an error.
        /// </summary>
        public async Task DeleteBlobByUrlAsync(string url) => await Blob(url).DeleteIfExistsAsync();

        /// <summary>The blob a URL of this storage account names (its container and path).</summary>
        private BlobClient Blob(string url)
        {
            // new Uri throws UriFormatException on malformed text, which only ReadBlobInByteArray
            // catches. The account is always the configured one; only the container and blob name
            // come from the URL.
            var parts = new BlobUriBuilder(new Uri(url));
            return _service.GetBlobContainerClient(parts.BlobContainerName).GetBlobClient(parts.BlobName);
        }
    }
}
