/*
 * Builds and uploads a diagnostic report by combining LauncherReportService with a report builder
 * and crash uploader. These share one file log and one HTTP client, and both are disposed when
 * ReportAsync finishes. The client is created with an infinite timeout, which leaves
 * cancellationToken to stop a slow upload.
 */
using OBRANOR.Launcher.Diagnostics;

namespace OBRANOR.Launcher.Windows;

/// <summary>Uploads a bundled diagnostic report from the no-window GUI executable.</summary>
internal sealed class WindowsLauncherReportService : ILauncherReportService
{
    public async Task<LauncherReportResult> ReportAsync(
        DiagnosticReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using FileLauncherDiagnostics diagnostics = FileLauncherDiagnostics.Create(
            LauncherDiagnosticPaths.LogDirectory);
        using HttpClient httpClient = LauncherHttpTransport.CreateApiClient(Timeout.InfiniteTimeSpan);
        return await new LauncherReportService(
                new DiagnosticReportBuilder(diagnostics),
                new CrashReportUploader(httpClient, diagnostics),
                diagnostics)
            .ReportAsync(request, cancellationToken)
            .ConfigureAwait(false);
    }
}
