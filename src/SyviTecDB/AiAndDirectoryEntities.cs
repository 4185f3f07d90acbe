/*
 * Maps the AI import, AI settings, usage accounting and directory entities as EF Core entities. It
 * exposes a set for each through IApplicationDbContext and ApplicationDbContext. An import job
 * owns its files, and each file owns its extracted field rows; both links are explicit foreign
 * keys paired with inverse navigations. The usage rows and unit settings carry only unit and user
 * ids. The directory classes take their ids from the directory rather than from database
 * generation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>A batch AI import started by a user: the prompt, its state and when it finished.</summary>
    public partial class DmsAiimportJob
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int UserId { get; set; }
        public string? Prompt { get; set; }
        /// <summary>
        /// A new job starts as "Pending" unless its creator sets another status. The file counters
        /// stay null until they are written.
        /// </summary>
        public string Status { get; set; } = "Pending";
        public DateTime CreatedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string? ErrorMessage { get; set; }
        public int? TotalFiles { get; set; }
        public int? ProcessedFiles { get; set; }
        public int? SucceededFiles { get; set; }
        public int? FailedFiles { get; set; }

        /// <summary>
        /// InverseProperty pairs this collection with DmsAiimportFile.Job, so the two navigations
        /// form a single relationship keyed by JobId.
        /// </summary>
        [InverseProperty(nameof(DmsAiimportFile.Job))]
        public ICollection<DmsAiimportFile> DmsAiimportFiles { get; set; } = new List<DmsAiimportFile>();
    }

    /// <summary>One file of an AI import job, with the category picked for it and the DMS entry it became.</summary>
    public partial class DmsAiimportFile
    {
        public int Id { get; set; }
        /// <summary>
        /// JobId is non-nullable, so each file must belong to a job and the relationship is
        /// required.
        /// </summary>
        public int JobId { get; set; }
        public string? OriginalFileName { get; set; }
        public long? OriginalFileSize { get; set; }
        public string? ContentType { get; set; }
        public string? DmsfileName { get; set; }
        /// <summary>
        /// Each file keeps its own status, starting as "Pending", separately from the status of its
        /// job.
        /// </summary>
        public string Status { get; set; } = "Pending";
        public string? ErrorMessage { get; set; }
        public string? ExtractedText { get; set; }
        public int? CategoryId { get; set; }
        public string? DetectedCategoryName { get; set; }
        public int? FileFolderId { get; set; }
        public DateTime? CreatedAt { get; set; }

        [ForeignKey(nameof(JobId))]
        [InverseProperty(nameof(DmsAiimportJob.DmsAiimportFiles))]
        public DmsAiimportJob? Job { get; set; }

        [InverseProperty(nameof(DmsAiimportFileMetadatum.ImportFile))]
        public ICollection<DmsAiimportFileMetadatum> DmsAiimportFileMetadata { get; set; } = new List<DmsAiimportFileMetadatum>();
    }

    /// <summary>Audit row: one field value the AI extracted for an import file.</summary>
    public partial class DmsAiimportFileMetadatum
    {
        public int Id { get; set; }
        /// <summary>
        /// ImportFileId is the foreign key. UnitId and JobId are plain copies with no relationship,
        /// so these rows can be filtered by unit or job without joining through the file.
        /// </summary>
        public int ImportFileId { get; set; }
        public int? UnitId { get; set; }
        public int? JobId { get; set; }
        public string? FieldName { get; set; }
        public string? FieldType { get; set; }
        public string? RawValue { get; set; }
        public decimal? Confidence { get; set; }
        /// <summary>
        /// Obligatoire is a nullable flag stored as given.
        /// </summary>
        public bool? Obligatoire { get; set; }

        [ForeignKey(nameof(ImportFileId))]
        [InverseProperty(nameof(DmsAiimportFile.DmsAiimportFileMetadata))]
        public DmsAiimportFile? ImportFile { get; set; }
    }

    /// <summary>A unit's OpenAI and Azure OCR settings; keys are stored encrypted.</summary>
    [Index(nameof(UnitId), IsUnique = true)]
    public partial class DmsUnitAiSetting
    {
        public int Id { get; set; }
        /// <summary>
        /// The unique index on UnitId allows one settings row per unit, so a second insert for the
        /// same unit fails at the database.
        /// </summary>
        public int UnitId { get; set; }
        /// <summary>
        /// A new settings object starts with the chatbot assistant on. Rows read from the database
        /// take the stored value instead.
        /// </summary>
        public bool ChatbotAssistantEnabled { get; set; } = true;
        public bool OpenAiEnabled { get; set; }
        /// <summary>
        /// The key columns hold the encrypted text of the keys, not keys that can be sent as read.
        /// </summary>
        public string? OpenAiApiKeyEncrypted { get; set; }
        public string? OpenAiModel { get; set; }
        public bool AzureOcrEnabled { get; set; }
        public string? AzureOcrEndpoint { get; set; }
        public string? AzureOcrKeyEncrypted { get; set; }
        public bool AzureOcrUseOcr { get; set; }
        /// <summary>
        /// New settings start at 1.5 USD per 1,000 pages. The decimal type keeps the price exact,
        /// without binary rounding.
        /// </summary>
        public decimal AzureOcrPricePer1000PagesUsd { get; set; } = 1.5m;
        public DateTime CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int? UpdatedByUserId { get; set; }
    }

    /// <summary>One OCR call: pages read and its cost in USD at the price of that moment.</summary>
    public partial class DmsOcrUsage
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// MaxLength(100) sizes these columns to 100 characters when EF Core creates the schema. EF
        /// Core does not check the limit on save, so a longer value fails at the database. The same
        /// limit applies to the three text columns of DmsAiUsage.
        /// </summary>
        [MaxLength(100)]
        public string Model { get; set; } = "prebuilt-read";
        [MaxLength(100)]
        public string? Operation { get; set; }
        public long PageCount { get; set; }
        /// <summary>
        /// The price is stored on each usage row itself, so later changes to a unit's price leave
        /// recorded rows unchanged.
        /// </summary>
        public decimal PricePer1000PagesUsd { get; set; }
        public decimal CostUsd { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>One AI (chat completion) call: tokens used and its cost in USD (IAiUsageService).</summary>
    public partial class DmsAiUsage
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? UserId { get; set; }
        [MaxLength(100)]
        public string? Model { get; set; }
        [MaxLength(100)]
        public string? ResponseModel { get; set; }
        [MaxLength(100)]
        public string? Operation { get; set; }
        /// <summary>
        /// The four token counts are independent long columns. TotalTokens is stored as given, not
        /// computed from the others here.
        /// </summary>
        public long InputTokens { get; set; }
        public long CachedInputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long TotalTokens { get; set; }
        /// <summary>
        /// CostUsd is nullable, unlike in DmsOcrUsage, so a call can be recorded without a cost.
        /// </summary>
        public decimal? CostUsd { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public partial class DmsUnit
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int? Active { get; set; }
        public string? IntegrationToken { get; set; }
    }

    /// <summary>A special feature (e.g. extra fields with alerts) switched on for a unit.</summary>
    public partial class DmsUnitActivatedSpecialFeature
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public string? FeatureName { get; set; }
        public bool IsEnabled { get; set; }
    }

    public partial class DmsUser
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// AdminType and Activated are nullable, so code reading them must handle null.
        /// </summary>
        public int? AdminType { get; set; }
        public bool? Activated { get; set; }
        /// <summary>Departments the user belongs to (a PostgreSQL integer array).</summary>
        public List<int> DmsDepartmentIds { get; set; } = new List<int>();
    }

    public partial class DmsUserAdmin
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int? UnitId { get; set; }
    }

    public partial class DmsDepartment
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? EmailAddress { get; set; }
        /// <summary>
        /// ParentId is a plain nullable id with no navigation, so departments form a tree only
        /// through queries on this column.
        /// </summary>
        public int? ParentId { get; set; }
    }

    /// <summary>Directory users of the main database (a view there; its ids come from the directory).</summary>
    public partial class UsersView
    {
        /// <summary>
        /// The directory supplies these ids, so DatabaseGenerated None makes EF Core send Id on
        /// insert instead of waiting for the database to generate it. The key is typed int?, but a
        /// tracked row still needs a non-null Id.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int? Id { get; set; }
        public int? UnitId { get; set; }
        public int? PersonId { get; set; }
        public string? UserName { get; set; }
        public string? EmailAddress { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsAdmin { get; set; }
        public bool? IsSuperAdmin { get; set; }
    }

    /// <summary>Directory persons of the main database.</summary>
    public partial class PersonsView
    {
        /// <summary>
        /// The same key rule applies here: the Id comes from the directory and must be set before a
        /// row is added.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int? Id { get; set; }
        public int? UnitId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? PersonalIdentificationNumber { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
    }

    /// <summary>Directory departments of the main database.</summary>
    public partial class DepartmentsView
    {
        /// <summary>
        /// The same key rule applies: the directory supplies the Id.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int? Id { get; set; }
        public int? UnitId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? EmailAddress { get; set; }
    }

    /// <summary>Directory groups of the main database.</summary>
    public partial class GroupsView
    {
        /// <summary>
        /// The same key rule applies: the directory supplies the Id.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int? Id { get; set; }
        public int? UnitId { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>Languages known to the directory.</summary>
    public partial class LanguagesView
    {
        /// <summary>
        /// LanguagesView has no UnitId, so its rows are not tied to any unit.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int? Id { get; set; }
        public string? NativeName { get; set; }
        public string? Symbol { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// Services that take IApplicationDbContext reach these tables only through the sets listed
        /// here.
        /// </summary>
        DbSet<DmsAiimportJob> DmsAiimportJobs { get; set; }
        DbSet<DmsAiimportFile> DmsAiimportFiles { get; set; }
        DbSet<DmsAiimportFileMetadatum> DmsAiimportFileMetadata { get; set; }
        DbSet<DmsUnitAiSetting> DmsUnitAiSettings { get; set; }
        DbSet<DmsOcrUsage> DmsOcrUsages { get; set; }
        DbSet<DmsAiUsage> DmsAiUsages { get; set; }
        DbSet<DmsUnit> DmsUnits { get; set; }
        DbSet<DmsUnitActivatedSpecialFeature> DmsUnitActivatedSpecialFeatures { get; set; }
        DbSet<DmsUser> DmsUsers { get; set; }
        DbSet<DmsUserAdmin> DmsUserAdmins { get; set; }
        DbSet<DmsDepartment> DmsDepartments { get; set; }
        DbSet<UsersView> UsersViews { get; set; }
        DbSet<PersonsView> PersonsViews { get; set; }
        DbSet<DepartmentsView> DepartmentsViews { get; set; }
        DbSet<GroupsView> GroupsViews { get; set; }
        DbSet<LanguagesView> LanguagesViews { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// Each public set implements the same-named interface member above and adds its entity
        /// type to the EF Core model.
        /// </summary>
        public DbSet<DmsAiimportJob> DmsAiimportJobs { get; set; }
        public DbSet<DmsAiimportFile> DmsAiimportFiles { get; set; }
        public DbSet<DmsAiimportFileMetadatum> DmsAiimportFileMetadata { get; set; }
        public DbSet<DmsUnitAiSetting> DmsUnitAiSettings { get; set; }
        public DbSet<DmsOcrUsage> DmsOcrUsages { get; set; }
        public DbSet<DmsAiUsage> DmsAiUsages { get; set; }
        public DbSet<DmsUnit> DmsUnits { get; set; }
        public DbSet<DmsUnitActivatedSpecialFeature> DmsUnitActivatedSpecialFeatures { get; set; }
        public DbSet<DmsUser> DmsUsers { get; set; }
        public DbSet<DmsUserAdmin> DmsUserAdmins { get; set; }
        public DbSet<DmsDepartment> DmsDepartments { get; set; }
        public DbSet<UsersView> UsersViews { get; set; }
        public DbSet<PersonsView> PersonsViews { get; set; }
        public DbSet<DepartmentsView> DepartmentsViews { get; set; }
        public DbSet<GroupsView> GroupsViews { get; set; }
        public DbSet<LanguagesView> LanguagesViews { get; set; }
    }
}
