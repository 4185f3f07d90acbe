using Microsoft.EntityFrameworkCore;

namespace SyviTecDB.Models
{
    /// <summary>The one context the code reaches through <see cref="IDbContext.Instance"/>.</summary>
    public interface IDbContext
    {
        DbContext Instance { get; }
    }

    /// <summary>The DbSets the services read and write.</summary>
    public interface IApplicationDbContext : IDbContext
    {
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public class ApplicationDbContext : DbContext, IApplicationDbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbContext Instance => this;
    }
}
