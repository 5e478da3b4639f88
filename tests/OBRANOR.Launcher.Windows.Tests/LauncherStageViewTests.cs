/*
 * Checks that each launcher stage maps to its own view code, and that the diagnostic stages of a
 * launch reach the view in order. A fake launch service reports five diagnostic stages through
 * ProgressLauncherDiagnostics, which is given the controller's stage callback. The test records
 * each change of view code raised by the controller's Changed event. The fake then returns itself
 * as a process lifetime that has already exited without a crash. The report service throws if it
 * is ever called, so a clean run must not request a report.
 */
using OBRANOR.Launcher.Application;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;
using OBRANOR.Launcher.Windows.Shell;

namespace OBRANOR.Launcher.Windows.Tests;

public sealed class LauncherStageViewTests
{
    [Fact]
    public void EveryLauncherStageHasItsOwnViewCode()
    {
        // StageCode is applied to every value of the enum; any two stages sharing a code would
        // make the distinct count smaller than the array length.
        string[] codes = [.. Enum.GetValues<LauncherStage>().Select(LauncherUiOutbound.StageCode)];

        Assert.Equal(codes.Length, codes.Distinct().Count());
    }

    [Fact]
    public async Task TheDiagnosticStagesOfALaunchReachTheViewsStages()
    {
        var controller = new LauncherController(new StagedLaunch(), new NoReports());
        List<string> shown = [];
        // As the window does: every change of the controller is drawn with the stage's code.
        controller.Changed += (_, _) =>
        {
            string code = LauncherUiOutbound.StageCode(controller.Stage);
            // Only a change of code is recorded, so several Changed events during one stage add a
            // single entry.
            if (shown.LastOrDefault() != code)
                shown.Add(code);
        };

        await controller.PlayAsync("client", new GameDisplaySettings(new DisplayResolution(1280, 720), true),
            ClientSignIn.InClientDialog, CancellationToken.None);

        Assert.Equal(
            ["ready", "checking-client", "preparing-configuration", "starting-client", "game-running", "game-exited"],
            shown);
    }

    /// <summary>Reports the stages of a launch in the order the launcher does, through the window's mapping.</summary>
    private sealed class StagedLaunch : ILauncherGameLaunchService, ILauncherDiagnostics, IClientProcessLifetime
    {
        /// <summary>
        /// Ignores the directory, display and sign-in arguments and reports all five stages
        /// synchronously before returning.
        /// </summary>
        public Task<IClientProcessLifetime> LaunchAsync(string clientDirectory, GameDisplaySettings display,
            ClientSignIn signIn, Action<LauncherStage> reportStage, CancellationToken cancellationToken)
        {
            var progress = new ProgressLauncherDiagnostics(this, reportStage);
            foreach (LauncherDiagnosticStage stage in new[] { LauncherDiagnosticStage.Verifying,
                         LauncherDiagnosticStage.Preparing, LauncherDiagnosticStage.Starting,
                         LauncherDiagnosticStage.Running, LauncherDiagnosticStage.Watching })
                progress.ReportStage(stage);
            return Task.FromResult<IClientProcessLifetime>(this);
        }

        public void Write(string message) { }
        public void ReportStage(LauncherDiagnosticStage stage) { }
        /// <summary>
        /// A lifetime that is already over: WaitForExitAsync completes at once and Crash is null.
        /// </summary>
        public int ProcessId => 1;
        public ClientCrash? Crash => null;
        public Task WaitForExitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class NoReports : ILauncherReportService
    {
        /// <summary>
        /// Throwing here makes any report request fail the launch test.
        /// </summary>
        public Task<LauncherReportResult> ReportAsync(DiagnosticReportRequest request, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("A clean run sends no report.");
    }
}
