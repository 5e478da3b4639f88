/*
 * Drives LauncherController through fake launch, process and report services to check the stage
 * sequence the window sees and the controller's run counters. FakeLaunchService reports the launch
 * stages and can run Fault right after CheckingClient. FakeLifetime runs WhileRunning before it
 * sets its crash when waited on, and FakeReportService records requests and returns one fixed
 * result. Hooks inside these fakes let the tests check IsLaunching and ActiveRuns while the game
 * runs or a crash is being reported, not only after PlayAsync returns.
 */
using OBRANOR.Launcher.Application;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Tests;

public sealed class LauncherControllerTests
{
    private static readonly GameDisplaySettings Display = new(new DisplayResolution(1024, 768), false);

    [Fact]
    public async Task CleanRunPassesTheStagesOnAndEndsInGameExited()
    {
        var lifetime = new FakeLifetime(crash: null);
        var reports = new FakeReportService();
        var controller = new LauncherController(new FakeLaunchService(lifetime), reports);
        List<LauncherStage> stages = Follow(controller);
        // While the game runs the launch itself is over (IsLaunching false) but one run is active,
        // and a second PlayAsync throws InvalidOperationException.
        lifetime.WhileRunning = async () =>
        {
            Assert.Equal((false, 1), (controller.IsLaunching, controller.ActiveRuns));
            // A second game is refused while one runs.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                controller.PlayAsync("client", Display, ClientSignIn.InClientDialog, CancellationToken.None));
        };

        await controller.PlayAsync("client", Display, ClientSignIn.InClientDialog, CancellationToken.None);

        // Ready is the stage seen at the first change notification and GameExited ends the list;
        // with no crash there is no ReportingCrash stage.
        Assert.Equal([LauncherStage.Ready, LauncherStage.CheckingClient, LauncherStage.PreparingConfiguration,
            LauncherStage.StartingClient, LauncherStage.GameRunning, LauncherStage.GameExited], stages);
        Assert.Equal((false, 0, null), (controller.IsLaunching, controller.ActiveRuns, controller.LastFailure));
        Assert.Empty(reports.Requests);
        // The controller disposes the process lifetime once the game has exited.
        Assert.True(lifetime.Disposed);
    }

    [Fact]
    public async Task CrashIsReportedBeforeGameExited()
    {
        // A crash carrying only an exit code and a time, with no process name or dump path.
        var crash = new ClientCrash(-1073741819, null, null, DateTimeOffset.UtcNow);
        var lifetime = new FakeLifetime(crash);
        var reports = new FakeReportService();
        var controller = new LauncherController(new FakeLaunchService(lifetime), reports);
        List<LauncherStage> stages = Follow(controller);
        // The run still counts as active while the crash is reported, so ActiveRuns falls to 0
        // only after reporting.
        reports.WhileReporting = () => Assert.Equal(1, controller.ActiveRuns);

        await controller.PlayAsync("client", Display, ClientSignIn.InClientDialog, CancellationToken.None);

        // Only the last three stages are checked: reporting falls between running and exit.
        Assert.Equal([LauncherStage.GameRunning, LauncherStage.ReportingCrash, LauncherStage.GameExited],
            stages[^3..]);
        Assert.Same(crash, Assert.Single(reports.Requests).Crash);
        // LastReport is the very result object the report service returned.
        Assert.Same(reports.Result, controller.LastReport);
        Assert.Equal(0, controller.ActiveRuns);
    }

    [Theory]
    [InlineData(false, LauncherStage.Failed, "The client folder is damaged.")]
    [InlineData(true, LauncherStage.Cancelled, null)]
    public async Task LaunchThatDoesNotStartEndsInItsStage(bool cancel, LauncherStage expected, string? failure)
    {
        using var cancellation = new CancellationTokenSource();
        // No lifetime is given because Fault throws right after CheckingClient, before the
        // lifetime would be returned.
        var launch = new FakeLaunchService(null)
        {
            Fault = cancel
                ? () => { cancellation.Cancel(); cancellation.Token.ThrowIfCancellationRequested(); }
                : () => throw new InvalidDataException("The client folder is damaged.")
        };
        var controller = new LauncherController(launch, new FakeReportService());

        await controller.PlayAsync("client", Display, ClientSignIn.InClientDialog, cancellation.Token);

        // An InvalidDataException ends in Failed with its message kept as LastFailure; cancelling
        // the caller's token ends in Cancelled with no failure message.
        Assert.Equal((expected, failure), (controller.Stage, controller.LastFailure));
        Assert.Equal((false, 0), (controller.IsLaunching, controller.ActiveRuns));
    }

    /// <summary>The stages the window sees, each once in a row.</summary>
    private static List<LauncherStage> Follow(LauncherController controller)
    {
        var stages = new List<LauncherStage>();
        controller.Changed += (_, _) =>
        {
            // Changed can fire more than once per stage, so only changes of stage are added.
            if (stages.Count == 0 || stages[^1] != controller.Stage)
                stages.Add(controller.Stage);
        };
        return stages;
    }

    private sealed class FakeLaunchService(FakeLifetime? lifetime) : ILauncherGameLaunchService
    {
        public Action? Fault { get; init; }

        public async Task<IClientProcessLifetime> LaunchAsync(string clientDirectory, GameDisplaySettings display,
            ClientSignIn signIn, Action<LauncherStage> reportStage, CancellationToken cancellationToken)
        {
            // Lets LaunchAsync return to the controller before any stage is reported, as an
            // asynchronous launch would.
            await Task.Yield();
            reportStage(LauncherStage.CheckingClient);
            Fault?.Invoke();
            reportStage(LauncherStage.PreparingConfiguration);
            reportStage(LauncherStage.StartingClient);
            return lifetime!;
        }
    }

    private sealed class FakeLifetime(ClientCrash? crash) : IClientProcessLifetime
    {
        public Func<Task>? WhileRunning { get; set; }

        public bool Disposed { get; private set; }

        public int ProcessId => 42;

        public ClientCrash? Crash { get; private set; }

        public async Task WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            if (WhileRunning is not null)
                await WhileRunning();
            // Crash is set only after WhileRunning finishes, so it reads null while the game is
            // running.
            Crash = crash;
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class FakeReportService : ILauncherReportService
    {
        public List<DiagnosticReportRequest> Requests { get; } = [];

        public LauncherReportResult Result { get; } = new(true, null);

        public Action? WhileReporting { get; set; }

        public Task<LauncherReportResult> ReportAsync(DiagnosticReportRequest request,
            CancellationToken cancellationToken)
        {
            // Runs before the request is recorded, while the controller is in its reporting step.
            WhileReporting?.Invoke();
            Requests.Add(request);
            return Task.FromResult(Result);
        }
    }
}
