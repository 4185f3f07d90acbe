using LandeLor.Authenticator;
using LandeLor.Services;

namespace LandeLor.Configurations
{
    /// <summary>
    /// The daily work that the services do per unit (date-field alerts, expired online-form
    /// drafts), run as one recurring job for every unit the directory has at that time.
    /// </summary>
    public sealed class DailyUnitJobs(IDmsAuthDirectory directory, ExtraFieldsService extraFields, OnlineFormsService onlineForms)
    {
        public async Task RunAsync()
        {
            foreach (var unit in await directory.GetUnitsAsync())
            {
                await extraFields.ProcessDailyAlertsAsync(unit.Id);
                // An empty base URL: the configured one is used.
                await onlineForms.CleanupExpiredFormsAsync(unit.Id, "");
            }
        }
    }
}
