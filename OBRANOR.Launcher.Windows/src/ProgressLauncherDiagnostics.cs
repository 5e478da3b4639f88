/*
 * Wraps another diagnostics sink. Messages and stages go to the inner sink first; each diagnostic
 * stage is then turned into a coarser UI stage and passed to a callback. Because the inner call
 * comes before the mapping, an unmapped stage is still logged before the exception is thrown.
 */
using OBRANOR.Launcher.Application;
using OBRANOR.Launcher.Diagnostics;

namespace OBRANOR.Launcher.Windows;

internal sealed class ProgressLauncherDiagnostics : ILauncherDiagnostics
{
    private readonly ILauncherDiagnostics _inner;
    private readonly Action<LauncherStage> _reportStage;

    /// <summary>
    /// Both arguments are required. The callback runs synchronously on whichever thread reports the
    /// stage.
    /// </summary>
    public ProgressLauncherDiagnostics(ILauncherDiagnostics inner, Action<LauncherStage> reportStage)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(reportStage);

        _inner = inner;
        _reportStage = reportStage;
    }

    public void Write(string message) => _inner.Write(message);

    public void ReportStage(LauncherDiagnosticStage diagnosticStage)
    {
        _inner.ReportStage(diagnosticStage);
        // Verifying shows as CheckingClient, Preparing as PreparingConfiguration, Starting as
        // StartingClient, and Running and Watching both as GameRunning. A new diagnostic stage
        // throws here until it is mapped.
        var stage = diagnosticStage switch
        {
            LauncherDiagnosticStage.Verifying => LauncherStage.CheckingClient,
            LauncherDiagnosticStage.Preparing => LauncherStage.PreparingConfiguration,
            LauncherDiagnosticStage.Starting => LauncherStage.StartingClient,
            LauncherDiagnosticStage.Running or LauncherDiagnosticStage.Watching => LauncherStage.GameRunning,
            _ => throw new ArgumentOutOfRangeException(
                nameof(diagnosticStage),
                diagnosticStage,
                "The launcher diagnostic stage is unknown.")
        };
        // Reached only for mapped stages. A callback that throws propagates to the reporter after
        // the inner sink has already recorded the stage.
        _reportStage(stage);
    }
}
