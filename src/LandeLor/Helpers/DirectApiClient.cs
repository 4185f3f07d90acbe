using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>A module a unit has switched on or off (e.g. "SendEmailOnStepEntered").</summary>
    public partial class DmsModuleSetup
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? CodeName { get; set; }
        public StatusEnum Status { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial class ApplicationDbContext
    {
        public DbSet<DmsModuleSetup> DmsModuleSetups { get; set; }
    }
}

namespace LandeLor.Helpers
{
    /// <summary>Names of the databases a DirectApiClient opens.</summary>
    public static class DirectApiClientName
    {
        public const string PELVAVIOKronosysDMS = "PELVAVIOKronosysDMS";
    }

    /// <summary>Scopes of a root step group; a SQL group gets its assignees from a query.</summary>
    public static class DmsRootGroupScopeEnum
    {
        public const string SQL = "SQL";
    }

    /// <summary>
    /// A context of its own on the DMS database, opened outside the request's services (for
    /// background notices): the connection string comes from the same settings as the start.
    /// SetDB loads the unit's module setups.
    /// </summary>
    public sealed class DirectApiClient : IDbContext
    {
        public DirectApiClient(string name)
        {
            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true).AddEnvironmentVariables().Build();
            var connectionString = configuration["DB_PGSQL_SYVITEC_CONNECTION_STRING"];
            if (string.IsNullOrWhiteSpace(connectionString))
                connectionString = configuration["AppSettings:ConnectionStringDocumentManagementPG"];
            Name = name;
            Context = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(connectionString).Options);
        }

        public string Name { get; }
        public ApplicationDbContext Context { get; }
        public DbContext Instance => Context;
        public List<DmsModuleSetup> ModuleSetups { get; private set; } = new();

        public async Task SetDB(int unitId) =>
            ModuleSetups = await Context.DmsModuleSetups.AsNoTracking().Where(m => m.UnitId == unitId).ToListAsync();
    }

    /// <summary>An e-mail the step-entered notice schedules (DmsNotification.ScheduleEmailJobAsync).</summary>
    public class EmailJobPayload
    {
        public int UnitId { get; set; }
        public string? NotificationCode { get; set; }
        public string? EntityName { get; set; }
        public int StepId { get; set; }
        public int FileFolderId { get; set; }
        public string? Subject { get; set; }
        public string? BodyHtml { get; set; }
        public string? BodyAssignedHtml { get; set; }
        public IEnumerable<object>? Recipients { get; set; }
        public List<int>? CcEmails { get; set; }
        public List<string>? ExtraCcEmails { get; set; }
        public int? ActionUserId { get; set; }
        public bool SkipIfLastTriggerDateNotNull { get; set; }
        public bool UseBbox { get; set; }
        public List<int>? BboxCategoryIds { get; set; }
        public bool UseRegistratura { get; set; }
        public int RegistraturaFirstFileFolderId { get; set; }
    }
}
