/*
 * Records the token counts and estimated USD cost of one model call. RecordAsync reads the usage
 * and model members of a response JSON, accepting either of two naming schemes through Details and
 * Count. It prices the call with CalculateCostUsd using the reported model, or the requested one
 * when none is reported, then saves one DmsAiUsage row. Any exception is logged as a warning and
 * not rethrown. The static price table is the only shared state.
 */
using LandeLor.Interfaces;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>
    /// Records the tokens and cost of one OpenAI call (the "usage" of its response) in its own DI
    /// scope, so that a failed save never affects the caller's work (as OcrUsageService does).
    /// </summary>
    public sealed class AiUsageService : IAiUsageService
    {
        // USD per 1M tokens: input, cached input, output.
        private static readonly (string Model, decimal Input, decimal Cached, decimal Output)[] Prices =
        {
            ("gpt-4o-mini", 0.15m, 0.075m, 0.60m),
            ("gpt-4o", 2.50m, 1.25m, 10.00m),
            ("gpt-4.1-nano", 0.10m, 0.025m, 0.40m),
            ("gpt-4.1-mini", 0.40m, 0.10m, 1.60m),
            ("gpt-4.1", 2.00m, 0.50m, 8.00m),
            ("gpt-5-nano", 0.05m, 0.005m, 0.40m),
            ("gpt-5-mini", 0.25m, 0.025m, 2.00m),
            ("gpt-5", 1.25m, 0.125m, 10.00m),
        };

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<AiUsageService> _logger;

        public AiUsageService(IServiceScopeFactory scopeFactory, ILogger<AiUsageService> logger)
        { _scopeFactory = scopeFactory; _logger = logger; }

        public async Task RecordAsync(int unitId, int? userId, string requestedModel, string operation,
            JsonElement response, CancellationToken cancellationToken = default)
        {
            try
            {
                // Chat completions name the counts prompt/completion tokens, the Responses API input/output tokens.
                var usage = response.ValueKind == JsonValueKind.Object && response.TryGetProperty("usage", out var u) ? u : default;
                // A missing usage object or missing keys count as 0, because Count returns 0 for
                // anything that is not a number.
                long input = Count(usage, "prompt_tokens", "input_tokens");
                long output = Count(usage, "completion_tokens", "output_tokens");
                // cached_tokens is read from whichever details object is found first. With neither
                // present, the default element yields 0.
                long cached = Count(Details(usage, "prompt_tokens_details", "input_tokens_details"), "cached_tokens");
                long total = Count(usage, "total_tokens");
                // GetString throws if model is not a string; the catch below turns that into a
                // warning and no row is saved.
                string? responseModel = response.ValueKind == JsonValueKind.Object && response.TryGetProperty("model", out var m) ? m.GetString() : null;
                var row = new DmsAiUsage
                {
                    UnitId = unitId,
                    UserId = userId > 0 ? userId : null,
                    Model = Truncate(requestedModel),
                    ResponseModel = Truncate(responseModel),
                    Operation = Truncate(operation),
                    InputTokens = input,
                    CachedInputTokens = cached,
                    OutputTokens = output,
                    TotalTokens = total > 0 ? total : input + output,
                    CostUsd = CalculateCostUsd(responseModel ?? requestedModel, input, cached, output),
                    CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified)
                };
                // The scope and the context it provides are disposed when the try block ends,
                // after the save.
                await using var scope = _scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<SyviTecDB.Models.IApplicationDbContext>();
                db.DmsAiUsages.Add(row);
                await db.Instance.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI usage could not be recorded for unit {UnitId} and operation {Operation}.", unitId, operation);
            }
        }

        public decimal? CalculateCostUsd(string model, long inputTokens, long cachedInputTokens, long outputTokens)
        {
            // The longest known name that starts the model wins ("gpt-4o-mini-2024-07-18" is gpt-4o-mini).
            var name = (model ?? "").Trim().ToLowerInvariant();
            // When no entry matches, FirstOrDefault returns the default tuple whose Model is null,
            // which the next line tests.
            var price = Prices.Where(p => name.StartsWith(p.Model)).OrderByDescending(p => p.Model.Length).FirstOrDefault();
            // An unknown model gives a null cost rather than 0.
            if (price.Model == null) return null;
            // Cached tokens are clamped to the range 0 to inputTokens, and negative counts are
            // treated as 0, so no token is billed at both rates.
            long cached = Math.Clamp(cachedInputTokens, 0, Math.Max(0, inputTokens));
            // For example, gpt-4o-mini with 1,000,000 input tokens (200,000 of them cached) and
            // 100,000 output tokens costs (800,000×0.15 + 200,000×0.075 + 100,000×0.60) /
            // 1,000,000 = 0.195 USD, rounded to 8 decimals.
            return decimal.Round(((Math.Max(0, inputTokens) - cached) * price.Input + cached * price.Cached
                + Math.Max(0, outputTokens) * price.Output) / 1_000_000m, 8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns the first listed property found on an object element. A non-object, including
        /// the default element, gives default, whose ValueKind is Undefined.
        /// </summary>
        private static JsonElement Details(JsonElement usage, params string[] names)
        {
            foreach (var name in names)
                if (usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty(name, out var value)) return value;
            return default;
        }

        /// <summary>
        /// A number that has a fraction or does not fit in a long also yields 0, because
        /// TryGetInt64 fails.
        /// </summary>
        private static long Count(JsonElement usage, params string[] names) =>
            Details(usage, names) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var n) ? n : 0;

        /// <summary>
        /// Blank text becomes null; other text is trimmed and cut to its first 100 characters.
        /// </summary>
        private static string? Truncate(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim().Length <= 100 ? value.Trim() : value.Trim()[..100];
    }
}
