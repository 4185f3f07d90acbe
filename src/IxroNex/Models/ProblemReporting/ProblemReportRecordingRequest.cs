/*
 * Immutable record carrying the start and end of a requested recording period.
 */
namespace IxroNex.Models.ProblemReporting;
public sealed record ProblemReportRecordingRequest(DateTimeOffset StartDate, DateTimeOffset EndDate);
