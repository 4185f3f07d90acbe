/*
 * Holds the data shapes for configuring categories. ConfigCategoryDTO carries one category's whole
 * settings, from numbering and registers to online forms, signatures, merging of outgoing files
 * and public verification. Smaller classes carry translations, table columns and public registry
 * views, lookup choices, workflow-set metadata values and numeric field statistics. The enums fix
 * integer codes for metadata types and data sources. None of the types has behavior beyond
 * property defaults.
 */
namespace LandeLor.Models.DocumentManageement;

public class ConfigCategoryDTO
{
    public string? Abbreviation { get; set; }
    public DateTime? ActEndDate { get; set; }
    public DateTime? ActStartDate { get; set; }
    public bool? Active { get; set; }
    public List<string> AddFileMethods { get; set; } = new();
    public string? AddFileTemplateFillMode { get; set; }
    public bool AddMicroworkflows { get; set; }
    public string? AddToGroupLabel { get; set; }
    public string? AiSettings { get; set; }
    public bool AllowAdvancedFilters { get; set; }
    public List<string> AllowedAddFileMethods { get; set; } = new();
    public List<string> AllowedSignatureTypes { get; set; } = new();
    public decimal ApprovalPercentFromTax { get; set; }
    public bool ApproveWithoutFile { get; set; }
    public string? ApproverElectronicName { get; set; }
    public bool? Archived { get; set; }
    public string? AttachmentNumberingFormat { get; set; }
    public string? AttachmentSeparator { get; set; }
    public bool AutoRegistrationForAll { get; set; }
    public bool AutomaticNumberingGenerateSeries { get; set; }
    public string? AutomationPagePlacement { get; set; }
    public string? AutomationsSettings { get; set; }
    /// <summary>
    /// CategoryDepartments and Departments are both nullable lists of CategoryDepartmentDto, kept
    /// as separate properties beside DepartmentIds.
    /// </summary>
    public List<CategoryDepartmentDto>? CategoryDepartments { get; set; }
    public int CategoryId { get; set; }
    public string? CategoryKind { get; set; }
    /// <summary>
    /// Has no initializer, unlike most lists here, so it is null on a new instance; the same holds
    /// for ListGroupScopeIds and ProductViewAttachOptions.
    /// </summary>
    public List<int> ChatbotIds { get; set; }
    public bool? ChatbotKnowledgeEnabled { get; set; }
    public int? ClassificationId { get; set; }
    public string? ClassificationName { get; set; }
    public string? CreateConditionRule { get; set; }
    public DateTime? CreatedDate { get; set; }
    public string? CreatedPerson { get; set; }
    /// <summary>
    /// A plain int, so an unset calendar reads 0 rather than null.
    /// </summary>
    public int DeadlineCalendarID { get; set; }
    public string? DefaultTemplateFillMode { get; set; }
    public List<int> DepartmentIds { get; set; } = new();
    public List<CategoryDepartmentDto>? Departments { get; set; }
    public string? Description { get; set; }
    public string? Division { get; set; }
    public int? DocumentTypeId { get; set; }
    public string? DocumentTypeName { get; set; }
    public List<int> DocumentTypeXRequired { get; set; } = new();
    public bool Electronic { get; set; }
    public int FileFolderCount { get; set; }
    public string? FileName { get; set; }
    public string? FilePrefixRule { get; set; }
    public int? FlowTamplateId { get; set; }
    public string? FlowTemplateName { get; set; }
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    public bool? HasOnlineForm { get; set; }
    public string? HiddenChartKeys { get; set; }
    public bool HideAppliedFilters { get; set; }
    public bool HideQuickStats { get; set; }
    public int Id { get; set; }
    public bool IsDirectoryCreate { get; set; }
    public bool? IsLeaf { get; set; }
    public bool IsLinear { get; set; }
    /// <summary>
    /// These counters are non-nullable ints and read 0 until set.
    /// </summary>
    public int LastArchivalNumbering { get; set; }
    public int LastMainNumbering { get; set; }
    public int LastSigningSequence { get; set; }
    public List<int> ListGroupScopeIds { get; set; }
    public int? MainCategoryId { get; set; }
    public string? MainNumberingFormat { get; set; }
    public int? MainResetCycleId { get; set; }
    public bool MergeOutgoingFilesEditOnTab { get; set; }
    public bool MergeOutgoingFilesEnabled { get; set; }
    public bool MergeOutgoingFilesReorderAllowed { get; set; }
    public int MetadataCount { get; set; }
    public string? ModalView { get; set; }
    public string? Name { get; set; }
    public int? OnlineFormDraftRetentionDays { get; set; }
    public string? OnlineFormMode { get; set; }
    public PaymentFeeDto? OnlineFormPaymentFee { get; set; }
    public int? OnlineFormPaymentFeeId { get; set; }
    /// <summary>
    /// Starts empty, so an online form with no required attachment categories gives an empty list
    /// rather than null.
    /// </summary>
    public List<int> OnlineFormRequiredAttachmentCategoryIds { get; set; } = new();
    public bool? OnlineFormRequiresAttachments { get; set; }
    public bool? OnlineFormRequiresPayment { get; set; }
    public int? PosId { get; set; }
    public string? Position { get; set; }
    public List<string> ProductViewAttachOptions { get; set; }
    public bool PublicVerifyOnlyFinal { get; set; }
    public bool ReferenceAutofillEnabled { get; set; }
    public string? ReferenceAutofillLabel { get; set; }
    public bool RegisterExistingFilesEnabled { get; set; }
    public string? Responsible { get; set; }
    public int? RetentionPeriod { get; set; }
    public int? RootCategoryId { get; set; }
    public int? RootResetCycleId { get; set; }
    public string? ScanAmountType { get; set; }
    public int ScanAmountValue { get; set; }
    public string? ScanMode { get; set; }
    public int? SecondaryRegisterId { get; set; }
    public List<int> SecondaryRegisterIds { get; set; } = new();
    public string? SecondaryRegisterName { get; set; }
    public bool ShowImportantFilter { get; set; }
    public List<string> SignatureTypes { get; set; } = new();
    public string? SigningSequenceFormat { get; set; }
    public bool SortPetentsAlphabetically { get; set; }
    public string? SpvSettings { get; set; }
    public ConfigCategoryStatus Status { get; set; }
    public string? SupportingNumberingFormat { get; set; }
    public string? TaskSettings { get; set; }
    public int? TemplateFileId { get; set; }
    public string? TemplateFileName { get; set; }
    public int? UnitId { get; set; }
    public bool UseAutomaticNumbering { get; set; }
}

