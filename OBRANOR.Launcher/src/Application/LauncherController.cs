using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Application;

/// <summary>
/// Runs one game at a time for the launcher window: launches it, follows it to its end, reports
/// its crash, and keeps what the window shows of it.
/// </summary>
public sealed class LauncherController
{
    private readonly ILauncherGameLaunchService _gameLaunch;
    private readonly ILauncherReportService _reportService;
    private readonly Lock _gate = new();
    private bool _underWay;
    private LauncherStage _stage = LauncherStage.Ready;
    private bool _isLaunching;
    private int _activeRuns;
    private string? _lastFailure;
    private LauncherReportResult? _lastReport;

    /// <summary>Initializes a controller.</summary>
    /// <param name="gameLaunch">Prepares and starts the client.</param>
    /// <param name="reportService">Reports crashes and the user's own problem reports.</param>
    public LauncherController(ILauncherGameLaunchService gameLaunch, ILauncherReportService reportService)
    {
        ArgumentNullException.ThrowIfNull(gameLaunch);
        ArgumentNullException.ThrowIfNull(reportService);
        _gameLaunch = gameLaunch;
        _reportService = reportService;
    }

    /// <summary>Raised after any state below changes; may be raised on any thread.</summary>
    public event EventHandler? Changed;

    /// <summary>The stage of the current or last game run.</summary>
    public LauncherStage Stage
    {
        get { lock (_gate) return _stage; }
    }

    /// <summary>Whether a game is being launched and not yet running.</summary>
    public bool IsLaunching
    {
        get { lock (_gate) return _isLaunching; }
    }

    /// <summary>The number of games running or awaiting their crash report: 0 or 1.</summary>
    public int ActiveRuns
    {
        get { lock (_gate) return _activeRuns; }
    }

    /// <summary>The message of the last run's failure; null once a new run starts.</summary>
    public string? LastFailure
    {
        get { lock (_gate) return _lastFailure; }
    }

    /// <summary>The result of the last crash report or user report.</summary>
    public LauncherReportResult? LastReport
    {
        get { lock (_gate) return _lastReport; }
    }

    /// <summary>
    /// Runs one game to its end. A launch failure or cancel ends in its stage instead of throwing.
    /// </summary>
    /// <param name="clientDirectory">The client folder.</param>
    /// <param name="display">The display the game runs with.</param>
    /// <param name="signIn">How the client enters the game.</param>
    /// <param name="cancellationToken">Cancels the launch, or stops following the running game.</param>
    /// <exception cref="InvalidOperationException">A game is already being launched or running.</exception>
    public async Task PlayAsync(string clientDirectory, GameDisplaySettings display, ClientSignIn signIn,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentNullException.ThrowIfNull(display);
        ArgumentNullException.ThrowIfNull(signIn);
        lock (_gate)
        {
            if (_underWay)
                throw new InvalidOperationException("A game is already being launched or running.");
            _underWay = true;
            _isLaunching = true;
            _lastFailure = null;
        }

        LauncherStage outcome = LauncherStage.Failed;
        string? failure = null;
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
            IClientProcessLifetime lifetime = await _gameLaunch
                .LaunchAsync(clientDirectory, display, signIn, ReportStage, cancellationToken)
                .ConfigureAwait(false);
            await using (lifetime.ConfigureAwait(false))
            {
                Update(() =>
                {
                    _isLaunching = false;
                    _activeRuns = 1;
                    _stage = LauncherStage.GameRunning;
                });
                await lifetime.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                // The run stays active while its crash is reported, so no second game starts
                // before the report of the first is done.
                if (lifetime.Crash is { } crash)
                {
                    ReportStage(LauncherStage.ReportingCrash);
                    LauncherReportResult report = await _reportService
                        .ReportAsync(DiagnosticReportRequest.ForCrash(crash), cancellationToken)
                        .ConfigureAwait(false);
                    Update(() => _lastReport = report);
                }
            }

            outcome = LauncherStage.GameExited;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            outcome = LauncherStage.Cancelled;
        }
        catch (Exception exception)
        {
            failure = exception.Message;
        }
        finally
        {
            Update(() =>
            {
                _stage = outcome;
                _lastFailure = failure;
                _isLaunching = false;
                _activeRuns = 0;
                _underWay = false;
            });
        }
    }

    /// <summary>Sends the user's own problem report.</summary>
    /// <param name="cancellationToken">Cancels the report.</param>
    public async Task<LauncherReportResult> ReportProblemAsync(CancellationToken cancellationToken)
    {
        LauncherReportResult report = await _reportService
            .ReportAsync(DiagnosticReportRequest.User, cancellationToken)
            .ConfigureAwait(false);
        Update(() => _lastReport = report);
        return report;
    }

    private void ReportStage(LauncherStage stage) => Update(() => _stage = stage);

    private void Update(Action change)
    {
        lock (_gate)
            change();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
