/*
 * Entity classes for NVRs and cameras that belong to a unit, Save variants that add a plaintext
 * Password input, and an EF Core context that maps both entities to PostgreSQL tables. Stored
 * passwords live only in PasswordEncrypted, which JSON serialization skips, so clients see just
 * the computed HasPassword flag. A camera may point at an NVR through NvrId, and the composite key
 * mapping ties that link to the camera's own UnitId.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;

namespace IxroNex.Models.ProblemReporting;

public class ProblemReportNvr
{
    public int Id { get; set; }
    /// <summary>
    /// UnitId is hidden from JSON, so a request body can neither read nor set the owning unit.
    /// </summary>
    [JsonIgnore] public int UnitId { get; set; }
    [Required, MaxLength(200)] public string Name { get; set; } = "";
    [MaxLength(1000)] public string? Description { get; set; }
    [Required, MaxLength(253)] public string Host { get; set; } = "";
    [Range(1, 65535)] public int SdkPort { get; set; } = 8000;
    [Range(1, 65535)] public int HttpPort { get; set; } = 80;
    [Range(1, 65535)] public int RtspPort { get; set; } = 554;
    [Required, MaxLength(200)] public string UserName { get; set; } = "";
    [JsonIgnore] public string PasswordEncrypted { get; set; } = "";
    [MaxLength(200)] public string? Model { get; set; }
    public bool UseHttps { get; set; }
    [Required, MaxLength(100)] public string TimeZoneId { get; set; } = "Europe/Bucharest";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Computed from the stored ciphertext; the context ignores it, so it has no column.
    /// </summary>
    public bool HasPassword => !string.IsNullOrEmpty(PasswordEncrypted);
}
public class SaveProblemReportNvr : ProblemReportNvr
{
    [MaxLength(1000)] public string? Password { get; set; }
}
public class ProblemReportCamera
{
    public int Id { get; set; }
    [JsonIgnore] public int UnitId { get; set; }
    public int? NvrId { get; set; }
    [MaxLength(200)] public string? NvrChannelName { get; set; }
    [Required, MaxLength(200)] public string Name { get; set; } = "";
    [MaxLength(200)] public string? Model { get; set; }
    [MaxLength(255)] public string? Host { get; set; }
    [Range(1, 65535)] public int? RtspPort { get; set; }
    [MaxLength(2000)] public string? RtspPath { get; set; }
    [MaxLength(200)] public string? UserName { get; set; }
    [JsonIgnore] public string? PasswordEncrypted { get; set; }
    [Range(1, 9999)] public int Channel { get; set; } = 1;
    [Range(1, 2)] public int Stream { get; set; } = 1;
    [MaxLength(1000)] public string? Location { get; set; }
    [Range(-90, 90)] public double? Latitude { get; set; }
    [Range(-180, 180)] public double? Longitude { get; set; }
    public bool IsActive { get; set; } = true;
    public bool? IsOnline { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public bool HasPassword => !string.IsNullOrEmpty(PasswordEncrypted);
}
public class SaveProblemReportCamera : ProblemReportCamera
{
    [MaxLength(1000)] public string? Password { get; set; }
}

public sealed class ProblemReportingCameraContext : DbContext
{
    /// <summary>
    /// Reuses the connection object of db.Instance instead of a connection string, so this context
    /// runs on the same connection as that context.
    /// </summary>
    public ProblemReportingCameraContext(IApplicationDbContext db)
        : this(new DbContextOptionsBuilder<ProblemReportingCameraContext>().UseNpgsql(db.Instance.Database.GetDbConnection()).Options) { }
    public ProblemReportingCameraContext(DbContextOptions<ProblemReportingCameraContext> options) : base(options) { }

    public DbSet<ProblemReportNvr> Nvrs => Set<ProblemReportNvr>();
    public DbSet<ProblemReportCamera> Cameras => Set<ProblemReportCamera>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProblemReportNvr>(e =>
        {
            e.ToTable("dms.ProblemReportNvr");
            e.Ignore(x => x.HasPassword);
            // The (Id, UnitId) alternate key exists so that cameras can reference an NVR together
            // with its unit.
            e.HasAlternateKey(x => new { x.Id, x.UnitId });
        });
        modelBuilder.Entity<ProblemReportCamera>(e =>
        {
            e.ToTable("dms.ProblemReportCamera");
            e.Ignore(x => x.HasPassword);
            e.Property(x => x.LastSyncAt).HasColumnType("timestamp with time zone");
            // Allows at most one camera per NVR channel. In PostgreSQL, rows with a null NvrId do
            // not collide, so cameras without an NVR may repeat a channel number.
            e.HasIndex(x => new { x.NvrId, x.Channel }).IsUnique();
            // The composite foreign key (NvrId, UnitId) only matches an NVR of the same unit, and
            // Restrict blocks deleting an NVR while cameras still reference it.
            e.HasOne<ProblemReportNvr>()
             .WithMany().HasForeignKey(x => new { x.NvrId, x.UnitId })
             .HasPrincipalKey(x => new { x.Id, x.UnitId })
             .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
