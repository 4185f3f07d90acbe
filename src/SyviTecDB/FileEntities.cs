/*
 * Defines the document store's entities and their DbSets, on both IApplicationDbContext and
 * ApplicationDbContext. DmsFilesFolder is the hub: it holds an entry's own fields and its
 * navigations, and most other types point back at it by FileFolderId. ConfigureFiles adds two
 * relationship rules that the attributes do not express, and it binds two keyless read models to
 * raw SQL over dms_files_folder and DmsFiles. The only logic here is NameFolderAsync, which reads
 * one entry's name through IDbContext.Instance and falls back to a placeholder when no name is
 * found.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>
    /// A file or folder entry of a unit's document tree. A file keeps one entry per version
    /// (IsCurrentVersion marks the newest); the stored file itself is <see cref="File"/>.
    /// </summary>
    [Table("dms_files_folder")] // named so by the raw SQL of RegistrationService.ScannedFiles (file_folder_id = ParentId)
    public partial class DmsFilesFolder
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// The property keeps the name ParentId in LINQ while the column is file_folder_id; a null
        /// value means the entry has no parent row.
        /// </summary>
        [Column("file_folder_id")]
        public int? ParentId { get; set; }
        public int? UnitId { get; set; }
        public int? UserId { get; set; }
        public int? CategoryId { get; set; }
        /// <summary>
        /// Entries with a null FileId are left out of DmsFilesFolderFile and out of the entry half
        /// of DmsFileInfoCategory.
        /// </summary>
        public int? FileId { get; set; }
        public bool? IsFolder { get; set; }
        public bool? IsPublic { get; set; }
        /// <summary>
        /// Nullable, so a filter for current entries has to test == true, and rows holding NULL
        /// then do not match.
        /// </summary>
        public bool? IsCurrentVersion { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? LastWriteTime { get; set; }
        public DateTime? DeletedDate { get; set; }
        public int? DeletedByUserId { get; set; }
        public string? FilePath { get; set; }

        public string? ProtocolNumber { get; set; }
        public DateTime? ProtocolDate { get; set; }
        public string? ImportantInformations { get; set; }
        public int? AddByUserId { get; set; }
        public int? TargetUnitId { get; set; }
        /// <summary>
        /// A plain bool, so a new entry starts with false.
        /// </summary>
        public bool NeedOCR { get; set; }
        public string? OutgoingNumber { get; set; }
        public DateTime? Deadline { get; set; }
        public string? Indications { get; set; }
        public string? Observations { get; set; }
        public string? Subject { get; set; }
        public string? RegisterNumber { get; set; }
        public bool? IsClosed { get; set; }
        public DateTime? CompletionDate { get; set; }
        public int? JournalBulletinId { get; set; }

        public int? PreviousFileFolderId { get; set; }
        public int? HeadFileFolderId { get; set; }
        public int? FlowTemplateId { get; set; }
        public int? StepGroupId { get; set; }
        public int? FileVersionId { get; set; }
        public int? CurrentFileStepId { get; set; }
        public string? Status { get; set; } = "1";
        public string? Stage { get; set; }
        public string? InitiatorTask { get; set; }
        public string? InitiatorTaskType { get; set; }
        public DateTime? InitiatorTaskAssignedTaskAt { get; set; }
        public string? CurrentInitiatorTask { get; set; }
        public string? CurrentInitiatorTaskType { get; set; }
        public DateTime? CurrentInitiatorTaskAssignedTaskAt { get; set; }
        public string? CurrentPelvavioTeSystemUserAdmins { get; set; }

        // A new entry is active, displayed and of status "1" (what the category grid selects), whoever writes it.
        public int? Active { get; set; } = 1;
        public int? Display { get; set; } = 1;
        public int? EmployeeIdCreate { get; set; }
        /// <summary>
        /// A plain bool that defaults to false on a new entry, and it is set independently of
        /// DeletedDate and DeletedByUserId.
        /// </summary>
        public bool IsInTrash { get; set; }
        public int? DmsDocumentTypeId { get; set; }
        public string? AssignedPersonsModifieds { get; set; }
        public string? Memo { get; set; }
        /// <summary>
        /// NotMapped, so EF Core neither stores nor loads it. It is 0 on every loaded entity until
        /// code sets it, and it cannot be used inside a query that is translated to SQL.
        /// </summary>
        [NotMapped]
        public int IsPending { get; set; }
        /// <summary>
        /// Like IsPending, this is filled in memory only and is null after a load.
        /// </summary>
        [NotMapped]
        public string? FileRemittances { get; set; }

        public virtual DmsCategory? Category { get; set; }
        public virtual DmsFile? File { get; set; }
        public virtual DmsFileJournalBulletin? JournalBulletin { get; set; }
        public virtual DmsDocumentType? DmsDocumentType { get; set; }

        /// <summary>
        /// DmsFileTag.FileFolders is the other side of this collection, and EF Core treats the pair
        /// as a many-to-many whose link rows sit in a join table of its own.
        /// </summary>
        public virtual ICollection<DmsFileTag> Tags { get; set; } = new List<DmsFileTag>();
        public virtual ICollection<DmsFilesFolderPerson> People { get; set; } = new List<DmsFilesFolderPerson>();
        /// <summary>
        /// InverseProperty pairs this collection with DmsExtraFieldValue.FileFolder, so both
        /// navigations describe one relationship.
        /// </summary>
        [InverseProperty(nameof(DmsExtraFieldValue.FileFolder))]
        public virtual ICollection<DmsExtraFieldValue> DmsExtraFieldValues { get; set; } = new List<DmsExtraFieldValue>();
        /// <summary>
        /// Pairs with DmsFilesStep.FileFolder, which is required because DmsFilesStep.FileFolderId
        /// is a non-nullable int.
        /// </summary>
        [InverseProperty(nameof(DmsFilesStep.FileFolder))]
        public virtual ICollection<DmsFilesStep> DmsFilesSteps { get; set; } = new List<DmsFilesStep>();
        /// <summary>
        /// Pairs with DmsStepGroup.FileFolder, the navigation that DmsActStepGroup.GetAsync follows
        /// for its unit check.
        /// </summary>
        [InverseProperty(nameof(DmsStepGroup.FileFolder))]
        public virtual ICollection<DmsStepGroup> StepGroups { get; set; } = new List<DmsStepGroup>();
        /// <summary>
        /// The pairing is declared from the other side, by the InverseProperty on
        /// DmsPELVAVIOTeSystemHistory.FileFolder.
        /// </summary>
        public virtual ICollection<DmsPELVAVIOTeSystemHistory> PELVAVIOTeSystemHistories { get; set; } = new List<DmsPELVAVIOTeSystemHistory>();
        /// <summary>
        /// Configured in ConfigureFiles with SetNull, so deleting this entry keeps its version rows
        /// and only clears their FileFolderId.
        /// </summary>
        public virtual ICollection<DmsFileVersion> DmsFileFoldersVersionFileFolders { get; set; } = new List<DmsFileVersion>();

        /// <summary>The name of the dossier (file entry) a workflow step runs on, for mail subjects.</summary>
        public static async Task<string> NameFolderAsync(IDbContext db, int? unitId, int fileFolderId)
        {
            // A null unitId skips the unit check. Otherwise an entry of another unit is treated as
            // not found. Select limits the read to the single Name column, and AsNoTracking avoids
            // tracking an entity that is never loaded.
            var name = await db.Instance.Set<DmsFilesFolder>().AsNoTracking()
                .Where(f => f.Id == fileFolderId && (unitId == null || f.UnitId == unitId))
                .Select(f => f.Name)
                .FirstOrDefaultAsync();
            // Never returns null. A missing entry, an entry outside the unit, or an empty or
            // whitespace name all give '#' plus the id, so id 42 with no match yields '#42'.
            return string.IsNullOrWhiteSpace(name) ? $"#{fileFolderId}" : name;
        }
    }

    /// <summary>A person or unit linked to a file entry (matched by its integration code).</summary>
    public partial class DmsFilesFolderPerson
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public string? Code { get; set; }
        public bool IsUnit { get; set; }

        public virtual DmsFilesFolder? FileFolder { get; set; }
    }

    /// <summary>An official journal bulletin filed as a document entry.</summary>
    public partial class DmsFileJournalBulletin
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>A stored file (blob) that file entries point at.</summary>
    public partial class DmsFile
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Url { get; set; }
        public string? FilePath { get; set; }
        public string? Type { get; set; }
        public int? Size { get; set; }
        public int? UnitId { get; set; }
        public int? UserId { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? DeletedDate { get; set; }
        public int? DownloadsCount { get; set; }
        public int? CategoryId { get; set; }
        public bool IsShared { get; set; }
        public bool? IsNotSearchable { get; set; }
        /// <summary>
        /// Holds a DmsFileExtension Id rather than an extension text; the text is
        /// FileExtensionNavigation.Name.
        /// </summary>
        public int? FileExtension { get; set; }
        public string? PdfDownloadProcessing { get; set; }
        /// <summary>
        /// Holds a DmsFileAccessLevel Id; the level's name is reached through TipAccesNavigation.
        /// </summary>
        public int? TipAcces { get; set; }
        public int? SupplierId { get; set; }

        public virtual DmsCategory? Category { get; set; }
        /// <summary>
        /// The foreign key is named explicitly because neither FileExtension nor TipAcces matches a
        /// navigation name followed by Id, the pattern EF Core uses to find keys by convention.
        /// </summary>
        [ForeignKey(nameof(FileExtension))]
        public virtual DmsFileExtension? FileExtensionNavigation { get; set; }
        [ForeignKey(nameof(TipAcces))]
        public virtual DmsFileAccessLevel? TipAccesNavigation { get; set; }
        /// <summary>
        /// Found through SupplierId by naming convention, with no attribute needed.
        /// </summary>
        public virtual DmsFileSupplier? Supplier { get; set; }
    }

    /// <summary>A file type (extension) of stored files.</summary>
    public partial class DmsFileExtension
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>The confidentiality level of a stored file.</summary>
    public partial class DmsFileAccessLevel
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>The supplier a stored file came from (its abbreviation follows the protocol number).</summary>
    public partial class DmsFileSupplier
    {
        public int Id { get; set; }
        public string? Abbreviation { get; set; }
    }

    /// <summary>One row per file entry of a version chain (VersionId is shared by the chain).</summary>
    public partial class DmsFileVersion
    {
        public int Id { get; set; }
        public int? FileFolderId { get; set; }
        /// <summary>
        /// Every entry of one chain carries the same VersionId, and the SetNull rule keeps this
        /// value on rows whose entry is deleted.
        /// </summary>
        public int? VersionId { get; set; }
        public int? PreviousVersionId { get; set; }
        public int? FileId { get; set; }

        /// <summary>
        /// Optional because FileFolderId is nullable; this is what lets SetNull clear the link when
        /// the entry is deleted.
        /// </summary>
        public virtual DmsFilesFolder? FileFolder { get; set; }
        public virtual DmsFile? File { get; set; }
    }

    /// <summary>A link between two file entries of a unit; an inactive link is kept, not deleted.</summary>
    public partial class DmsLinkedDocument
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int SourceFileFolderId { get; set; }
        public int TargetFileFolderId { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>Rights of a user, department or group on a file entry.</summary>
    public partial class DmsFilesPermission
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public int? UserId { get; set; }
        public int? DepartmentId { get; set; }
        public int? GroupId { get; set; }
        public bool? CanPreview { get; set; }
        public bool? CanDownload { get; set; }
        /// <summary>
        /// The only right stored as a plain bool, so it reads false when unset. The other rights
        /// are nullable, and any check on them has to decide how to treat null.
        /// </summary>
        public bool CanOpenExternally { get; set; }
        public bool? CanAddVersion { get; set; }
        public bool? CanEdit { get; set; }
        public bool? CanDelete { get; set; }
        public bool? CanViewVersions { get; set; }
        public bool? CanSendToWorkflow { get; set; }
        public bool? CanSign { get; set; }
        public bool? CanShareExtern { get; set; }
        public bool? CanConnect { get; set; }

        public virtual DmsFilesFolder? FileFolder { get; set; }
    }

    /// <summary>A tag of a unit, put on file entries.</summary>
    public partial class DmsFileTag
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Color { get; set; }
        public int? UnitId { get; set; }

        /// <summary>
        /// Found through TagId by convention from DmsFileTagsTranslation.Tag.
        /// </summary>
        public virtual ICollection<DmsFileTagsTranslation> DmsFileTagsTranslations { get; set; } = new List<DmsFileTagsTranslation>();
        public virtual ICollection<DmsFilesFolder> FileFolders { get; set; } = new List<DmsFilesFolder>();
    }

    public partial class DmsFileTagsTranslation
    {
        /// <summary>
        /// A per-language name for a DmsFileTag, linked by TagId through the Tag navigation and by
        /// LanguageId, which has no navigation here.
        /// </summary>
        public int Id { get; set; }
        public int TagId { get; set; }
        public int LanguageId { get; set; }
        public string? Name { get; set; }

        public virtual DmsFileTag? Tag { get; set; }
    }

    /// <summary>A keyword (tag, customer or remittance reference) of a document.</summary>
    public partial class DmsFilesKeyWord
    {
        public int Id { get; set; }
        public int FileId { get; set; }
        public int KeyWordId { get; set; }
        public int? TagId { get; set; }
        public string? TagData { get; set; }
        public string? TagGroupId { get; set; }
    }

    /// <summary>A metadata value of a document, free text or an entry of a value list.</summary>
    public partial class DmsFilesMetaType
    {
        public int Id { get; set; }
        /// <summary>
        /// Spelled Fileid, with a lower-case i, and LINQ queries have to use that spelling.
        /// </summary>
        public int Fileid { get; set; }
        public int TypeId { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// ValuelistId is found as the key of Valuelist by convention, so the list entry's
        /// Description is reached through Valuelist when ValuelistId is set.
        /// </summary>
        public int? ValuelistId { get; set; }

        public virtual DmsFilesMetaTypeValue? Valuelist { get; set; }
    }

    /// <summary>An entry of a metadata value list.</summary>
    public partial class DmsFilesMetaTypeValue
    {
        public int Id { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>The history of a file entry's passage through a workflow.</summary>
    public partial class DmsPELVAVIOTeSystemHistory
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public int? FileStepId { get; set; }
        public int UserId { get; set; }
        public uint? Position { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? CompletionDate { get; set; }
        public string? Event { get; set; }
        public string? Decision { get; set; }
        public string? Comments { get; set; }
        public string? AttentionDetails { get; set; }
        public bool? IsForwarded { get; set; }
        public int? ForwardedFromUserId { get; set; }
        public int? ForwardedReceiverUserId { get; set; }
        public int? VersionId { get; set; }

        /// <summary>
        /// Ties this navigation to DmsFilesFolder.PELVAVIOTeSystemHistories, and FileFolderId
        /// becomes the foreign key by convention. Because FileFolderId is a non-nullable int, every
        /// history row needs an entry.
        /// </summary>
        [InverseProperty(nameof(DmsFilesFolder.PELVAVIOTeSystemHistories))]
        public virtual DmsFilesFolder? FileFolder { get; set; }
    }

    /// <summary>An approval asked from a user on a file entry during a workflow.</summary>
    public partial class DmsFileApproval
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public int? FileStepId { get; set; }
        public int UserId { get; set; }
        public string? Decision { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool IsFullyRejectable { get; set; }
    }

    /// <summary>A document type of categories.</summary>
    public partial class DmsDocumentType
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
    }

    /// <summary>An action done on a document, for the activity log.</summary>
    public partial class DmsActivityLog
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int? UnitId { get; set; }
        public string? Action { get; set; }
        public string? ActionType { get; set; }
        public string? Description { get; set; }
        public DateTime? ActionTime { get; set; }
        public bool? IsDeleted { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int? CreatedByUserId { get; set; }
        public int? DocumentId { get; set; }
    }

    /// <summary>An audit record of a change to a metadata field.</summary>
    public partial class AuditLog
    {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string? EntityName { get; set; }
        /// <summary>
        /// Non-nullable and with no navigation, so EntityName is what says which table EntityId
        /// belongs to.
        /// </summary>
        public int EntityId { get; set; }
        public string? Action { get; set; }
        public string? Description { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// Set from the server's local clock when the object is constructed, not when it is saved,
        /// so an object built early keeps that earlier time unless it is assigned again.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public int? DmsExtraFieldId { get; set; }

        public virtual DmsExtraField? DmsExtraField { get; set; }
    }

    /// <summary>Stored file of a file entry (read-only view over the entries).</summary>
    [Keyless]
    public partial class DmsFilesFolderFile
    {
        /// <summary>
        /// Each row is one entry that has a stored file: the entry's Id is read as FileFolderId. A
        /// file shared by several entries therefore appears once per entry.
        /// </summary>
        public int FileFolderId { get; set; }
        public int FileId { get; set; }
    }

    /// <summary>Category of a stored file, from the file and from its entries (read-only view).</summary>
    [Keyless]
    public partial class DmsFileInfoCategory
    {
        /// <summary>
        /// A file can appear with several categories, one for each distinct CategoryId found on the
        /// file or on its entries.
        /// </summary>
        public int FileId { get; set; }
        public int CategoryId { get; set; }
    }

    /// <summary>The working folder of a flow template's anchor step (kept per template version).</summary>
    public partial class FileFolder
    {
        public int Id { get; set; }
        public int? FlowTamplateId { get; set; }
        public int? ParentFileFolderId { get; set; }
        public int? Level { get; set; }
        public int? Order { get; set; }
        public string? Status { get; set; }
        public int? CurrentLevel { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? TemplatesStepsToCopy { get; set; }
        public int? DmsProcessingClassifierId { get; set; }
        public bool? IsComplexProcessing { get; set; }
        public int? IntrareDocumentId { get; set; }
        public string? DmsMetadata { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// The interface lists the same sets as ApplicationDbContext below, so a set added in one
        /// place needs its twin in the other before callers of the interface can see it.
        /// </summary>
        DbSet<DmsFilesFolder> DmsFilesFolders { get; set; }
        DbSet<DmsFile> DmsFiles { get; set; }
        DbSet<DmsFileVersion> DmsFileVersions { get; set; }
        DbSet<DmsLinkedDocument> DmsLinkedDocuments { get; set; }
        DbSet<DmsFilesPermission> DmsFilesPermissions { get; set; }
        DbSet<DmsFileTag> DmsFileTags { get; set; }
        DbSet<DmsFileTagsTranslation> DmsFileTagsTranslations { get; set; }
        DbSet<DmsFilesKeyWord> DmsFilesKeyWords { get; set; }
        DbSet<DmsFilesMetaType> DmsFilesMetaTypes { get; set; }
        DbSet<DmsPELVAVIOTeSystemHistory> DmsPelvavioTeSystemHistories { get; set; }
        DbSet<DmsFileApproval> DmsFileApprovals { get; set; }
        DbSet<DmsDocumentType> DmsDocumentTypes { get; set; }
        DbSet<DmsActivityLog> DmsActivityLogs { get; set; }
        DbSet<AuditLog> AuditLogs { get; set; }
        /// <summary>
        /// Keyless and backed by the SQL in ConfigureFiles, so these two sets are for reading only:
        /// EF Core cannot insert, update or track their rows.
        /// </summary>
        DbSet<DmsFilesFolderFile> DmsFilesFolderFiles { get; set; }
        DbSet<DmsFileInfoCategory> DmsFileInfoCategories { get; set; }
        DbSet<FileFolder> FileFolders { get; set; }
    }

    public partial class ApplicationDbContext
    {
        public DbSet<DmsFilesFolder> DmsFilesFolders { get; set; }
        public DbSet<DmsFile> DmsFiles { get; set; }
        public DbSet<DmsFileVersion> DmsFileVersions { get; set; }
        public DbSet<DmsLinkedDocument> DmsLinkedDocuments { get; set; }
        public DbSet<DmsFilesPermission> DmsFilesPermissions { get; set; }
        public DbSet<DmsFileTag> DmsFileTags { get; set; }
        public DbSet<DmsFileTagsTranslation> DmsFileTagsTranslations { get; set; }
        public DbSet<DmsFilesKeyWord> DmsFilesKeyWords { get; set; }
        public DbSet<DmsFilesMetaType> DmsFilesMetaTypes { get; set; }
        public DbSet<DmsPELVAVIOTeSystemHistory> DmsPelvavioTeSystemHistories { get; set; }
        public DbSet<DmsFileApproval> DmsFileApprovals { get; set; }
        public DbSet<DmsDocumentType> DmsDocumentTypes { get; set; }
        public DbSet<DmsActivityLog> DmsActivityLogs { get; set; }
        public DbSet<AuditLog> AuditLogs { get; set; }
        public DbSet<DmsFilesFolderFile> DmsFilesFolderFiles { get; set; }
        public DbSet<DmsFileInfoCategory> DmsFileInfoCategories { get; set; }
        public DbSet<FileFolder> FileFolders { get; set; }

        /// <summary>
        /// Fluent calls here take precedence over attributes on the same types. The SetNull rule
        /// needs DmsFileVersion.FileFolderId to remain nullable.
        /// </summary>
        partial void ConfigureFiles(ModelBuilder modelBuilder)
        {
            // A stored file's own category is separate from a category's template file.
            modelBuilder.Entity<DmsFile>().HasOne(f => f.Category).WithMany().HasForeignKey(f => f.CategoryId);
            // Version rows outlive a deleted entry (the chain keeps its VersionId).
            modelBuilder.Entity<DmsFileVersion>().HasOne(v => v.FileFolder).WithMany(f => f.DmsFileFoldersVersionFileFolders)
                .HasForeignKey(v => v.FileFolderId).OnDelete(DeleteBehavior.SetNull);

            // ToTable(null) keeps EF Core from mapping a table for this type, and ToSqlQuery makes
            // every query of the set run over this SELECT as a subquery. The column aliases must
            // match the property names.
            modelBuilder.Entity<DmsFilesFolderFile>().ToTable((string?)null).ToSqlQuery(
                "SELECT \"Id\" AS \"FileFolderId\", \"FileId\" FROM dms_files_folder WHERE \"FileId\" IS NOT NULL");
            // UNION, unlike UNION ALL, drops duplicate pairs. For example, DmsFiles row 7 with
            // CategoryId 3, plus two entries of file 7 with categories 3 and 5, gives just (7,3)
            // and (7,5). Rows with a null CategoryId are excluded on both sides.
            modelBuilder.Entity<DmsFileInfoCategory>().ToTable((string?)null).ToSqlQuery(
                "SELECT \"Id\" AS \"FileId\", \"CategoryId\" FROM \"DmsFiles\" WHERE \"CategoryId\" IS NOT NULL " +
                "UNION SELECT \"FileId\", \"CategoryId\" FROM dms_files_folder WHERE \"FileId\" IS NOT NULL AND \"CategoryId\" IS NOT NULL");
        }
    }
}
