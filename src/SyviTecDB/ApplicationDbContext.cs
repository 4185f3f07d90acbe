/*
 * Declares the EF Core context and the interfaces through which services reach it. IDbContext
 * hands out the underlying DbContext, and IApplicationDbContext adds SaveChangesAsync. Each area's
 * entity file extends both partials with its DbSets, and OnModelCreating runs one configuration
 * step per area in a fixed order.
 */
using Microsoft.EntityFrameworkCore;

namespace SyviTecDB.Models
{
    /// <summary>The one context the code reaches through <see cref="IDbContext.Instance"/>.</summary>
    public interface IDbContext
    {
        DbContext Instance { get; }
    }

    /// <summary>The DbSets the services read and write; each area's entity file adds its sets.</summary>
    public partial interface IApplicationDbContext : IDbContext
    {
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public partial class ApplicationDbContext : DbContext, IApplicationDbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Returns the context itself, so code that holds only the interface can still reach
        /// DbContext members such as Database or Entry.
        /// </summary>
        public DbContext Instance => this;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            ConfigureFiles(modelBuilder);
            ConfigureWorkflowTemplates(modelBuilder);
            ConfigureWorkflowRuns(modelBuilder);
            ConfigureCategories(modelBuilder);
            ConfigureAi(modelBuilder);
            ConfigureAnnouncementsReports(modelBuilder);
            ConfigureDirectory(modelBuilder);
        }

        /// <summary>
        /// A partial method with no body anywhere is legal, and calling it does nothing.
        /// </summary>
        partial void ConfigureFiles(ModelBuilder modelBuilder);
        partial void ConfigureWorkflowTemplates(ModelBuilder modelBuilder);
        partial void ConfigureWorkflowRuns(ModelBuilder modelBuilder);
        partial void ConfigureCategories(ModelBuilder modelBuilder);
        partial void ConfigureAi(ModelBuilder modelBuilder);
        partial void ConfigureAnnouncementsReports(ModelBuilder modelBuilder);
        partial void ConfigureDirectory(ModelBuilder modelBuilder);
    }
}
