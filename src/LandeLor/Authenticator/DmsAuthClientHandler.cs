using System.Net;
using Microsoft.AspNetCore.Http;
using PELVAVIOAuthenticatorDB.Models.User;

namespace LandeLor.Authenticator;

/// <summary>
/// DelegatingHandler สำหรับ HttpClient ที่ใช้คุยกับ PELVAVIOAuthen backend
/// — อ่าน <see cref="UserDTO"/> จาก HttpContext.Items["User"]
/// — เพิ่ม header <c>unitId</c> = user.UnitId เสมอ เพื่อให้ service ฝั่ง PELVAVIOAuthen
/// ใช้ UnitId ของ user ที่ login อยู่จริง แทนการ hardcode
///
/// การใช้งาน: โค้ด service ในฝั่ง DMS ที่ต้องการ override unit ให้เรียก
/// `DmsAuthClientHandler.RequestedUnit.Value = someUnitId;` ก่อนยิง request
/// และ <c>RequestedUnit.Value = null;</c> หลังเสร็จ — value จะ flow async ไป
/// กับ request ที่สร้างภายใน scope เดียวกัน
/// </summary>
public sealed class DmsAuthClientHandler : DelegatingHandler
{
    private readonly IHttpContextAccessor _http;
    private readonly ILogger _logger;

    /// <summary>
    /// Async-local override for the <c>unitId</c> header. When set non-null and &gt; 0,
    /// the handler uses this instead of <c>user.UnitId</c>. Tasks/flows that run inside
    /// the same async context inherit it — so a service can set it before invoking the
    /// auth client and reset it in <c>finally</c>.
    /// </summary>
    internal static readonly AsyncLocal<int?> RequestedUnit = new();

    /// <summary>
    /// Both dependencies come from dependency injection; the handler holds no per-request state
    /// beyond the static async-local override.
    /// </summary>
    public DmsAuthClientHandler(
        IHttpContextAccessor http,
        ILogger<DmsAuthClientHandler> logger)
    {
        _http = http;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // ── 1) Unit propagation, if user data is present ────────
        if (_http.HttpContext?.Items["User"] is UserDTO user
            && (RequestedUnit.Value ?? user.UnitId) is int unit
            && unit > 0)
        {
            // ใช้ TryAddWithoutValidation + Remove เพื่อ overwrite ค่าเดิม (กัน client
            // ฝั่ง service สร้าง HttpClient ใหม่เองทุก call แล้ว header ที่ cache ไว้ค้าง)
            request.Headers.Remove("unitId");
            // The unit is written with invariant culture so the header holds plain ASCII digits
            // whatever the thread culture.
            request.Headers.TryAddWithoutValidation(
                "unitId",
                unit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // ── 1b) Legacy Address route compatibility ─────────────
        // Do not change the shared HttpClient BaseAddress; only the path of
        // this request is rewritten.
        if (request.RequestUri is { } address &&
            address.AbsolutePath.Contains("/api/Addresses/", StringComparison.Ordinal))
        {
            // Only the path changes; scheme, host, port and query of this request are kept.
            var builder = new UriBuilder(address)
            {
                Path = address.AbsolutePath.Replace(
                    "/api/Addresses/",
                    "/api/Address/",
                    StringComparison.Ordinal)
            };
            request.RequestUri = builder.Uri;
        }

        // ── 2) Call through ─────────────────────────────────────
        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Auth call failed before a response: {Method} {Uri}",
                request.Method, request.RequestUri);
            // The original exception is rethrown unchanged, so cancellation and transport errors
            // still reach the caller as they were.
            throw;
        }

        // ── 3) Log only errors to avoid noisy system logs ───────
        if (!response.IsSuccessStatusCode)
        {
            // Reading the body can fail when the content was already consumed or cannot be read;
            // logging then proceeds with an empty body rather than masking the status.
            string body = "";
            try { body = await response.Content.ReadAsStringAsync(cancellationToken); }
            catch { /* body already consumed or not available */ }

            // The body is cut to its first 2000 characters so a large error page cannot flood the
            // log.
            _logger.LogError(
                "Auth call returned {Status} for {Method} {Uri}. Body: {Body}",
                (int)response.StatusCode,
                request.Method,
                request.RequestUri,
                body.Length > 2000 ? body[..2000] : body);
        }
        else
        {
            _logger.LogDebug("Auth call {Method} {Uri} -> {Status}", request.Method, request.RequestUri, (int)response.StatusCode);
        }

        // ── 4) Failed directory calls are raised as errors.
        string path = request.RequestUri?.AbsolutePath ?? "";
        // Matching is on the path after the Addresses rewrite above, so old "/api/Addresses/"
        // calls also count as directory calls here.
        bool directoryRequest =
            path.Contains("/api/Person/", StringComparison.Ordinal) ||
            path.Contains("/api/Address/", StringComparison.Ordinal) ||
            path.EndsWith("/api/Users/get-all-users-not-datasource", StringComparison.Ordinal) ||
            path.EndsWith("/api/Unit/GetAllUnitsNames", StringComparison.Ordinal);

        // Lookups (unique check on staff ID, etc.) intentionally probe values
        // that don't exist yet. The server answers 404, the caller treats that
        // as "not used", so it must NOT be converted into an HttpRequestException.
        //
        // Detect a lookup by URL shape: last path segment is a number
        // (e.g. .../get-person/6203) or the URL contains "get-unique".
        string[] segments = request.RequestUri?.Segments ?? [];
        // Segments keep their trailing slash, so it is trimmed before parsing;
        // ".../get-person/6203/" still counts as a numeric last segment.
        string lastSegment = segments.Length == 0 ? "" : segments[^1].Trim('/');
        // Only GET qualifies as a lookup, so a 404 from a POST or PUT to a directory route is
        // still raised.
        bool lookup =
            request.Method == HttpMethod.Get &&
            (int.TryParse(lastSegment, out _) ||
             (request.RequestUri?.AbsolutePath.Contains("/get-unique/", StringComparison.Ordinal) ?? false));

        // A 404 on a lookup falls through and is returned to the caller unthrown, so callers of
        // lookup routes must check the status themselves.
        if (directoryRequest &&
            !response.IsSuccessStatusCode &&
            !(response.StatusCode == HttpStatusCode.NotFound && lookup))
        {
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                // The response never reaches the caller when the exception is thrown, so it is
                // disposed here to release the connection.
                response.Dispose();
                throw;
            }
        }

        return response;
    }
}
