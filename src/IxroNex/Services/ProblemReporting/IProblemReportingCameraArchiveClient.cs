/*
 * A single async call that searches a camera's archive for playback between start and end, given a
 * password and a cancellation token.
 */
using IxroNex.Models.ProblemReporting;

namespace IxroNex.Services.ProblemReporting
{
    public interface IProblemReportingCameraArchiveClient
    {
        Task<ProblemReportingCameraArchiveSearch> FindPlayback(ProblemReportCamera camera, string password, DateTimeOffset start, DateTimeOffset end, CancellationToken ct);
    }
}
