/*
 * Declares recording of AI usage from a raw JSON response, and a cost calculation in US dollars
 * from token counts.
 */
using System.Text.Json;
using IxroNex.Services;

namespace LandeLor.Interfaces;

public interface IAiUsageService
{
    /// <summary>
    /// userId is nullable, so usage can be recorded without a user.
    /// </summary>
    Task RecordAsync(
        int unitId,
        int? userId,
        string requestedModel,
        string operation,
        JsonElement response,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is decimal?, so callers must allow for no cost being returned.
    /// </summary>
    decimal? CalculateCostUsd(
        string model,
        long inputTokens,
        long cachedInputTokens,
        long outputTokens);
}
