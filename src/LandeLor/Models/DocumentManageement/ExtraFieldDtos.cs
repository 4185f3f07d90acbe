/*
 * Carries one category metadata field definition with its display, validation, default-value,
 * API-fill, alert and search settings, plus an optional value for one entry. It holds no logic.
 * Every member is an auto-property, and the parameterless constructor leaves nullable members
 * null, ints at zero and bools false.
 */
namespace LandeLor.Models.DocumentManageement
{
    /// <summary>
    /// A metadata field of a category (DmsExtraField), with its value on one entry where it is
    /// read or written for one.
    /// </summary>
    public class ExtraFieldDTO
    {
        public ExtraFieldDTO() { }

        /// <summary>
        /// Fills only Id (from exDefId), Value, Match and MatchErrorMessage. Every other member
        /// keeps its default, so Name, Regex and Required stay null and OrderNumber stays 0.
        /// </summary>
        public ExtraFieldDTO(int exDefId, string? value, string match, string matchErrorMessage)
        {
            Id = exDefId;
            Value = value;
            Match = match;
            MatchErrorMessage = matchErrorMessage;
        }

        public int Id { get; set; }
        public int? ExtraFieldId { get; set; }
        public int UnitId { get; set; }
        public int CategoryId { get; set; }
        public int? LanguageId { get; set; }
        public string? Name { get; set; }
        public string? Label { get; set; }
        public string? FieldName { get; set; }
        public int? TypeCode { get; set; }
        public int? TypeId { get; set; }
        public int? UiTypeCode { get; set; }
        public bool? Required { get; set; }
        public string? Value { get; set; }
        public string? FieldValue { get; set; }
        /// <summary>
        /// ValueList starts as null rather than an empty list, so readers must test for null before
        /// iterating.
        /// </summary>
        public List<string>? ValueList { get; set; }
        public ConfigCategoryDTO? Category { get; set; }
        public string? FileFolderTab { get; set; }
        public int? DisplayOrder { get; set; }
        /// <summary>
        /// Unlike the nullable DisplayOrder, OrderNumber is a plain int, so an unset value reads as
        /// 0 and can't be told apart from a real 0.
        /// </summary>
        public int OrderNumber { get; set; }
        public int? DataSourceCode { get; set; }
        public string? DataSourceProperties { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public string? ValidationType { get; set; }
        public string? Regex { get; set; }
        public string? Match { get; set; }
        public string? MatchErrorMessage { get; set; }
        public string? DefaultValue { get; set; }
        public bool? DefaultUseCurrentDate { get; set; }
        public bool? SumEnabled { get; set; }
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
        public DateTime? NewAlertConfigurationDateValue { get; set; }
        public string? NewAlertConfigurationDateUnit { get; set; }
        public int? NewAlertConfigurationWarningBeforeOffsetValue { get; set; }
        public string? NewAlertConfigurationWarningBeforeOffsetUnit { get; set; }
        public string? SelectJsonData { get; set; }
        /// <summary>
        /// These two flags, like ClearIncompatibleValues, are plain bools, so an object built
        /// without them holds false rather than null.
        /// </summary>
        public bool ShowInAdvancedSearch { get; set; }
        public bool ShowAsColumnInTable { get; set; }
        public int? AdvancedFilterOrder { get; set; }
        /// <summary>
        /// On a type change, stored values that cannot be converted are cleared instead of
        /// failing the change.
        /// </summary>
        public bool ClearIncompatibleValues { get; set; }
    }
}
