namespace OBRANOR.Launcher.Diagnostics;

/// <summary>Sends diagnostic reports, keeping on disk what cannot be sent.</summary>
public interface ILauncherReportService
{
    /// <summary>Bundles and sends one report.</summary>
    /// <param name="request">The user's report or a crash's.</param>
    /// <param name="cancellationToken">Cancels the report.</param>
    Task<LauncherReportResult> ReportAsync(DiagnosticReportRequest request, CancellationToken cancellationToken);
}

/// <summary>A diagnostic report to send: the user's own, or one for a crash.</summary>
/// <param name="Crash">The crash reported; null for the user's own report.</param>
public sealed record DiagnosticReportRequest(ClientCrash? Crash)
{
    /// <summary>The user's own problem report.</summary>
    public static DiagnosticReportRequest User { get; } = new((ClientCrash?)null);

    /// <summary>A report for a crash of the client.</summary>
    /// <param name="crash">The crash.</param>
    public static DiagnosticReportRequest ForCrash(ClientCrash crash)
    {
        ArgumentNullException.ThrowIfNull(crash);
        return new DiagnosticReportRequest(crash);
    }
}

/// <summary>What became of a report.</summary>
/// <param name="Uploaded">Whether the bundle was sent.</param>
/// <param name="KeptBundlePath">The bundle kept on disk when it was not sent; otherwise null.</param>
public sealed record LauncherReportResult(bool Uploaded, string? KeptBundlePath);
