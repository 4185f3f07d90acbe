/*
 * Maps the registry document table and its side tables (workflow, archive, justification, template
 * values, extra fields, statuses and tags) as EF Core entities. It exposes a set for each through
 * both IApplicationDbContext and ApplicationDbContext. The rows refer to each other by id columns
 * such as DocumentId. The only mapped navigation is a meta row's extra field, so queries join
 * these tables on the id columns themselves.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>
    /// A registry folder (DocumentsTypeId 32) or document of the registratura listings; the
    /// unmapped underscore members are the grid row built from it (DocumentCategorizedService.RegistryGrid).
    /// </summary>
    public partial class Dmsdocuments
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public int? DocumentsTypeId { get; set; }
        public int? DocumentsStatusId { get; set; }
        public int? DocumentsToId { get; set; }
        public int? CategorizedBy { get; set; }
        public int? LocationId { get; set; }
        /// <summary>
        /// IsActive is stored as text, not as a flag, here and in the meta and tag rows.
        /// </summary>
        public string? IsActive { get; set; }
        public bool? IsTmp { get; set; }
        public DateTime? DataAdd { get; set; }
        /// <summary>
        /// CreatedAt and UpdatedAt are non-nullable, so every row read must hold a value for them.
        /// DataAdd may be null.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// EF Core skips every NotMapped member. These members never come from or go to a column
        /// and stay at their defaults until code fills them for the grid row.
        /// </summary>
        [NotMapped] public int _rowId { get; set; }
        [NotMapped] public string? _Name { get; set; }
        /// <summary>
        /// _IsTmp is an int, unlike the bool? IsTmp column, so the grid form carries that flag as a
        /// number.
        /// </summary>
        [NotMapped] public int _IsTmp { get; set; }
        [NotMapped] public int? _DocumentsTypeId { get; set; }
        [NotMapped] public int? _DocumentsToId { get; set; }
        [NotMapped] public int? _LocationId { get; set; }
        [NotMapped] public int? _CountProiect { get; set; }
        [NotMapped] public string? _PartitionTemplate { get; set; }
        /// <summary>
        /// _CreatedAt is a DateTimeOffset, so the grid form can carry an offset that the stored
        /// CreatedAt does not have.
        /// </summary>
        [NotMapped] public DateTimeOffset? _CreatedAt { get; set; }
        [NotMapped] public string? _Metas { get; set; }
        [NotMapped] public string? _Tags { get; set; }
        /// <summary>
        /// These members hold single related rows for display. Because they are unmapped, Include
        /// cannot load them and SaveChanges does not save them.
        /// </summary>
        [NotMapped] public Dmsdocumentsworkflow? _Workflows { get; set; }
        [NotMapped] public Dmsdocumentsarchive? _Archives { get; set; }
        [NotMapped] public Dmsdocumentsarchivejustification? _Justifications { get; set; }
        [NotMapped] public Dmsdocumentsmeta? _PricipalMeta { get; set; }
        [NotMapped] public Dmsdocumentsstatus? _PricipalStatus { get; set; }
    }

    /// <summary>A user's workflow entry on a registry document.</summary>
    public partial class Dmsdocumentsworkflow
    {
        public int Id { get; set; }
        public int DocumentId { get; set; }
        public int? UserId { get; set; }
        public bool? IsDeleted { get; set; }
    }

    public partial class Dmsdocumentsarchive
    {
        public int Id { get; set; }
        public int DocumentId { get; set; }
        public bool? IsDeleted { get; set; }
    }

    /// <summary>Why an archived document was declassified (JustificationMandatory 1 with JustificationId 1).</summary>
    public partial class Dmsdocumentsarchivejustification
    {
        public int Id { get; set; }
        /// <summary>
        /// DmsdocumentsarchiveId is a plain nullable column; no navigation links it to
        /// Dmsdocumentsarchive.
        /// </summary>
        public int? DmsdocumentsarchiveId { get; set; }
        public int? JustificationId { get; set; }
        public int? JustificationMandatory { get; set; }
    }

    /// <summary>A named value of a registry document's template (e.g. INREG_databazafolderuld, the folder's date).</summary>
    public partial class Dmsdocumentspredefinedtemplate
    {
        /// <summary>
        /// One document can have many name and value rows, and each value is looked up by its Name.
        /// </summary>
        public int Id { get; set; }
        public int? DmsdocumentsId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Value is stored as text whatever it holds, such as the folder date, so readers parse
        /// dates and numbers from the string.
        /// </summary>
        public string? Value { get; set; }
    }

    /// <summary>An extra field attached to a registry document.</summary>
    public partial class Dmsdocumentsmeta
    {
        public int Id { get; set; }
        public int DocumentId { get; set; }
        public int? ExtraFieldId { get; set; }
        /// <summary>
        /// DocumentsType is a separate column from the document's own DocumentsTypeId.
        /// </summary>
        public int? DocumentsType { get; set; }
        public string? IsActive { get; set; }

        /// <summary>
        /// Deleting a DmsExtraField sets ExtraFieldId to null in its meta rows instead of deleting
        /// those rows. This only works because ExtraFieldId is nullable.
        /// </summary>
        [ForeignKey(nameof(ExtraFieldId))]
        [DeleteBehavior(DeleteBehavior.SetNull)]
        public DmsExtraField? ExtraField { get; set; }
    }

    public partial class Dmsdocumentsstatus
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public partial class Dmsdocumentstag
    {
        public int Id { get; set; }
        public int DocumentId { get; set; }
        /// <summary>
        /// TagId is a plain nullable id with no navigation to a tag row.
        /// </summary>
        public int? TagId { get; set; }
        public string? IsActive { get; set; }
    }

    public partial class Dmsworktag
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// Each set here needs a public property with the same name and type in
        /// ApplicationDbContext. A set added here without that property fails to compile.
        /// </summary>
        DbSet<Dmsdocuments> Dmsdocuments { get; set; }
        DbSet<Dmsdocumentsworkflow> Dmsdocumentsworkflows { get; set; }
        DbSet<Dmsdocumentsarchive> Dmsdocumentsarchives { get; set; }
        DbSet<Dmsdocumentsarchivejustification> Dmsdocumentsarchivejustifications { get; set; }
        DbSet<Dmsdocumentspredefinedtemplate> Dmsdocumentspredefinedtemplates { get; set; }
        DbSet<Dmsdocumentsmeta> Dmsdocumentsmeta { get; set; }
        DbSet<Dmsdocumentsstatus> Dmsdocumentsstatuses { get; set; }
        DbSet<Dmsdocumentstag> Dmsdocumentstags { get; set; }
        DbSet<Dmsworktag> Dmsworktags { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// These public sets add their entity types to the EF Core model. The context assigns them
        /// when it is constructed, so they are not null when used.
        /// </summary>
        public DbSet<Dmsdocuments> Dmsdocuments { get; set; }
        public DbSet<Dmsdocumentsworkflow> Dmsdocumentsworkflows { get; set; }
        public DbSet<Dmsdocumentsarchive> Dmsdocumentsarchives { get; set; }
        public DbSet<Dmsdocumentsarchivejustification> Dmsdocumentsarchivejustifications { get; set; }
        public DbSet<Dmsdocumentspredefinedtemplate> Dmsdocumentspredefinedtemplates { get; set; }
        public DbSet<Dmsdocumentsmeta> Dmsdocumentsmeta { get; set; }
        public DbSet<Dmsdocumentsstatus> Dmsdocumentsstatuses { get; set; }
        public DbSet<Dmsdocumentstag> Dmsdocumentstags { get; set; }
        public DbSet<Dmsworktag> Dmsworktags { get; set; }
    }
}
