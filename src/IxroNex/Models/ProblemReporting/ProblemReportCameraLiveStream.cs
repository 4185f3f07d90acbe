/*
 * Immutable record naming an NVR camera id, its channel and an optional stream name.
 */
namespace IxroNex.Models.ProblemReporting;

public sealed record ProblemReportCameraLiveStream(int NvrCameraId, int Channel, string? StreamName);
