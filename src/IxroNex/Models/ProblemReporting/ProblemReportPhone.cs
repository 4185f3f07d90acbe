/*
 * Request and response shapes for public problem reports. A validation request names the category,
 * reporter name and email. A submit request adds the report text, optional location, metadata
 * values and an email validation code. Staff requests change status, resolve a report or upload
 * photos. Read models cover the public category form, map items, a report's chat thread and
 * feedback. The feedback dashboard totals counts and an average rating overall and per category,
 * and lists the individual feedback items.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace IxroNex.Models.ProblemReporting;

public class SubmitProblemReportRequest
{
    public int ProblemReportCategoryId { get; set; }
    /// <summary>
    /// Title, Description and the reporter strings have no initializer and are null until set.
    /// </summary>
    public string Title { get; set; }
    public string Description { get; set; }
    public string ReporterName { get; set; }
    public string ReporterEmail { get; set; }
    public string ReporterPhone { get; set; }
    public string Address { get; set; }
    /// <summary>
    /// Nullable decimals, so a report can omit coordinates. LocationSource is a separate free
    /// string beside them.
    /// </summary>
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string LocationSource { get; set; }
    public string PublicReturnUrl { get; set; }
    /// <summary>
    /// Sent with the submission, separate from the validation request that carries only the
    /// category, name and email.
    /// </summary>
    public string EmailValidationCode { get; set; }
    /// <summary>
    /// Starts as an empty list, so a submission without extra metadata still has a non-null
    /// collection.
    /// </summary>
    public List<ProblemReportMetadataValueDto> MetadataValues { get; set; } = new();
}

public class PublicProblemReportValidationRequest
{
    public int ProblemReportCategoryId { get; set; }
    public string ReporterName { get; set; }
    public string ReporterEmail { get; set; }
}

public class UpdateProblemReportStatusRequest
{
    /// <summary>
    /// Defaults to "new", the same default as PublicProblemReportMapItemDto.Status.
    /// </summary>
    public string Status { get; set; } = "new";
    public string Comment { get; set; }
}

public class ResolveProblemReportRequest
{
    public string ResolutionText { get; set; }
}

public class ProblemReportPhotoUploadRequest
{
    /// <summary>
    /// Binds uploaded form files through ASP.NET Core's IFormFile and starts empty.
    /// </summary>
    public List<IFormFile> Files { get; set; } = new();
    /// <summary>
    /// Defaults to true, so photos are public unless the request sets it false.
    /// </summary>
    public bool IsPublic { get; set; } = true;
}

public class PublicProblemReportCategoryDto
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Icon and Color fall back to "report_problem" and a hex colour string when nothing sets them.
    /// </summary>
    public string Icon { get; set; } = "report_problem";
    public string Color { get; set; } = "#2563eb";
    public bool AskLocation { get; set; }
    public bool AllowGpsLocation { get; set; }
    public bool AllowMapPin { get; set; }
    public bool AllowPhotos { get; set; }
    public string DefaultMapArea { get; set; }
    /// <summary>
    /// The map centre and zoom are nullable, so a category may supply only DefaultMapArea text, or
    /// nothing at all.
    /// </summary>
    public decimal? DefaultMapLatitude { get; set; }
    public decimal? DefaultMapLongitude { get; set; }
    public int? DefaultMapZoom { get; set; }
    public List<ProblemReportCategoryMetadataDto> Metadata { get; set; } = new();
}

public class PublicProblemReportMapItemDto
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable, while Code is a plain string, so an item can have a code without a registration
    /// number.
    /// </summary>
    public int? RegistrationNumber { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public string Status { get; set; } = "new";
    public string Description { get; set; }
    public DateTime SubmittedAt { get; set; }
    public string Address { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    /// <summary>
    /// Category starts as a new object, but Resolution has no initializer and stays null until set.
    /// </summary>
    public ProblemReportCategorySummaryDto Category { get; set; } = new();
    public ProblemReportResolutionDto Resolution { get; set; }
}

public class ProblemReportChatMessageDto
{
    public int Id { get; set; }
    /// <summary>
    /// These are plain strings, and null! only silences the warning, so every message must have
    /// them set.
    /// </summary>
    public string SenderType { get; set; } = null!;
    public string SenderName { get; set; } = null!;
    public string Message { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}

public class ProblemReportChatDto
{
    public int ReportId { get; set; }
    public int? RegistrationNumber { get; set; }
    public string Code { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string CategoryName { get; set; } = null!;
    public string Status { get; set; } = null!;
    public List<ProblemReportChatMessageDto> Messages { get; set; } = new();
}

public class SendProblemReportChatMessageRequest
{
    public string Message { get; set; } = null!;
}

public class PublicProblemReportFeedbackDto
{
    public int? RegistrationNumber { get; set; }
    public string Code { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string CategoryName { get; set; } = null!;
    /// <summary>
    /// Rating, Comment and SubmittedAt can all be null, so this view can describe a report that has
    /// no feedback yet.
    /// </summary>
    public int? Rating { get; set; }
    public string Comment { get; set; }
    public DateTime? SubmittedAt { get; set; }
}

public class SubmitProblemReportFeedbackRequest
{
    /// <summary>
    /// A plain int, so a missing rating binds as 0. This type does not check its range.
    /// </summary>
    public int Rating { get; set; }
    public string Comment { get; set; }
}

public class ProblemReportFeedbackItemDto
{
    public int ReportId { get; set; }
    public int CategoryId { get; set; }
    public int? RegistrationNumber { get; set; }
    public string Code { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string Status { get; set; } = null!;
    public string CategoryName { get; set; } = null!;
    public string ReporterName { get; set; } = null!;
    public string ReporterEmail { get; set; } = null!;
    /// <summary>
    /// ClosedAt is required while ResolvedAt and SentAt are nullable. EmailSent and
    /// FeedbackSubmitted are kept as flags beside the dates.
    /// </summary>
    public DateTime ClosedAt { get; set; }
    public int? Rating { get; set; }
    public string Comment { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? AddressSummary { get; set; }
    public ProblemReportCategorySummaryDto Category { get; set; } = new();
    public DateTime? ResolvedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public bool EmailSent { get; set; }
    public bool FeedbackSubmitted { get; set; }
}

public class ProblemReportFeedbackCategorySummaryDto
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = null!;
    public string CategoryColor { get; set; } = null!;
    public int EligibleCount { get; set; }
    public int ResponseCount { get; set; }
    public int MissingCount { get; set; }
    public int BadCount { get; set; }
    public int NeutralCount { get; set; }
    public int GoodCount { get; set; }
    /// <summary>
    /// ResponseRate is an int while AverageRating is a decimal, so the rate holds no fraction.
    /// </summary>
    public int ResponseRate { get; set; }
    public decimal AverageRating { get; set; }
}

public class ProblemReportFeedbackDashboardDto
{
    /// <summary>
    /// Overall totals across every category in Categories, followed by the per-report items.
    /// </summary>
    public int EligibleCount { get; set; }
    public int ResponseCount { get; set; }
    public int MissingCount { get; set; }
    public int BadCount { get; set; }
    public int NeutralCount { get; set; }
    public int GoodCount { get; set; }
    public int ResponseRate { get; set; }
    public decimal AverageRating { get; set; }
    public List<ProblemReportFeedbackCategorySummaryDto> Categories { get; set; } = new();
    public List<ProblemReportFeedbackItemDto> Items { get; set; } = new();
}