/// <summary>An id with its display name (languages, units, document types ...).</summary>
public class GeneralObjDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class CategoryTrDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>
    /// Language is an Id and Name pair, whereas AppConstants.DefaultLanguageSymbol is a string
    /// symbol, so the two cannot be compared directly.
    /// </summary>
    public GeneralObjDTO? Language { get; set; }
}

public class ColumnConfigItem
{
    /// <summary>
    /// Code starts as an empty string, never null on a new instance; the width is a number, with
    /// its unit in a separate string.
    /// </summary>
    public string Code { get; set; } = "";
    public string? Header { get; set; }
    public int? Width { get; set; }
    public string? WidthUnit { get; set; }
    public bool? Wrap { get; set; }
    public bool? Chip { get; set; }
    public string? AccentColor { get; set; }
    public bool? AlwaysVisible { get; set; }
}

public class PublicViewConfigDto
{
    public string? Key { get; set; }
    public int? CategoryId { get; set; }
    public string? RegistryName { get; set; }
    /// <summary>
    /// SelectedCodes, Headers and Widths are separate nullable lists, and nothing in the type keeps
    /// them the same length. Code pairing them by index must check each count.
    /// </summary>
    public List<string>? SelectedCodes { get; set; }
    public List<string>? Headers { get; set; }
    public List<int>? Widths { get; set; }
    public List<ColumnConfigItem>? ColumnConfig { get; set; }
    /// <summary>
    /// Nullable, so an absent refresh interval reads null rather than 0.
    /// </summary>
    public int? RefreshSec { get; set; }
    public int? FileFolderId { get; set; }
    public bool UseLabelsAsHeaders { get; set; }
    public bool PublicFilesEnabled { get; set; }
    public bool AnonymizePublicFiles { get; set; }
    public bool PublicConnectionsEnabled { get; set; }
    public bool IsActive { get; set; }
    public string? Version { get; set; }
}

public class PublicPayloadPreviewRequest
{
    public List<string>? SelectedCodes { get; set; }
    public int? FileFolderId { get; set; }
}

