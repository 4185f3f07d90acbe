/*
 * Transfer objects for problem-report categories: a full category view with its rights, custom
 * metadata fields, alert recipients and per-principal permissions. Separate request bodies carry
 * the core settings or each of those lists. The result type pairs an embed key with generated
 * JavaScript text.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace IxroNex.Models.ProblemReporting;

public class ProblemReportCategoryDto
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    /// <summary>
    /// Icon and Color start with the same defaults used by the save request and
    /// ProblemReportCategorySummaryDto.
    /// </summary>
    public string Icon { get; set; } = "report_problem";
    public string Color { get; set; } = "#2563eb";
    public int SortOrder { get; set; }
    /// <summary>
    /// The boolean flags here start false, whereas the save request defaults most of them to true.
    /// </summary>
    public bool IsActive { get; set; }
    public bool IsPublicFormEnabled { get; set; }
    public bool IsPublicMapEnabled { get; set; }
    public bool AskLocation { get; set; }
    public bool AllowGpsLocation { get; set; }
    public bool AllowMapPin { get; set; }
    public bool AllowPhotos { get; set; }
    public int PublicMapMonths { get; set; }
    public string? DefaultMapArea { get; set; }
    public decimal? DefaultMapLatitude { get; set; }
    public decimal? DefaultMapLongitude { get; set; }
    public int? DefaultMapZoom { get; set; }
    public string? EmbedKey { get; set; }
    public DateTime CreatedAt { get; set; }
    public int CreatedByUserId { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int? UpdatedByUserId { get; set; }
    /// <summary>
    /// Rights is never null on a new instance, and the three lists start empty rather than null.
    /// </summary>
    public ProblemReportCategoryRightsDto Rights { get; set; } = new();
    public List<ProblemReportCategoryMetadataDto> Metadata { get; set; } = new();
    public List<ProblemReportCategoryAlertDto> Alerts { get; set; } = new();
    public List<ProblemReportCategoryPermissionDto> Permissions { get; set; } = new();
}

public class SaveProblemReportCategoryRequest
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string Icon { get; set; } = "report_problem";
    public string Color { get; set; } = "#2563eb";
    public int SortOrder { get; set; }
    /// <summary>
    /// A new save request enables the category, its public form and map, location asking, GPS, map
    /// pins and photos unless the body sets them otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsPublicFormEnabled { get; set; } = true;
    public bool IsPublicMapEnabled { get; set; } = true;
    public bool AskLocation { get; set; } = true;
    public bool AllowGpsLocation { get; set; } = true;
    public bool AllowMapPin { get; set; } = true;
    public bool AllowPhotos { get; set; } = true;
    /// <summary>
    /// When omitted, the public map window defaults to 12 months and the map zoom defaults to 14.
    /// </summary>
    public int PublicMapMonths { get; set; } = 12;
    public string? DefaultMapArea { get; set; }
    public decimal? DefaultMapLatitude { get; set; }
    public decimal? DefaultMapLongitude { get; set; }
    public int? DefaultMapZoom { get; set; } = 14;
}

public class ProblemReportCategoryMetadataDto
{
    public int? Id { get; set; }
    public string FieldKey { get; set; } = null!;
    public string Label { get; set; } = null!;
    public string FieldType { get; set; } = "text";
    public string? Placeholder { get; set; }
    public string? HelpText { get; set; }
    public bool IsRequired { get; set; }
    public bool IsPublic { get; set; } = true;
    public int SortOrder { get; set; }
    /// <summary>
    /// Options and validation rules travel as raw JSON strings, not as parsed objects.
    /// </summary>
    public string? OptionsJson { get; set; }
    public string? ValidationJson { get; set; }
}

public class SaveProblemReportCategoryMetadataRequest
{
    public List<ProblemReportCategoryMetadataDto> Metadata { get; set; } = new();
}

public class ProblemReportCategoryAlertDto
{
    public int? Id { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Declared nullable yet initialised to null!, so DisplayName starts as null.
    /// </summary>
    public string? DisplayName { get; set; } = null!;
    /// <summary>
    /// The channel is a free string defaulting to "Email", and both Email and Phone are optional.
    /// </summary>
    public string AlertChannel { get; set; } = "Email";
    public bool IsActive { get; set; } = true;
}

public class SaveProblemReportCategoryAlertsRequest
{
    public List<ProblemReportCategoryAlertDto> Alerts { get; set; } = new();
}

public class ProblemReportCategoryPermissionDto
{
    public int? Id { get; set; }
    /// <summary>
    /// PrincipalType is a free string defaulting to "User", and a new entry grants view only.
    /// </summary>
    public string PrincipalType { get; set; } = "User";
    public int PrincipalId { get; set; }
    public bool CanView { get; set; } = true;
    public bool CanEdit { get; set; }
    public bool CanResolve { get; set; }
    public bool CanManageCategory { get; set; }
}

public class SaveProblemReportCategoryPermissionsRequest
{
    public List<ProblemReportCategoryPermissionDto> Permissions { get; set; } = new();
}

public class ProblemReportCategoryRightsDto
{
    /// <summary>
    /// Holds the same four flags as a permission entry, but without a principal.
    /// </summary>
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
    public bool CanResolve { get; set; }
    public bool CanManageCategory { get; set; }
}

public class GenerateProblemReportJsResult
{
    public string EmbedKey { get; set; } = null!;
    public string Js { get; set; } = null!;
}
