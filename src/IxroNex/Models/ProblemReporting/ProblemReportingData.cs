/*
 * Transfer objects for a submitted problem report: the report itself with a category summary,
 * custom field values, photos and an optional resolution, plus the filter used to query reports.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace IxroNex.Models.ProblemReporting;

public class ProblemReportDto
{
    public int Id { get; set; }
    public int ProblemReportCategoryId { get; set; }

    /// <summary>
    /// Nested collections start empty and Category starts as an empty summary, so none of them is
    /// null on a new instance; only Resolution is nullable.
    /// </summary>
    public ProblemReportCategorySummaryDto Category { get; set; } = new();
    public List<ProblemReportMetadataValueDto> MetadataValues { get; set; } = new();
    public List<ProblemReportPhotoDto> Photos { get; set; } = new();
    public ProblemReportResolutionDto? Resolution { get; set; }

    // Date problemă
    public int? RegistrationNumber { get; set; }
    public string? Code { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Status is a free string that starts as "new".
    /// </summary>
    public string Status { get; set; } = "new";

    // Reporter
    public string? ReporterName { get; set; }
    public string? ReporterEmail { get; set; }
    public string? ReporterPhone { get; set; }
    public string? Address { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? LocationSource { get; set; }

    public DateTime SubmittedAt { get; set; }
    public DateTime? EmailValidatedAt { get; set; }
}

public class ProblemReportCategorySummaryDto
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string Name { get; set; } = null!;
    public string Icon { get; set; } = "report_problem";
    public string Color { get; set; } = "#2563eb";
}

public class ProblemReportMetadataValueDto
{
    public int? Id { get; set; }
    public int? ProblemReportCategoryMetadataId { get; set; }
    /// <summary>
    /// FieldKey, Label and FieldType are carried on the value itself, and the metadata id may be
    /// null.
    /// </summary>
    public string FieldKey { get; set; } = null!;
    public string Label { get; set; } = null!;
    public string FieldType { get; set; } = "text";

    /// <summary>
    /// Each value has three nullable typed slots for text, number and date, and FieldType travels
    /// alongside them.
    /// </summary>
    public string? ValueText { get; set; }
    public decimal? ValueNumber { get; set; }
    public DateTime? ValueDate { get; set; }
}

public class ProblemReportPhotoDto
{
    public int Id { get; set; }
    public string FileName { get; set; } = null!;
    public string? FileUrl { get; set; }
    public string ContentType { get; set; } = null!;
    public long FileSize { get; set; }
    public bool IsPublic { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ProblemReportResolutionDto
{
    public int Id { get; set; }
    public string ResolutionText { get; set; } = null!;
    public int? ResolvedByUserId { get; set; }
    public string? ResolvedByName { get; set; }
    public DateTime ResolvedAt { get; set; }
}

public class ProblemReportFilterRequest
{
    public string? Search { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>
    /// Both category and status come in single-value and multi-value forms, and the arrays default
    /// to empty rather than null when not supplied.
    /// </summary>
    public int[] CategoryIds { get; set; } = Array.Empty<int>();
    public string? Status { get; set; }
    public string[] Statuses { get; set; } = Array.Empty<string>();
    /// <summary>
    /// From and To are optional, and either may be given without the other.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}
