using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace LandeLor.Services
{
    public static class DocumentStatusLinks
    {
        /// <summary>
        /// True only for these two exact, case-sensitive action names; any other string, including
        /// null, gives false.
        /// </summary>
        public static bool IsDocumentStatus(string actionType) => actionType is "documentStatus" or "documentStatusPopup";

        public static string ForUnit(int unitId, IConfiguration configuration = null, IHttpContextAccessor http = null)
        {
            // Host is null when no accessor or request exists, so it falls through to the
            // configured base URL, then the built-in default.
            var host = http?.HttpContext?.Request.Host.Host?.ToLowerInvariant();
            var baseUrl = host switch
            {
                "localhost" or "127.0.0.1" => "http://localhost:4200",
                "test.docs-portal.example" => "https://test.docs-portal.example/dms",
                "prod.docs-portal.example" => "https://prod.docs-portal.example/dms",
                _ => configuration?["AppSettings:DmsPublicBaseUrl"] ?? "https://portal.records-hub.example/dms"
            };
            // TrimEnd stops a trailing slash in configuration doubling; unit 42 ends
            // ".../#/public/document-status/42".
            return $"{baseUrl.TrimEnd('/')}/#/public/document-status/{unitId}";
        }
    }
}