/// <summary>A column a public registry can show.</summary>
public class PublicFieldOptionDto
{
    /// <summary>
    /// Code and Type start as empty strings, so a new option never holds null in them.
    /// </summary>
    public string Code { get; set; } = "";
    public string? Label { get; set; }
    public string Type { get; set; } = "";
    public int? SourceId { get; set; }
}

public enum ConfigCategoryStatus
{
    /// <summary>
    /// The only member, at value 0. Any unset ConfigCategoryStatus, such as
    /// ConfigCategoryDTO.Status on a new instance, therefore reads ACTIVE.
    /// </summary>
    ACTIVE
}

/// <summary>One choice of a data-source field (a person, user, building, address or company).</summary>
public class LookupOptionDTO
{
    /// <summary>
    /// A string defaulting to empty, unlike the int ids elsewhere here.
    /// </summary>
    public string Id { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>A metadata value set by a workflow (rule or form), typed as the field.</summary>
public class ExtraFieldWorkflowDTO
{
    public int Id { get; set; }
    public int ExtraFieldId { get; set; }
    /// <summary>
    /// A nullable int, not the ExtraFieldTypeCode enum, so a cast is needed to compare it with
    /// those members.
    /// </summary>
    public int? ExtraFieldTypeCode { get; set; }
    public int? ExtraFieldRangeTypeId { get; set; }
    public bool? IsRequired { get; set; }
    public string? DataSourceProperties { get; set; }
    /// <summary>
    /// The untyped Value string sits beside one nullable slot per kind of value. IntValue is long,
    /// so it holds numbers past int's range of about 2.1 billion.
    /// </summary>
    public string? Value { get; set; }
    public string? StringValue { get; set; }
    public long? IntValue { get; set; }
    public decimal? NumberValue { get; set; }
    public DateTime? DateTimeValue { get; set; }
    public bool? BooleanValue { get; set; }
}

public class ExtraFieldTrDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int? ExtraFieldId { get; set; }
    public GeneralObjDTO? Language { get; set; }
}

/// <summary>Count, sum, minimum and maximum of a numeric field's stored values.</summary>
public class SummaryExtraFieldForStatsDto
{
    public int ExtraFieldId { get; set; }
    public string? Name { get; set; }
    public int? Order { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Sum is non-nullable and reads 0 by default, while Min and Max are nullable, so a field with
    /// Count 0 can report null bounds beside a 0 sum.
    /// </summary>
    public decimal Sum { get; set; }
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }
}

public static class GeneralStatuses
{
    /// <summary>How a workflow rule gives a metadata value: a range rule or one of the choices.</summary>
    public enum RangeType
    {
        /// <summary>
        /// Choice is the only named value. default(RangeType) is 0, which names no member, so an
        /// unset RangeType prints as "0".
        /// </summary>
        Choice = 2
    }
}

public static class AppConstants
{
    /// <summary>The language of the default translations.</summary>
    public const string DefaultLanguageSymbol = "ro";
}

/// <summary>The metadata field types (DmsExtraField.TypeCode).</summary>
public enum ExtraFieldTypeCode
{
    /// <summary>
    /// Values are explicit and skip 0, 1, 5, 7, 8 and 10. Casting one of those ints yields an
    /// unnamed value, which Enum.IsDefined reports as false.
    /// </summary>
    Integer = 2,
    Decimal = 3,
    DateTime = 4,
    YesNo = 6,
    /// <summary>
    /// Calculated is 9, the same number as ExtendedMetadataTypeCode.Sum and
    /// DynamicListDataType.Number, so an int cast between these enums maps 9 onto those members.
    /// </summary>
    Calculated = 9,
    Table = 11
}

/// <summary>The extended metadata types (see ExtendedMetadata).</summary>
public enum ExtendedMetadataTypeCode
{
    Sum = 9
}

/// <summary>The value types of a workflow's metadata list; Number is the calculated (Sum) number.</summary>
public enum DynamicListDataType
{
    Number = 9
}

/// <summary>Where a data-source field (DataSourceCode) takes its choices from.</summary>
public enum ExtraFieldDataSource
{
    /// <summary>
    /// Numbered 1 to 6, so 0, the default of an unset field, names no source.
    /// </summary>
    Persons = 1,
    Users = 2,
    Buildings = 3,
    Addresses = 4,
    Companies = 5,
    GpsLocation = 6
}

// Named by IShareConfigService, which nothing implements or calls.
public class UnitShareConfigDto
{
}
