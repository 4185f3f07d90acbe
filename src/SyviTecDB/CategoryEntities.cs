/*
 * Maps the document-category part of the schema. This covers categories with their settings,
 * translations and public info; metadata fields with their values, histories and alerts; and
 * unit-level configuration for numbering, online forms, payments, public registry views and
 * perspectives. DmsCategory is the hub, and CloneForUnit copies its own settings into a new
 * unsaved row for another unit. The DbSet pairs expose these types through IApplicationDbContext
 * and ApplicationDbContext. ConfigureCategories, called from OnModelCreating, decides which links
 * are cleared and which rows are deleted along with a category, field or value.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models.ContextGeneral
{
    /// <summary>A document category of a unit: its register, flow, online-form and display settings.</summary>
    public partial class DmsCategory
    {
        public int Id { get; set; }
        /// <summary>
        /// UnitId is nullable in the model even though CloneForUnit always sets it.
        /// </summary>
        public int? UnitId { get; set; }
        public string? Name { get; set; }
        public string? NameEn { get; set; }
        public string? Abbreviation { get; set; }
        public string? Description { get; set; }
        public string? SystemName { get; set; }
        public string? TranslationCode { get; set; }
        /// <summary>
        /// ParentId, MainCategoryId and RootCategoryId are plain ids with no navigation in this
        /// class. CloneForUnit clears ParentId but keeps the other two as copied.
        /// </summary>
        public int? ParentId { get; set; }
        public string? OwnFolderHierarchy { get; set; }
        /// <summary>
        /// IsOwner starts true only for categories built in code; a loaded row takes the stored
        /// value.
        /// </summary>
        public bool IsOwner { get; set; } = true;
        public string? Folder { get; set; }
        public string? FileName { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Active and Archived are nullable bools, so null is a third state distinct from false,
        /// and a filter on true or on false alone skips those rows.
        /// </summary>
        public bool? Active { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? DeletedDate { get; set; }
        public DateTime? ActStartDate { get; set; }
        public DateTime? ActEndDate { get; set; }
        public bool? Archived { get; set; }
        public bool? IsLeaf { get; set; }
        public int? MainCategoryId { get; set; }
        public int? RootCategoryId { get; set; }
        public int? PosId { get; set; }
        public bool AddMicroworkflows { get; set; }
        public bool IsDirectoryCreate { get; set; }
        public string? CreateConditionRule { get; set; }
        public string? FilePrefixRule { get; set; }

        public int? RetentionPeriod { get; set; }
        public bool? ApplyRetentionPolicy { get; set; }
        /// <summary>
        /// DepartmentIds is a mutable list held by reference. A memberwise copy would share the
        /// same instance with the source, which is why CloneForUnit replaces it.
        /// </summary>
        public List<int> DepartmentIds { get; set; } = new();

        /// <summary>
        /// These six ids, plus OnlineFormPaymentFeeId, are the keys of the navigations further
        /// down. ConfigureCategories sets each of them to null when the row it points at is
        /// deleted, which it can do because each is nullable.
        /// </summary>
        public int? FlowTamplateId { get; set; }
        public int? TemplateFileId { get; set; }
        public int? DocumentTypesId { get; set; }
        public int? ClassificationId { get; set; }
        public int? SecondaryRegisterId { get; set; }
        public int? GroupId { get; set; }

        public bool? HasOnlineForm { get; set; }
        public bool? OnlineFormRequiresPayment { get; set; }
        public int? OnlineFormPaymentFeeId { get; set; }
        public int? OnlineFormDraftRetentionDays { get; set; }
        public bool? OnlineFormRequiresAttachments { get; set; }
        public string? OnlineFormMode { get; set; }
        /// <summary>JSON array of category ids, e.g. "[3,5]".</summary>
        public string? OnlineFormRequiredAttachmentCategoryIds { get; set; }
        /// <summary>
        /// The string settings from here to ChatbotIds are raw text. The model neither parses nor
        /// checks them, so their format is set by the code that reads them.
        /// </summary>
        public string? AllowedSignatureTypes { get; set; }
        public string? AllowedAddFileMethods { get; set; }
        public string? DefaultTemplateFillMode { get; set; }
        public string? AiDossierCheckPrompt { get; set; }
        public string? ExtendedDocumentFormJson { get; set; }
        public bool? ChatbotKnowledgeEnabled { get; set; }
        public string? ChatbotIds { get; set; }

        public string? DocumentKind { get; set; }
        public string? RegisterType { get; set; }
        public bool IsLinear { get; set; }
        public bool ApproveWithoutFile { get; set; }
        public string? TaskSettings { get; set; }
        public string? AddFileMethods { get; set; }
        public string? ProductViewAttachOptions { get; set; }
        public string? AddFileTemplateFillMode { get; set; }
        public string? ScanMode { get; set; }
        public int ScanAmountValue { get; set; }
        public string? ScanAmountType { get; set; }
        public bool ReferenceAutofillEnabled { get; set; }
        public string? ReferenceAutofillLabel { get; set; }
        public bool PublicVerifyOnlyFinal { get; set; }
        public bool HideQuickStats { get; set; }
        public bool HideAppliedFilters { get; set; }
        public bool AllowAdvancedFilters { get; set; }
        public string? HiddenChartKeys { get; set; }
        public bool ShowImportantFilter { get; set; }
        public string? AddToGroupLabel { get; set; }
        public string? ListGroupScopeIds { get; set; }
        public bool AutoRegistrationForAll { get; set; }
        public string? AutomationsSettings { get; set; }
        public string? ModalView { get; set; }
        public bool SortPetentsAlphabetically { get; set; }
        public bool MergeOutgoingFilesEnabled { get; set; }
        public bool MergeOutgoingFilesEditOnTab { get; set; }
        public bool MergeOutgoingFilesReorderAllowed { get; set; }
        public bool RegisterExistingFilesEnabled { get; set; }
        public string? SpvSettings { get; set; }
        public string? SignatureTypes { get; set; }
        public string? AiSettings { get; set; }
        public int Electronic { get; set; }
        public string? Division { get; set; }
        public string? Position { get; set; }
        public string? Responsible { get; set; }
        public bool UseAutomaticNumbering { get; set; }
        public bool AutomaticNumberingGenerateSeries { get; set; }
        public string? ApproverElectronicName { get; set; }
        public decimal ApprovalPercentFromTax { get; set; }
        public string? AutomationPagePlacement { get; set; }
        /// <summary>
        /// DeadlineCalendarID is a non-nullable int with no navigation, so a category built in code
        /// carries 0 until it is set.
        /// </summary>
        public int DeadlineCalendarID { get; set; }

        /// <summary>
        /// Every navigation is virtual and nullable to match its nullable key, and CloneForUnit
        /// nulls each one of them.
        /// </summary>
        public virtual DmsFlowTamplate? FlowTamplate { get; set; }
        public virtual DmsFile? TemplateFile { get; set; }
        public virtual DmsDocumentType? DocumentTypes { get; set; }
        public virtual DmsCategoryClassification? Classification { get; set; }
        public virtual DmsSecondaryRegister? SecondaryRegister { get; set; }
        public virtual DmsCategoryGroup? Group { get; set; }
        public virtual DmsPaymentFee? OnlineFormPaymentFee { get; set; }
        /// <summary>
        /// This is the principal side of the one-to-one whose key is DmsCategoryInfo.CategoryId.
        /// </summary>
        public virtual DmsCategoryInfo? DmsCategoryInfo { get; set; }

        /// <summary>
        /// Each collection starts empty, and CloneForUnit replaces all six with new lists.
        /// </summary>
        public virtual ICollection<DmsFilesFolder> DmsFilesFolders { get; set; } = new List<DmsFilesFolder>();
        public virtual ICollection<DmsExtraField> DmsExtraFields { get; set; } = new List<DmsExtraField>();
        public virtual ICollection<DmsCategoriesTranslation> DmsCategoriesTranslations { get; set; } = new List<DmsCategoriesTranslation>();
        public virtual ICollection<DmsCategoryStandardForm> DmsCategoryStandardForms { get; set; } = new List<DmsCategoryStandardForm>();
        public virtual ICollection<DmsPublicViewConfig> DmsPublicViewConfigs { get; set; } = new List<DmsPublicViewConfig>();
        /// <summary>
        /// These are the registers whose own CategoryId points here. This relationship is separate
        /// from SecondaryRegister above, which is the single register named by SecondaryRegisterId,
        /// and ConfigureCategories maps the two apart.
        /// </summary>
        public virtual ICollection<DmsSecondaryRegister> DmsSecondaryRegisters { get; set; } = new List<DmsSecondaryRegister>();

        /// <summary>
        /// A new, unsaved copy of this category's own settings under another unit. Ids pointing at
        /// rows of the source unit (flow template, template file, payment fee, secondary register,
        /// group) are not carried over, and the copy starts active and owned by the target unit.
        /// </summary>
        public DmsCategory CloneForUnit(int targetUnitId)
        {
            // MemberwiseClone copies every field shallowly. Value types and strings are copied,
            // but lists and navigation objects would be shared with the source. The steps below
            // clear or replace each of these so the copy shares no objects with the source, and so
            // adding the copy to a context does not also attach the source's related entities.
            var clone = (DmsCategory)MemberwiseClone();
            // Id 0 is the int default, which EF reads as a key not yet saved, so Add inserts a new
            // row and the database assigns the id. Example: a source with Id 12 and UnitId 3,
            // cloned for unit 8, yields Id 0, UnitId 8 and ParentId null until SaveChanges fills
            // in the new Id.
            clone.Id = 0;
            clone.UnitId = targetUnitId;
            // The copy is created with no parent, whatever the source had.
            clone.ParentId = null;
            clone.IsOwner = true;
            clone.DeletedDate = null;
            // CreatedDate is stamped in UTC at clone time, not at save time. CreatedBy, Active,
            // Archived and Status keep the source's values.
            clone.CreatedDate = DateTime.UtcNow;
            clone.DepartmentIds = new List<int>();
            // Only these five keys are cleared. DocumentTypesId and ClassificationId stay as
            // copied, so the clone still points at the same document type and classification rows.
            clone.FlowTamplateId = null;
            clone.TemplateFileId = null;
            clone.SecondaryRegisterId = null;
            clone.OnlineFormPaymentFeeId = null;
            clone.GroupId = null;
            // Navigations are nulled even where the id is kept, so EF resolves DocumentTypesId and
            // ClassificationId by value instead of through objects loaded for the source.
            clone.FlowTamplate = null;
            clone.TemplateFile = null;
            clone.DocumentTypes = null;
            clone.Classification = null;
            clone.SecondaryRegister = null;
            clone.Group = null;
            clone.OnlineFormPaymentFee = null;
            clone.DmsCategoryInfo = null;
            // These new empty collections mean the source's folders, extra fields, translations,
            // standard forms, public views and registers are not carried over, and children added
            // to the copy do not appear on the source.
            clone.DmsFilesFolders = new List<DmsFilesFolder>();
            clone.DmsExtraFields = new List<DmsExtraField>();
            clone.DmsCategoriesTranslations = new List<DmsCategoriesTranslation>();
            clone.DmsCategoryStandardForms = new List<DmsCategoryStandardForm>();
            clone.DmsPublicViewConfigs = new List<DmsPublicViewConfig>();
            clone.DmsSecondaryRegisters = new List<DmsSecondaryRegister>();
            // The returned copy is not tracked; the caller has to add it to a context and save.
            return clone;
        }
    }

    /// <summary>A category's name in another language; the raw SQL of CategoriesService.ConfigCategoryByName names the table.</summary>
    [Table("dms.CategoriesTranslations")]
    public partial class DmsCategoriesTranslation
    {
        public int Id { get; set; }
        public int? CategoryId { get; set; }
        public int? LanguageId { get; set; }
        public string? Name { get; set; }

        public virtual DmsCategory? Category { get; set; }
    }

    /// <summary>The public description of a category (one row per category).</summary>
    public partial class DmsCategoryInfo
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string? InfoText { get; set; }
        public string? Schedule { get; set; }
        public string? Address { get; set; }
        public string? EmailAddress { get; set; }
        public string? EmailSubject { get; set; }
        public string? EmailTemplate { get; set; }
        public string? RequiredDocuments { get; set; }
        /// <summary>
        /// A new info object offers only online submission until the other flags are set; loaded
        /// rows use the stored flags.
        /// </summary>
        public bool HasOnlineSubmission { get; set; } = true;
        public bool HasPhysicalSubmission { get; set; }
        public bool HasEmailSubmission { get; set; }
        public bool HasDocuboxSubmission { get; set; }

        /// <summary>
        /// [ForeignKey] makes this row the dependent of the one-to-one with
        /// DmsCategory.DmsCategoryInfo. EF keeps CategoryId unique for a one-to-one, so each
        /// category has at most one info row.
        /// </summary>
        [ForeignKey(nameof(CategoryId))]
        public virtual DmsCategory Category { get; set; } = null!;
    }

    /// <summary>A standard form (template document) offered with a category.</summary>
    public partial class DmsCategoryStandardForm
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string? Name { get; set; }
        public int? FileFolderId { get; set; }
        public int SortOrder { get; set; }

        public virtual DmsCategory Category { get; set; } = null!;
        public virtual DmsFilesFolder? FileFolder { get; set; }
    }

    public partial class DmsCategoryClassification
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>The group a category is listed under.</summary>
    public partial class DmsCategoryGroup
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>Category rows of the category-folder listing (DocumentCategorizedService).</summary>
    public partial class DmsCategoriesFolder
    {
        public int Id { get; set; }
        /// <summary>
        /// Active is a nullable int here, unlike the bool flags of DmsCategory, so it must be
        /// compared as a number.
        /// </summary>
        public int? Active { get; set; }
    }

    /// <summary>A default user link of a petitioner category.</summary>
    public partial class DmsCategoryDefaultUserLinkAssignment
    {
        public int Id { get; set; }
        public int PetentCategoryId { get; set; }
    }

    /// <summary>Configuration rows of a category per unit.</summary>
    public partial class DmsConfigCategory
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public int UnitId { get; set; }
        public DateTime? DeletedDate { get; set; }
        /// <summary>
        /// The numbering formats are stored as text; the model does not check them.
        /// </summary>
        public string? MainNumberingFormat { get; set; }
        public string? SupportingNumberingFormat { get; set; }
        public string? AttachmentNumberingFormat { get; set; }
        public string? AttachmentSeparator { get; set; }
        public string? SigningSequenceFormat { get; set; }
        public int? MainResetCycleId { get; set; }
        public int? RootResetCycleId { get; set; }
        /// <summary>
        /// These three counters are non-nullable and start at 0 in a row built in code.
        /// </summary>
        public int LastSigningSequence { get; set; }
        public int LastMainNumbering { get; set; }
        public int LastArchivalNumbering { get; set; }
    }

    /// <summary>A metadata field of a category (or of the unit when CategoryId is null).</summary>
    public partial class DmsExtraField
    {
        public int Id { get; set; }
        /// <summary>
        /// UnitId is required and CategoryId optional. Deleting a category deletes its own fields,
        /// while unit-level fields with a null CategoryId are not touched.
        /// </summary>
        public int UnitId { get; set; }
        public int? CategoryId { get; set; }
        public string? Name { get; set; }
        public int? TypeCode { get; set; }
        public bool? Required { get; set; }
        public string? ValueList { get; set; }
        public string? FileFolderTab { get; set; }
        public int? DisplayOrder { get; set; }
        public bool? IsFromTemplate { get; set; }
        public int? UiTypeCode { get; set; }
        public int? DataSourceCode { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public string? ValidationType { get; set; }
        /// <summary>
        /// Regex holds only a pattern string; nothing in the model compiles or tests it.
        /// </summary>
        public string? Regex { get; set; }
        public string? DefaultValue { get; set; }
        public bool? DefaultUseCurrentDate { get; set; }
        public string? DataSourceProperties { get; set; }
        public bool? SumEnabled { get; set; }
        public bool IsDeleted { get; set; }
        public int? FileId { get; set; }

        /// <summary>
        /// The Api* columns hold the request setup of an API-driven field as text, and none of them
        /// is validated by the model.
        /// </summary>
        public bool? IsApiDriven { get; set; }
        public string? ApiMethod { get; set; }
        public string? ApiUrl { get; set; }
        public string? ApiBodyTemplate { get; set; }
        public string? ApiHeadersJson { get; set; }
        public string? ApiResponsePath { get; set; }
        public string? ApiKey { get; set; }
        public bool? ApiAutoFillOnLoad { get; set; }
        public bool? ApiOverwriteExistingValue { get; set; }

        public bool? AlertEnabled { get; set; }
        public int? AlertDaysBefore { get; set; }
        public string? AlertChannels { get; set; }

        public string? SelectJsonData { get; set; }
        public bool ShowInAdvancedSearch { get; set; }
        public bool ShowAsColumnInTable { get; set; }
        public int? AdvancedFilterOrder { get; set; }
        public bool? EnableStats { get; set; }
        public int AllValuesMetadataHistoryVersion { get; set; }
        public bool? Document { get; set; }
        public bool? Folder { get; set; }
        public bool? Briefcase { get; set; }

        public virtual DmsCategory? Category { get; set; }
        public virtual ICollection<DmsExtraFieldsTranslation> DmsExtraFieldsTranslations { get; set; } = new List<DmsExtraFieldsTranslation>();
        public virtual ICollection<DmsExtraFieldValue> DmsExtraFieldValues { get; set; } = new List<DmsExtraFieldValue>();
    }

    /// <summary>The value of one metadata field on one file or folder; one typed column is set.</summary>
    public partial class DmsExtraFieldValue
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? ExtraFieldId { get; set; }
        public int? FileFolderId { get; set; }
        public int? FileVersionId { get; set; }
        /// <summary>
        /// IntValue is a long and NumberValue a decimal, so whole numbers beyond int range fit and
        /// fractional values keep exact decimal digits.
        /// </summary>
        public string? StringValue { get; set; }
        public long? IntValue { get; set; }
        public decimal? NumberValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Each AlertConfiguration value column has a matching unit column, so a value has to be
        /// read together with its unit.
        /// </summary>
        public DateTime? AlertConfigurationDateValue { get; set; }
        public string? AlertConfigurationDateUnit { get; set; }
        public int? AlertConfigurationWarningBeforeOffsetValue { get; set; }
        public string? AlertConfigurationWarningBeforeOffsetUnit { get; set; }
        public int? NameLanguageId { get; set; }
        public string? Username { get; set; }
        public int? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        /// <summary>
        /// IsDeleted is a nullable bool here, unlike the non-nullable flag on DmsExtraField, so a
        /// filter on false alone misses rows where it is null.
        /// </summary>
        public bool? IsDeleted { get; set; }
        public DateTime? CreationDate { get; set; }
        public int? CreatedByUserId { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public int? ModifiedByUserId { get; set; }

        public virtual DmsExtraField? ExtraField { get; set; }
        public virtual DmsFilesFolder? FileFolder { get; set; }
        /// <summary>
        /// These are two separate logs. ConfigureCategories deletes ExtraFieldAuditLogs with the
        /// value but only unlinks AuditLogs.
        /// </summary>
        public virtual ICollection<AuditLog> AuditLogs { get; set; } = new List<AuditLog>();
        public virtual ICollection<DmsExtraFieldAuditLog> ExtraFieldAuditLogs { get; set; } = new List<DmsExtraFieldAuditLog>();
    }

    public partial class DmsExtraFieldsTranslation
    {
        public int Id { get; set; }
        public int? ExtraFieldId { get; set; }
        public int? LanguageId { get; set; }
        public string? Name { get; set; }
        public int? FileId { get; set; }

        public virtual DmsExtraField? ExtraField { get; set; }
        public virtual LanguagesView? Language { get; set; }
    }

    /// <summary>History of a value's text and alert settings, one row per change.</summary>
    public partial class DmsExtraFieldValueMetadataHistory
    {
        public int Id { get; set; }
        public int ExtraFieldValueId { get; set; }
        /// <summary>
        /// ChangedByUserId is a string, while other user ids such as CreatedByUserId are ints, so
        /// comparing them needs a conversion.
        /// </summary>
        public string? ChangedByUserId { get; set; }
        /// <summary>
        /// ChangedAt defaults to the UTC time the object is constructed, not the time it is saved,
        /// and a loaded row keeps its stored value. The same holds for every CreatedAt initialized
        /// to DateTime.UtcNow in this file.
        /// </summary>
        public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Each tracked setting has a Before and an After column, so one row records both sides of
        /// a single change.
        /// </summary>
        public string? ValueBefore { get; set; }
        public string? ValueAfter { get; set; }
        public DateTime? AlertConfigurationDateValueBefore { get; set; }
        public DateTime? AlertConfigurationDateValueAfter { get; set; }
        public string? AlertConfigurationDateUnitBefore { get; set; }
        public string? AlertConfigurationDateUnitAfter { get; set; }
        public int? AlertConfigurationWarningBeforeOffsetValueBefore { get; set; }
        public int? AlertConfigurationWarningBeforeOffsetValueAfter { get; set; }
        public string? AlertConfigurationWarningBeforeOffsetUnitBefore { get; set; }
        public string? AlertConfigurationWarningBeforeOffsetUnitAfter { get; set; }
        public string? NameBefore { get; set; }
        public string? NameAfter { get; set; }
        public int? TypeIdBefore { get; set; }
        public int? TypeIdAfter { get; set; }
        public string? SelectJsonDataBefore { get; set; }
        public string? SelectJsonDataAfter { get; set; }
        public bool? ShowInAdvancedSearchBefore { get; set; }
        public bool? ShowInAdvancedSearchAfter { get; set; }
        public bool? ShowAsColumnInTableBefore { get; set; }
        public bool? ShowAsColumnInTableAfter { get; set; }
        public int? AdvancedFilterOrderBefore { get; set; }
        public int? AdvancedFilterOrderAfter { get; set; }
        public int? DisplayOrderBefore { get; set; }
        public int? DisplayOrderAfter { get; set; }
        public int ExtraFieldValueMetadataHistoryVersion { get; set; }
        public int? ExtraFieldAuditVersionBefore { get; set; }
        public int? ExtraFieldAuditVersionAfter { get; set; }
        public int? ExtraFieldMetadataHistoryVersion { get; set; }

        public virtual DmsExtraFieldValue ExtraFieldValue { get; set; } = null!;
    }

    /// <summary>History of a field definition's settings, one row per change.</summary>
    public partial class DmsExtraFieldMetadataHistory
    {
        public int Id { get; set; }
        public int ExtraFieldId { get; set; }
        /// <summary>
        /// UserId is a string here, as in the value history.
        /// </summary>
        public string? UserId { get; set; }
        public string? NameBefore { get; set; }
        public string? NameAfter { get; set; }
        public int? TypeIdBefore { get; set; }
        public int? TypeIdAfter { get; set; }
        public string? SelectJsonDataBefore { get; set; }
        public string? SelectJsonDataAfter { get; set; }
        public bool? ShowInAdvancedSearchBefore { get; set; }
        public bool? ShowInAdvancedSearchAfter { get; set; }
        public bool? ShowAsColumnInTableBefore { get; set; }
        public bool? ShowAsColumnInTableAfter { get; set; }
        public int? AdvancedFilterOrderBefore { get; set; }
        public int? AdvancedFilterOrderAfter { get; set; }
        public int? DisplayOrderBefore { get; set; }
        public int? DisplayOrderAfter { get; set; }
        public int ExtraFieldMetadataHistoryVersion { get; set; }
        public DateTime UpdatedAt { get; set; }

        public virtual DmsExtraField ExtraField { get; set; } = null!;
    }

    /// <summary>A date alert raised for a metadata value, shown until dismissed.</summary>
    public partial class DmsExtraFieldPendingAlert
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? ExtraFieldId { get; set; }
        public int? ExtraFieldValueId { get; set; }
        public int? FileFolderId { get; set; }
        public DateTime AlertDate { get; set; }
        public string? Channels { get; set; }
        public bool IsDismissed { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }

        public virtual DmsExtraField? ExtraField { get; set; }
        public virtual DmsExtraFieldValue? ExtraFieldValue { get; set; }
    }

    public partial class DmsExtraFieldAuditLog
    {
        public int Id { get; set; }
        public int? ExtraFieldValueId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public virtual DmsExtraFieldValue? ExtraFieldValue { get; set; }
    }

    /// <summary>Export of a category's metadata definitions (not stored).</summary>
    public partial class DmsExtraFieldsExport
    {
        /// <summary>
        /// StatsDto is typed object, so its content is whatever the producer assigns.
        /// </summary>
        public List<DmsExtraFieldsExportData> DmsExtraFields { get; set; } = new();
        public object? StatsDto { get; set; }
    }

    public partial class DmsExtraFieldsExportData
    {
        public int ExtraFieldId { get; set; }
        public string? Name { get; set; }
        public int? TypeId { get; set; }
        public string? SelectJsonData { get; set; }
        /// <summary>
        /// ShowInAdvancedSearch and ShowAsColumnInTable are non-nullable, as on DmsExtraField,
        /// while EnableStats stays nullable as it is there.
        /// </summary>
        public bool ShowInAdvancedSearch { get; set; }
        public bool ShowAsColumnInTable { get; set; }
        public int? AdvancedFilterOrder { get; set; }
        public int? DisplayOrder { get; set; }
        public bool? EnableStats { get; set; }
    }

    /// <summary>Metadata definitions of the category-folder listing (DocumentCategorizedService).</summary>
    public partial class DmsTypesExtraFieldsMetum
    {
        public int Id { get; set; }
        /// <summary>
        /// Active is a nullable int, as in DmsCategoriesFolder.
        /// </summary>
        public int? Categoryid { get; set; }
        public string? Description { get; set; }
        public int? TypeCode { get; set; }
        public string? Format { get; set; }
        public int? SortOrder { get; set; }
        public int? Active { get; set; }
    }

    /// <summary>The public registry view of a unit's general register (CategoryId null) or of a category.</summary>
    [Index(nameof(UnitId), nameof(Key), IsUnique = true)]
    public partial class DmsPublicViewConfig
    {
        /// <summary>
        /// The unique index makes Key unique within a unit only. Unit 5 may hold a key once and
        /// unit 6 may reuse the same key, but a second row with that key in unit 5 makes
        /// SaveChanges fail.
        /// </summary>
        public int Id { get; set; }
        public string Key { get; set; } = null!;
        public int UnitId { get; set; }
        public int? CategoryId { get; set; }
        /// <summary>
        /// The three JSON columns are stored as text and are not parsed by the model.
        /// </summary>
        public string? SelectedCodesJson { get; set; }
        public string? HeadersJson { get; set; }
        public string? ColumnConfigJson { get; set; }
        public int? RefreshSec { get; set; }
        public int? FileFolderId { get; set; }
        public bool UseLabelsAsHeaders { get; set; }
        public bool PublicFilesEnabled { get; set; }
        public bool AnonymizePublicFiles { get; set; }
        /// <summary>
        /// IsActive starts false in code, so a new view is inactive until it is set.
        /// </summary>
        public bool IsActive { get; set; }
        public string? Version { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public int CreatedBy { get; set; }

        public virtual DmsCategory? Category { get; set; }
    }

    /// <summary>A fee a unit charges through online forms.</summary>
    public partial class DmsPaymentFee
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        /// <summary>
        /// Code and Name start as empty strings instead of null, and IsActive starts true for fees
        /// built in code.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? PaymentNotice { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>A saved view over the files of a system, with its display configuration.</summary>
    public partial class DmsPerspective
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Icon { get; set; }
        public int? SystemId { get; set; }
        public string? Template { get; set; }
        public int? CategoryId { get; set; }
        public string? TypeColumn { get; set; }
        public string? ConfigJson { get; set; }
        public Guid Guid { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? ModDate { get; set; }
        public int SortOrder { get; set; }
        public bool IsSystem { get; set; }
    }

    /// <summary>A system (and category) a perspective shows.</summary>
    public partial class DmsPerspectiveSystemCategory
    {
        public int Id { get; set; }
        public int PerspectiveId { get; set; }
        public int SystemId { get; set; }
        /// <summary>
        /// CategoryId is optional while SystemId is required, so a row may name a system with no
        /// category.
        /// </summary>
        public int? CategoryId { get; set; }

        public virtual DmsPerspective Perspective { get; set; } = null!;
    }

    /// <summary>A unit's register, sharing, document and tax-module settings (one row per unit).</summary>
    public partial class DmsConfig
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public string? StsRedirectSuffix { get; set; }
        public string? RegistryFormat { get; set; }
        public int? RegistryStartNumber { get; set; }
        public string? RegistryResetPolicy { get; set; }
        /// <summary>
        /// Most of these settings are nullable, so null stays distinct from false or zero and
        /// readers must choose their own fallback.
        /// </summary>
        public bool? EmailAttachFile { get; set; }
        public bool? SendEmail { get; set; }
        public bool? SendSms { get; set; }
        public int? MaxViews { get; set; }
        public string? PasswordMode { get; set; }
        public string? CustomPassword { get; set; }
        public bool? ExpireEnabled { get; set; }
        public int? ExpireAfterDays { get; set; }
        public bool? RequireAttachments { get; set; }
        /// <summary>
        /// DocumentOpenMode is a non-nullable int and is 0 in a row built in code.
        /// </summary>
        public int DocumentOpenMode { get; set; }
        public bool? ManualFlowEmailApprovalDefault { get; set; }
        public bool? IsTaxModuleIntegrationEnabled { get; set; }
        public bool? UseTaxModuleAmount { get; set; }
        public bool? SendPaymentReceiptByEmail { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>An online form being filled in, kept with its temporary files until it is submitted.</summary>
    public partial class DmsOnlineFormPending
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// The same OrderId appears as the unique column of DmsOnlineFormPayment. No foreign key
        /// joins the two in this model, so they can only be matched by the string value.
        /// </summary>
        public string OrderId { get; set; } = null!;
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// ExpiresAt and SubmittedAt start null, so a draft may have no expiry at all.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public DateTime? SubmittedAt { get; set; }
        public bool IsLocked { get; set; }
        /// <summary>
        /// TempRootFolderId is required while TempMainFileFolderId is optional, so a draft can be
        /// stored before it has a main file.
        /// </summary>
        public int TempRootFolderId { get; set; }
        public int? TempMainFileFolderId { get; set; }
        /// <summary>
        /// ValuesJson and FilledHtml are kept as text exactly as written.
        /// </summary>
        public string? ValuesJson { get; set; }
        public string? FilledHtml { get; set; }
        public string? VerificationMethod { get; set; }
        public string? VerificationTarget { get; set; }
        public string? PetentFullName { get; set; }
        public string? PetentEmail { get; set; }
        public string? PetentPhone { get; set; }
        public string? PetentContactCnp { get; set; }
        public string? ResumeUrl { get; set; }

        public virtual DmsCategory Category { get; set; } = null!;
        public virtual ICollection<DmsOnlineFormPendingAttachment> DmsOnlineFormPendingAttachments { get; set; } = new List<DmsOnlineFormPendingAttachment>();
    }

    public partial class DmsOnlineFormPendingAttachment
    {
        public int Id { get; set; }
        public int PendingId { get; set; }
        public int TempFileFolderId { get; set; }
        public int CategoryId { get; set; }

        /// <summary>
        /// The attribute ties Pending to PendingId, and EF pairs it with
        /// DmsOnlineFormPending.DmsOnlineFormPendingAttachments as the two ends of one
        /// relationship.
        /// </summary>
        [ForeignKey(nameof(PendingId))]
        public virtual DmsOnlineFormPending Pending { get; set; } = null!;
    }

    /// <summary>An online-form payment and the stamps of the work done after it is paid.</summary>
    [Index(nameof(OrderId), IsUnique = true)]
    public partial class DmsOnlineFormPayment
    {
        /// <summary>
        /// The unique index on OrderId allows at most one payment row per order. A second insert
        /// with an OrderId already stored makes SaveChanges throw.
        /// </summary>
        public int Id { get; set; }
        public string OrderId { get; set; } = null!;
        public int UnitId { get; set; }
        public int CategoryId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Currency starts as a fixed code for rows built in code; loaded rows keep their stored
        /// code.
        /// </summary>
        public string Currency { get; set; } = "RON";
        public string? TaxCode { get; set; }
        public string? TaxName { get; set; }
        public string? TaxBankAccount { get; set; }
        public string? ReturnUrl { get; set; }
        public string? Email { get; set; }
        public string? FullName { get; set; }
        public string? Phone { get; set; }
        public string? PayerCode { get; set; }
        public string? PaymentUrl { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// PaidAt, CompletedAt and the four stamps after the folder ids all start null, so a null
        /// stamp shows that its step has not been recorded.
        /// </summary>
        public DateTime? PaidAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int? TempRootFolderId { get; set; }
        public int? FlowRootFileFolderId { get; set; }
        public DateTime? WorkflowProcessedAt { get; set; }
        public DateTime? EmailSentAt { get; set; }
        public DateTime? TaxSyncedAt { get; set; }
        public DateTime? TempCleanedAt { get; set; }
        /// <summary>
        /// Attempts, LastError and NextAttemptAt are kept on the same row, so the payment row
        /// itself records how far its processing got; Attempts starts at 0.
        /// </summary>
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public DateTime? NextAttemptAt { get; set; }
    }

    /// <summary>One expired-draft cleanup per unit and day; the unique index is the lock.</summary>
    [Index(nameof(UnitId), nameof(RunDate), IsUnique = true)]
    public partial class DmsOnlineFormsCleanupRun
    {
        /// <summary>
        /// Because UnitId and RunDate are unique together, inserting the row is the claim. For unit
        /// 4 on a given day the first insert succeeds and any later insert for the same pair fails
        /// on save.
        /// </summary>
        public int Id { get; set; }
        public int UnitId { get; set; }
        /// <summary>
        /// RunDate is a DateOnly, so two runs at different times of the same day collide on the
        /// index.
        /// </summary>
        public DateOnly RunDate { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public partial class DmsClarificationRequest
    {
        public int Id { get; set; }
        public int SourceFileFolderId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public virtual ICollection<DmsClarificationRequestCategory> DmsClarificationRequestCategories { get; set; } = new List<DmsClarificationRequestCategory>();
    }

    public partial class DmsClarificationRequestCategory
    {
        public int Id { get; set; }
        public int RequestId { get; set; }
        public int CategoryId { get; set; }

        /// <summary>
        /// The attribute ties Request to RequestId and pairs it with
        /// DmsClarificationRequest.DmsClarificationRequestCategories; each row adds one category to
        /// a request.
        /// </summary>
        [ForeignKey(nameof(RequestId))]
        public virtual DmsClarificationRequest Request { get; set; } = null!;
    }

    public partial class DmsClarificationUploaded
    {
        public int Id { get; set; }
        public int FileFolderId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>The unit's settings of the dummy (test) registry.</summary>
    public partial class DmsDummyRegistryConfig
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public bool Active { get; set; }
        public int CountPerDay { get; set; }
        public bool ViewerProtected { get; set; }
        /// <summary>
        /// The hash and salt are separate nullable columns stored side by side.
        /// </summary>
        public string? PasswordHash { get; set; }
        public string? PasswordSalt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>Alert settings of a folder.</summary>
    public partial class DmsFolderAlertConfiguration
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int FolderId { get; set; }
        public bool Enabled { get; set; }
        /// <summary>JSON arrays of event, channel and recipient codes.</summary>
        public string? Events { get; set; }
        public string? Channels { get; set; }
        public string? Recipients { get; set; }
        public int? ConfiguredByUserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>A named link between two entities of any kind.</summary>
    public partial class DmsEntitiesRelation
    {
        /// <summary>
        /// Both ends are named by a kind string and an int id with no foreign key. A relation can
        /// therefore join rows of any two tables, but no relationship in the model removes it when
        /// either row is deleted. IsActive starts true in code.
        /// </summary>
        public int Id { get; set; }
        public string? RelationName { get; set; }
        public string? FieldName { get; set; }
        public string? EntityKindFrom { get; set; }
        public int EntityIdFrom { get; set; }
        public string? EntityKindTo { get; set; }
        public int EntityIdTo { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
    }

    public partial class DmsCustomer
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? NameComplete { get; set; }
        public string? Tier { get; set; }
        public string? CurrencyCode { get; set; }
        public string? Address1 { get; set; }
    }

    public partial class GeneralSetting
    {
        public int Id { get; set; }
        public string SettingKey { get; set; } = null!;
        public string? SettingDefaultValue { get; set; }
    }

    /// <summary>Key/value setup rows: Entity names the setting, Description its scope, Value1 the value.</summary>
    public partial class TblSetup
    {
        public int Id { get; set; }
        public string? Entity { get; set; }
        public string? Description { get; set; }
        public string? Value1 { get; set; }
    }

    /// <summary>One run of a daily operation (such as ProcessDailyAlerts) for a unit on a date.</summary>
    public partial class DmsDmsDailyOperationLog
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public string OperationType { get; set; } = "";
        /// <summary>
        /// RunDate is a DateOnly, so runs are told apart by calendar day, not by time.
        /// </summary>
        public DateOnly RunDate { get; set; }
    }

    /// <summary>A document type required (XetId) alongside a document type.</summary>
    public partial class DmsDocumentTypeXed
    {
        public int Id { get; set; }
        public int? DocumentTypeId { get; set; }
        public int XetId { get; set; }
        public bool? Archived { get; set; }

        public virtual DmsDocumentType? DocumentType { get; set; }
    }
}

namespace SyviTecDB.Models
{
    public partial interface IApplicationDbContext
    {
        /// <summary>
        /// Each declaration must match an ApplicationDbContext property below in name and type, or
        /// the class no longer implements the interface.
        /// </summary>
        DbSet<DmsCategory> DmsCategories { get; set; }
        DbSet<DmsCategoriesTranslation> DmsCategoriesTranslations { get; set; }
        DbSet<DmsCategoryInfo> DmsCategoryInfos { get; set; }
        DbSet<DmsCategoryStandardForm> DmsCategoryStandardForms { get; set; }
        DbSet<DmsCategoryClassification> DmsCategoryClassifications { get; set; }
        DbSet<DmsCategoriesFolder> DmsCategoriesFolders { get; set; }
        DbSet<DmsCategoryDefaultUserLinkAssignment> DmsCategoryDefaultUserLinkAssignments { get; set; }
        DbSet<DmsConfigCategory> DmsConfigCategories { get; set; }
        DbSet<DmsExtraField> DmsExtraFields { get; set; }
        DbSet<DmsExtraFieldValue> DmsExtraFieldValues { get; set; }
        DbSet<DmsExtraFieldsTranslation> DmsExtraFieldsTranslations { get; set; }
        DbSet<DmsExtraFieldValueMetadataHistory> DmsExtraFieldValueMetadataHistories { get; set; }
        DbSet<DmsExtraFieldMetadataHistory> DmsExtraFieldMetadataHistories { get; set; }
        DbSet<DmsExtraFieldPendingAlert> DmsExtraFieldPendingAlerts { get; set; }
        DbSet<DmsTypesExtraFieldsMetum> DmsTypesExtraFieldsMeta { get; set; }
        DbSet<DmsPublicViewConfig> DmsPublicViewConfigs { get; set; }
        DbSet<DmsPaymentFee> DmsPaymentFees { get; set; }
        DbSet<DmsPerspective> DmsPerspectives { get; set; }
        DbSet<DmsPerspectiveSystemCategory> DmsPerspectiveSystemCategories { get; set; }
        DbSet<DmsConfig> DmsConfigs { get; set; }
        DbSet<DmsOnlineFormPending> DmsOnlineFormPendings { get; set; }
        DbSet<DmsOnlineFormPendingAttachment> DmsOnlineFormPendingAttachments { get; set; }
        DbSet<DmsOnlineFormPayment> DmsOnlineFormPayments { get; set; }
        DbSet<DmsOnlineFormsCleanupRun> DmsOnlineFormsCleanupRuns { get; set; }
        DbSet<DmsClarificationRequest> DmsClarificationRequests { get; set; }
        DbSet<DmsClarificationRequestCategory> DmsClarificationRequestCategories { get; set; }
        DbSet<DmsClarificationUploaded> DmsClarificationUploadeds { get; set; }
        DbSet<DmsDummyRegistryConfig> DmsDummyRegistryConfigs { get; set; }
        DbSet<DmsFolderAlertConfiguration> DmsFolderAlertConfigurations { get; set; }
        DbSet<DmsEntitiesRelation> DmsEntitiesRelations { get; set; }
        DbSet<DmsCustomer> DmsCustomers { get; set; }
        DbSet<GeneralSetting> GeneralSettings { get; set; }
        DbSet<TblSetup> TblSetups { get; set; }
        DbSet<DmsDocumentTypeXed> DmsDocumentTypeXeds { get; set; }
        DbSet<DmsDmsDailyOperationLog> DmsDmsDailyOperationLogs { get; set; }
    }

    public partial class ApplicationDbContext
    {
        /// <summary>
        /// EF uses the DbSet name as the default table name unless a [Table] attribute or a fluent
        /// setting overrides it, as the attribute does for DmsCategoriesTranslation.
        /// </summary>
        public DbSet<DmsCategory> DmsCategories { get; set; }
        public DbSet<DmsCategoriesTranslation> DmsCategoriesTranslations { get; set; }
        public DbSet<DmsCategoryInfo> DmsCategoryInfos { get; set; }
        public DbSet<DmsCategoryStandardForm> DmsCategoryStandardForms { get; set; }
        public DbSet<DmsCategoryClassification> DmsCategoryClassifications { get; set; }
        public DbSet<DmsCategoriesFolder> DmsCategoriesFolders { get; set; }
        public DbSet<DmsCategoryDefaultUserLinkAssignment> DmsCategoryDefaultUserLinkAssignments { get; set; }
        public DbSet<DmsConfigCategory> DmsConfigCategories { get; set; }
        public DbSet<DmsExtraField> DmsExtraFields { get; set; }
        public DbSet<DmsExtraFieldValue> DmsExtraFieldValues { get; set; }
        public DbSet<DmsExtraFieldsTranslation> DmsExtraFieldsTranslations { get; set; }
        public DbSet<DmsExtraFieldValueMetadataHistory> DmsExtraFieldValueMetadataHistories { get; set; }
        public DbSet<DmsExtraFieldMetadataHistory> DmsExtraFieldMetadataHistories { get; set; }
        public DbSet<DmsExtraFieldPendingAlert> DmsExtraFieldPendingAlerts { get; set; }
        public DbSet<DmsTypesExtraFieldsMetum> DmsTypesExtraFieldsMeta { get; set; }
        public DbSet<DmsPublicViewConfig> DmsPublicViewConfigs { get; set; }
        public DbSet<DmsPaymentFee> DmsPaymentFees { get; set; }
        public DbSet<DmsPerspective> DmsPerspectives { get; set; }
        public DbSet<DmsPerspectiveSystemCategory> DmsPerspectiveSystemCategories { get; set; }
        public DbSet<DmsConfig> DmsConfigs { get; set; }
        public DbSet<DmsOnlineFormPending> DmsOnlineFormPendings { get; set; }
        public DbSet<DmsOnlineFormPendingAttachment> DmsOnlineFormPendingAttachments { get; set; }
        public DbSet<DmsOnlineFormPayment> DmsOnlineFormPayments { get; set; }
        public DbSet<DmsOnlineFormsCleanupRun> DmsOnlineFormsCleanupRuns { get; set; }
        public DbSet<DmsClarificationRequest> DmsClarificationRequests { get; set; }
        public DbSet<DmsClarificationRequestCategory> DmsClarificationRequestCategories { get; set; }
        public DbSet<DmsClarificationUploaded> DmsClarificationUploadeds { get; set; }
        public DbSet<DmsDummyRegistryConfig> DmsDummyRegistryConfigs { get; set; }
        public DbSet<DmsFolderAlertConfiguration> DmsFolderAlertConfigurations { get; set; }
        public DbSet<DmsEntitiesRelation> DmsEntitiesRelations { get; set; }
        public DbSet<DmsCustomer> DmsCustomers { get; set; }
        public DbSet<GeneralSetting> GeneralSettings { get; set; }
        public DbSet<TblSetup> TblSetups { get; set; }
        public DbSet<DmsDocumentTypeXed> DmsDocumentTypeXeds { get; set; }
        public DbSet<DmsDmsDailyOperationLog> DmsDmsDailyOperationLogs { get; set; }

        /// <summary>
        /// Gives the body of the partial step that OnModelCreating calls. These fluent rules take
        /// precedence over conventions and data annotations for the same relationships.
        /// </summary>
        partial void ConfigureCategories(ModelBuilder modelBuilder)
        {
            // Optional settings of a category are cleared when the row they point at is deleted.
            modelBuilder.Entity<DmsCategory>(e =>
            {
                // SetNull needs a nullable key, which each of these ids is. The flow template link
                // is paired with the template's DmsCategories collection, while the others use
                // WithMany() and declare no inverse collection.
                e.HasOne(c => c.FlowTamplate).WithMany(t => t.DmsCategories).HasForeignKey(c => c.FlowTamplateId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(c => c.TemplateFile).WithMany().HasForeignKey(c => c.TemplateFileId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(c => c.DocumentTypes).WithMany().HasForeignKey(c => c.DocumentTypesId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(c => c.SecondaryRegister).WithMany().HasForeignKey(c => c.SecondaryRegisterId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(c => c.OnlineFormPaymentFee).WithMany().HasForeignKey(c => c.OnlineFormPaymentFeeId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(c => c.Classification).WithMany().HasForeignKey(c => c.ClassificationId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(c => c.Group).WithMany().HasForeignKey(c => c.GroupId).OnDelete(DeleteBehavior.SetNull);
                // No OnDelete is given here, so this relationship's delete rule comes from EF's
                // convention for the type of DmsSecondaryRegister.CategoryId.
                e.HasMany(c => c.DmsSecondaryRegisters).WithOne().HasForeignKey(r => r.CategoryId);

                // Rows that belong to a category go with it.
                e.HasMany(c => c.DmsExtraFields).WithOne(f => f.Category).HasForeignKey(f => f.CategoryId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(c => c.DmsCategoriesTranslations).WithOne(t => t.Category).HasForeignKey(t => t.CategoryId).OnDelete(DeleteBehavior.Cascade);
                // Only views that point at the category are deleted; unit-wide views with a null
                // CategoryId are not touched.
                e.HasMany(c => c.DmsPublicViewConfigs).WithOne(v => v.Category).HasForeignKey(v => v.CategoryId).OnDelete(DeleteBehavior.Cascade);
            });

            // A field's translations, values and alerts go with it (its audit rows stay, unlinked); a value's history, alerts and logs with the value.
            modelBuilder.Entity<DmsExtraField>(e =>
            {
                e.HasMany(f => f.DmsExtraFieldsTranslations).WithOne(t => t.ExtraField).HasForeignKey(t => t.ExtraFieldId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(f => f.DmsExtraFieldValues).WithOne(v => v.ExtraField).HasForeignKey(v => v.ExtraFieldId).OnDelete(DeleteBehavior.Cascade);
                // HasMany<AuditLog>() declares no collection on the field, so this link is
                // navigated only from AuditLog.DmsExtraField.
                e.HasMany<AuditLog>().WithOne(l => l.DmsExtraField).HasForeignKey(l => l.DmsExtraFieldId).OnDelete(DeleteBehavior.SetNull);
            });
            modelBuilder.Entity<DmsExtraFieldPendingAlert>(e =>
            {
                // Both keys cascade. Deleting a field removes its alerts both directly and through
                // its values, and deleting only a value removes its alerts while the field stays.
                e.HasOne(a => a.ExtraField).WithMany().HasForeignKey(a => a.ExtraFieldId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(a => a.ExtraFieldValue).WithMany().HasForeignKey(a => a.ExtraFieldValueId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<DmsExtraFieldValue>(e =>
            {
                e.HasMany(v => v.ExtraFieldAuditLogs).WithOne(l => l.ExtraFieldValue).HasForeignKey(l => l.ExtraFieldValueId).OnDelete(DeleteBehavior.Cascade);
                // WithOne() names no navigation and no key is given, so EF picks the key on
                // AuditLog by convention, and SetNull needs that key to be nullable.
                e.HasMany(v => v.AuditLogs).WithOne().OnDelete(DeleteBehavior.SetNull);
            });
            // A standard form survives the deletion of its file folder, with FileFolderId set to
            // null.
            modelBuilder.Entity<DmsCategoryStandardForm>().HasOne(f => f.FileFolder).WithMany().HasForeignKey(f => f.FileFolderId).OnDelete(DeleteBehavior.SetNull);
        }
    }
}
