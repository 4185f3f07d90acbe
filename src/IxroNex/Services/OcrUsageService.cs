/*
 * Records the page count and US-dollar cost of one OCR call as a usage row. The row is saved
 * through a database context taken from its own service scope. Invalid input is dropped silently,
 * and any failure while saving is logged as a warning instead of reaching the caller.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ContextModels = SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using LandeLor.Services;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    public sealed class OcrUsageService : IOcrUsageService
    {
        // Use a scope instead of injecting the scoped DB context directly.
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<OcrUsageService> _logger;
        public OcrUsageService(IServiceScopeFactory scopeFactory, ILogger<OcrUsageService> logger)
        { _scopeFactory = scopeFactory; _logger = logger; }
        public async Task RecordAsync(int unitId, int? userId, string model, string operation,
            long pageCount, decimal pricePer1000PagesUsd, CancellationToken cancellationToken = default)
        {
            // Non-positive unit ids or page counts write nothing, and a negative price is stored
            // as zero.
            if (unitId <= 0 || pageCount <= 0) return;
            decimal safePrice = Math.Max(0m, pricePer1000PagesUsd);
            // Example: 2500 pages at 1.5 per 1000 gives 2500 × 1.5 / 1000 = 3.75, kept to eight
            // decimal places with halves rounded away from zero.
            decimal cost = decimal.Round(pageCount * safePrice / 1000m, 8, MidpointRounding.AwayFromZero);
            var row = new ContextModels.DmsOcrUsage
            {
                UnitId = unitId,
                UserId = userId > 0 ? userId : null,
                Model = Truncate(model, 100) ?? "prebuilt-read",
                Operation = Truncate(operation, 100),
                PageCount = pageCount,
                PricePer1000PagesUsd = safePrice,
                CostUsd = cost,
                CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified)
            };
            // OCR usage must never undo a successful extraction.  Keep the recorder independent
            // from the request-scoped DbContext used by the controller.
            try
            {
                // The scope is disposed when the method leaves, so the context it supplies lives
                // only for this save.
                await using var scope = _scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<SyviTecDB.Models.IApplicationDbContext>();
                db.DmsOcrUsages.Add(row);
                await db.Instance.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Azure OCR usage could not be recorded for unit {UnitId} and operation {Operation}.", unitId, operation);
            }
        }
        /// <summary>
        /// Returns null for null or blank input, otherwise the trimmed text cut to at most
        /// maxLength characters.
        /// </summary>
        private static string? Truncate(string? value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var trimmed = value.Trim();
            return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
        }
    }
}
