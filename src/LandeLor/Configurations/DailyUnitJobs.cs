using LandeLor.Authenticator;
using LandeLor.Services;

namespace LandeLor.Configurations
{
    /// <summary>
    /// The daily work that the services do per unit (date-field alerts, expired online-form
    /// drafts), run as one recurring job for every unit the directory has at that time.
    /// </summary>
    public sealed class DailyUnitJobs(IDmsAuthDirectory directory, IServiceScopeFactory scopes)
    {
        public async Task RunAsync()
        {
            foreach (var unit in await directory.GetUnitsAsync())
            {
                // Each unit has its own scope (and DbContext): what one unit's work leaves tracked,
                // such as a refused cleanup-run row, is not saved again with the next unit's.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<ExtraFieldsService>().ProcessDailyAlertsAsync(unit.Id);
                // An empty base URL: the configured one is used.
                await scope.ServiceProvider.GetRequiredService<OnlineFormsService>().CleanupExpiredFormsAsync(unit.Id, "");
            }
        }
    }
}
