using Microsoft.Extensions.Configuration;

namespace LandeLor.Configurations
{
    /// <summary>
    /// Sends the requests of the IHttpClientFactory clients whose host is listed under the setting
    /// OutsideHosts:Hosts to OutsideHosts:Address (the stand-in hosts), keeping path and query. The
    /// original host travels in the X-Original-Host header.
    /// </summary>
    public sealed class OutsideHostsHandler(IConfiguration configuration) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var address = configuration["OutsideHosts:Address"];
            var hosts = configuration.GetSection("OutsideHosts:Hosts").Get<string[]>() ?? [];
            var uri = request.RequestUri;
            if (uri is { IsAbsoluteUri: true } && !string.IsNullOrWhiteSpace(address)
                && hosts.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase)))
            {
                request.Headers.TryAddWithoutValidation("X-Original-Host", uri.Host);
                request.RequestUri = new Uri(new Uri(address), uri.PathAndQuery);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
