/*
 * Maps entity types onto PostgreSQL views and relations for directory and auth data, and registers
 * that context with the services that use it. OnModelCreating holds all of the mapping: keys,
 * relation names, explicit column names and navigations whose foreign keys never cascade.
 * AddDmsAuthViews picks a connection string, with a fallback key, and registers the context per
 * scope. It also registers a scoped directory service over that context and a named HttpClient
 * whose requests pass through a transient handler.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using LandeLor.Services;

namespace LandeLor.Authenticator;

/// <summary>
/// No DbSet properties are declared, so the entity types exist in the model only because
/// OnModelCreating registers them.
/// </summary>
public sealed class DmsAuthViewsContext : DbContext
{
    /// <summary>
    /// AddDbContext below supplies these options, carrying the Npgsql connection.
    /// </summary>
    public DmsAuthViewsContext(DbContextOptions<DmsAuthViewsContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<OnlineFormTaxCredential>(entity =>
        {
            entity.HasKey(x => x.Id);
            // ToView tells EF Core the entity is backed by a view, so migrations do not try to
            // create it.
            entity.ToView("dms_auth_taxcredentials_view");
        });

        builder.Entity<DirectoryPerson>(entity =>
        {
            entity.HasKey(x => x.Id);
            // Unlike the ToView entities, this one is mapped with ToTable, and ValueGeneratedOnAdd
            // expects the database to supply Id when a row is inserted.
            entity.ToTable("dms_auth_persons_view");
            entity.Property(x => x.Id).ValueGeneratedOnAdd();
        });

        builder.Entity<DirectoryCompany>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToTable("dms_auth_companies_view");
            entity.Property(x => x.Id).ValueGeneratedOnAdd();
            // Npgsql quotes identifiers, so without these names EF Core would query "Cif" and
            // "Nirc" with their capitals, and PostgreSQL would not match them to the lowercase
            // columns.
            entity.Property(x => x.Cif).HasColumnName("cif");
            entity.Property(x => x.Nirc).HasColumnName("nirc");
        });

        builder.Entity<DirectoryCompanyContactPerson>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToTable("dms_auth_companycontactpeople_view");
            entity.Property(x => x.Id).ValueGeneratedOnAdd();
            // WithMany() has no inverse navigation on the person side, and NoAction keeps EF Core
            // from cascading a delete through this link.
            entity.HasOne(x => x.Person).WithMany()
                .HasForeignKey(x => x.PersonId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryCompanyLocation>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToTable("dms_auth_companylocations_view");
            entity.Property(x => x.Id).ValueGeneratedOnAdd();
            entity.HasOne(x => x.Address).WithMany()
                .HasForeignKey(x => x.AddressId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryAddress>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToTable("dms_auth_addresses_view");
            entity.Property(x => x.Id).ValueGeneratedOnAdd();
        });

        builder.Entity<DirectoryUnit>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_units_view");
            // ValueGeneratedNever means Id is taken as read from the view and never expected from
            // the database on insert.
            entity.Property(x => x.Id).ValueGeneratedNever();
            entity.HasOne(x => x.Company).WithMany()
                .HasForeignKey(x => x.CompanyId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryUser>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_users_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
            entity.HasOne(x => x.Person).WithMany()
                .HasForeignKey(x => x.PersonId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryUserDepartment>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_userdepartments_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
            entity.HasOne(x => x.User).WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.NoAction);
            // A second, separate relationship on the same entity, so a row links one user to one
            // department.
            entity.HasOne(x => x.Department).WithMany()
                .HasForeignKey(x => x.DepartmentId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryUserGroup>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_usergroups_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
            entity.HasOne(x => x.User).WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryDepartment>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_departments_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
        });

        builder.Entity<DirectoryGroup>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_groups_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
        });

        builder.Entity<DirectoryClientsOld>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_clientsolds_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
            entity.HasOne(x => x.Person).WithMany()
                .HasForeignKey(x => x.PersonId)
                .OnDelete(DeleteBehavior.NoAction);
            entity.HasOne(x => x.Company).WithMany()
                .HasForeignKey(x => x.CompanyId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        builder.Entity<DirectoryCommunBuilding>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_communbuildings_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
            // Lowercase column name for the same quoting reason as cif above.
            entity.Property(x => x.Cf).HasColumnName("cf");
        });

        builder.Entity<DirectoryNetopiaPayment>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.ToView("dms_auth_netopiapayments_view");
            entity.Property(x => x.Id).ValueGeneratedNever();
        });
    }
}

public static class DmsAuthViewsServiceCollectionExtensions
{
    /// <summary>
    /// Looks up the connection string under its first key, wires the context and the HTTP pipeline,
    /// and returns the same collection for chaining.
    /// </summary>
    public static IServiceCollection AddDmsAuthViews(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration["DB_PGSQL_SYVITEC_CONNECTION_STRING"];
        // An empty or whitespace value under the first key counts as missing, so the AppSettings
        // key is used.
        if (string.IsNullOrWhiteSpace(connectionString))
            connectionString = configuration["AppSettings:ConnectionStringDocumentManagementPG"];

        // The two Scoped arguments set the lifetimes of the context and of its options, so each
        // scope gets one context.
        services.AddDbContext<DmsAuthViewsContext>(
            options => options.UseNpgsql(connectionString),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // Being scoped, the directory receives the same context instance as other services in that
        // scope.
        services.AddScoped<IDmsAuthDirectory, DmsAuthDirectory>();
        // IHttpClientFactory needs message handlers registered as transient, because it builds a
        // new handler chain each time it creates a pipeline.
        services.AddTransient<DmsAuthClientHandler>();
        // Clients asked for by this name send their requests through DmsAuthClientHandler.
        services.AddHttpClient("PelvavioAuthServiceClient")
            .AddHttpMessageHandler<DmsAuthClientHandler>();

        return services;
    }
}
