namespace OBRANOR.Launcher.Diagnostics;

/// <summary>
/// Bundles a report, uploads it where it can and keeps the bundle on disk where it cannot.
/// </summary>
public sealed class LauncherReportService : ILauncherReportService
{
    private readonly DiagnosticReportBuilder _builder;
    private readonly CrashReportUploader _uploader;
    private readonly ILauncherDiagnostics _diagnostics;

    /// <summary>Initializes a report service.</summary>
    /// <param name="builder">Bundles the report.</param>
    /// <param name="uploader">Sends the bundle.</param>
    /// <param name="diagnostics">Where a kept bundle is recorded.</param>
    public LauncherReportService(DiagnosticReportBuilder builder, CrashReportUploader uploader,
        ILauncherDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(uploader);
        ArgumentNullException.ThrowIfNull(diagnostics);
        _builder = builder;
        _uploader = uploader;
        _diagnostics = diagnostics;
    }

    /// <inheritdoc />
    public async Task<LauncherReportResult> ReportAsync(DiagnosticReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        string bundlePath = await _builder.BuildAsync(request, cancellationToken).ConfigureAwait(false);
        if (!await _uploader.UploadAsync(bundlePath, cancellationToken).ConfigureAwait(false))
        {
            _diagnostics.Write($"Diagnostic report kept at {bundlePath}.");
            return new LauncherReportResult(false, bundlePath);
        }

        try
        {
            File.Delete(bundlePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The report is sent; a bundle that cannot be removed is only left behind.
        }

        return new LauncherReportResult(true, null);
    }
}
