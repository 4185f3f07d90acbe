/*
 * Fetches the models an OpenAI API key can use, keeps the image-generation ones, attaches
 * estimated output prices and sorts them cheapest first. GetAsync caches one snapshot per key,
 * trusts it for an hour and keeps it seven days as a fallback. After a failed fetch it sets a
 * one-minute retry marker and returns the last known list flagged stale. SelectFallback then picks
 * a priced model from such a list.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using IxroNex.Models.Announcements;

namespace IxroNex.Services;

public sealed class AnnouncementImageModels(
    IHttpClientFactory clients,
    IMemoryCache cache,
    IConfiguration configuration)
{
    public async Task<Snapshot> GetAsync(string apiKey)
    {
        // Hashing gives each API key its own entry without putting the raw key into the cache key.
        var key = "announcement-image-models:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(apiKey)));
        cache.TryGetValue<Snapshot>(key, out var previous);
        if (previous?.CheckedAt > DateTime.UtcNow.AddHours(-1)) return previous;
        // The marker allows at most one upstream attempt per minute after a failure; meanwhile
        // callers get the previous models, or an empty list, marked stale.
        if (cache.TryGetValue(key + ":retry", out _))
            return new Snapshot(previous?.Models ?? [], previous?.CheckedAt, true);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // The single 15-second budget covers both sending the request and reading the body.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await clients.CreateClient("OpenAI").SendAsync(request, timeout.Token);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
            var models = Parse(json.RootElement, DateOnly.FromDateTime(DateTime.UtcNow));
            var result = new Snapshot(models, DateTime.UtcNow, false);
            cache.Set(key, result, TimeSpan.FromDays(7));
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            cache.Set(key + ":retry", true, TimeSpan.FromMinutes(1));
            return new Snapshot(previous?.Models ?? [], previous?.CheckedAt, true);
        }
    }

    public List<AnnouncementImageModelDto> Parse(JsonElement root, DateOnly today)
    {
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new JsonException("Invalid models response.");
        // Every entry is checked before filtering, so one malformed entry rejects the whole
        // response, which GetAsync handles as a failed fetch.
        foreach (var item in data.EnumerateArray())
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var idElement) || idElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(idElement.GetString()))
                throw new JsonException("Invalid model entry.");
        var prices = new Dictionary<string, decimal>(StringComparer.Ordinal)
        {
            ["gpt-image-1-mini"] = 0.015m,
            ["gpt-image-2"] = 0.041m,
            ["gpt-image-1.5"] = 0.05m
        };
        // Configured prices override or extend the defaults; unparsable or non-positive values are
        // skipped.
        foreach (var price in configuration.GetSection("AnnouncementImageModels:OutputPricesUsd").GetChildren())
            if (decimal.TryParse(price.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) && parsed > 0) prices[price.Key] = parsed;
        // A model is dropped if its shutdown date is today or earlier, or cannot be parsed.
        return data.EnumerateArray()
            .Where(m => !m.TryGetProperty("shutdown_date", out var shutdown) || shutdown.ValueKind == JsonValueKind.Null ||
                        DateOnly.TryParse(shutdown.GetString(), out var date) && date > today)
            .Select(m => m.GetProperty("id").GetString() ?? "")
            .Where(id => id.StartsWith("gpt-image-", StringComparison.Ordinal) || id == "chatgpt-image-latest")
            .Distinct(StringComparer.Ordinal)
            .Select(id => new AnnouncementImageModelDto { Value = id, Label = id, EstimatedOutputCostUsd = prices.TryGetValue(id, out var price) ? price : null })
            .OrderBy(model => model.EstimatedOutputCostUsd ?? decimal.MaxValue)
            .ThenBy(model => model.Value, StringComparer.Ordinal)
            .ToList();
    }

    public static string? SelectFallback(IEnumerable<AnnouncementImageModelDto> models)
    {
        var eligible = models.Where(m => m.EstimatedOutputCostUsd.HasValue)
            .OrderBy(m => m.EstimatedOutputCostUsd).ThenBy(m => m.Value, StringComparer.Ordinal).ToList();
        // Takes the second-cheapest priced model, or the only one. With the default prices 0.015,
        // 0.041 and 0.05 this is gpt-image-2.
        return eligible.Count == 0 ? null : eligible[Math.Min(1, eligible.Count - 1)].Value;
    }

    /// <summary>
    /// CheckedAt is null when no fetch has succeeded yet; IsStale marks data served after a failed
    /// or throttled fetch.
    /// </summary>
    public sealed record Snapshot(List<AnnouncementImageModelDto> Models, DateTime? CheckedAt, bool IsStale);
}
