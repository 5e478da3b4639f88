/*
 * Hosts the launcher's web page in a borderless WinForms window and turns the page's requests into
 * launcher work. On load it opens the page, loads settings, starts status polling, updates the
 * launcher itself, resumes the saved account and reads the installed client. After that, page
 * intents drive sign-in, play, client verification and update, problem reports and window moves.
 * All view data lives in fields that ComposeState folds into one state, which PushState sends only
 * after the page is ready and only when it changed. Dialogs raised earlier wait in a queue for
 * Reveal, and closing cancels the one token that start, polling and every intent share.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using OBRANOR.Launcher.Application;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Display;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;
using OBRANOR.Launcher.Status;
using OBRANOR.Launcher.Updates;
using OBRANOR.Launcher.Windows.Session;
using OBRANOR.Launcher.Windows.Shell;

namespace OBRANOR.Launcher.Windows;

/// <summary>
/// The launcher window: a borderless form filled by a WebView2 that shows the packaged page. The
/// page asks through web messages (checked by LauncherUiInbound); the window answers with the
/// state, dialog and window messages of LauncherUiOutbound. Everything here runs on the UI thread.
/// </summary>
internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Win32 message for a left press outside the client area; paired with HitCaption as wParam,
    /// the system treats it as a press on the title bar and starts a move.
    /// </summary>
    private const int WmNcLeftButtonDown = 0xA1;
    private const int HitCaption = 0x2;
    /// <summary>
    /// Delay after each status refresh ends, so a slow refresh stretches the real period beyond
    /// half a minute.
    /// </summary>
    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Passed to every HttpUpdateSource built here, for both the launcher's and the client's update
    /// checks.
    /// </summary>
    private static readonly TimeSpan UpdateRequestTimeout = TimeSpan.FromSeconds(60);

    private readonly LauncherController _controller;
    private readonly LauncherSettingsStore _settingsStore;
    private readonly string _defaultClientDirectory;
    private readonly ILauncherDiagnostics _diagnostics;
    private readonly Func<HttpClient> _createApiClient;
    private readonly LauncherAccountSession _account;
    private readonly WebView2 _webView;
    /// <summary>
    /// Cancelled in OnFormClosed and disposed only in Dispose; the start, the polling loop and each
    /// page intent receive its token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Dialogs raised before the page reported ready, kept in order until Reveal drains them.
    /// </summary>
    private readonly Queue<LauncherViewDialog> _pendingDialogs = new();
    /// <summary>
    /// Kept after the start because ServePackagedPage builds every response from it.
    /// </summary>
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Null until LoadSettingsAsync returns; Play, Verify and Browse return early while it is null.
    /// </summary>
    private LauncherSettings? _settings;
    /// <summary>
    /// Set only in the finally of StartAsync, so it becomes true even when the start failed
    /// partway.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True during the startup sequence and during client maintenance; it blocks Play, Browse and a
    /// second maintenance, and makes ComposeState show _progress.
    /// </summary>
    private bool _maintenance;
    /// <summary>
    /// True from a ui-ready message until an allowed navigation; while false, PushState sends
    /// nothing and PostDialog queues.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// False until the first Reveal, so the first window message carries false and every later one
    /// true.
    /// </summary>
    private bool _revealed;
    /// <summary>
    /// When set, it replaces StatusText in the view, and ReportAsync refuses to start while any
    /// busy text is shown.
    /// </summary>
    private string? _busyText;
    private LauncherViewProgress _progress = LauncherViewProgress.None;
    private InstalledClient? _installed;
    private bool _updateAvailable;
    // No account rules are known until the server has answered.
    private LauncherViewServer _server = new(string.Empty, false, null, string.Empty, "Подключение к серверу…", null!);
    /// <summary>
    /// Replaced only when the news content differs, so an unchanged poll leaves the same list
    /// instance in place.
    /// </summary>
    private IReadOnlyList<LauncherViewNews> _news = [];
    /// <summary>
    /// Last state posted; Reveal clears it so a reloaded page receives the full state even if
    /// nothing changed.
    /// </summary>
    private LauncherViewState? _lastState;

    /// <summary>Initializes the window.</summary>
    /// <param name="controller">Runs the game and the problem reports.</param>
    /// <param name="settingsStore">The launcher settings beside the program.</param>
    /// <param name="defaultClientDirectory">The client folder used before one is chosen.</param>
    /// <param name="reportService">The report service; the controller sends every report through it.</param>
    /// <param name="diagnostics">The launcher's log.</param>
    /// <param name="createApiClient">Makes a client of the launcher API.</param>
    public LauncherForm(
        LauncherController controller,
        LauncherSettingsStore settingsStore,
        string defaultClientDirectory,
        ILauncherReportService reportService,
        ILauncherDiagnostics diagnostics,
        Func<HttpClient> createApiClient)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultClientDirectory);
        ArgumentNullException.ThrowIfNull(reportService);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(createApiClient);
        _controller = controller;
        _settingsStore = settingsStore;
        _defaultClientDirectory = defaultClientDirectory;
        _diagnostics = diagnostics;
        _createApiClient = createApiClient;
        // The session stores credentials in a file beside the program and calls PushState itself
        // whenever its screen, form or account changes.
        _account = new LauncherAccountSession(
            createApiClient,
            new SavedCredentialStore(
                Path.Combine(AppContext.BaseDirectory, LauncherProtectedPaths.AccountFileName),
                diagnostics),
            PushState);

        Text = "Портал Аврора";
        Icon = LauncherIcon.Load();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Sizes below are at 96 DPI and scale with the display, so at 144 DPI the 1100 × 680
        // client area grows by half.
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1100, 680);
        BackColor = Color.FromArgb(18, 20, 26);
        // The page's own background shows through before its first paint, so the window never
        // flashes white.
        _webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(_webView);
        // Removed again in OnFormClosed so the controller stops calling into a closed window.
        _controller.Changed += OnControllerChanged;
    }

    /// <inheritdoc />
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            // Any exception other than a close-time cancellation reaches the handler below.
            await StartAsync(_closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The window closed during the start.
        }
        catch (Exception exception)
        {
            _diagnostics.Write($"Launcher start failed ({exception.GetType().Name}): {exception.Message}");
            // With no WebView core there is no page to show a dialog, so a message box reports the
            // fault and the window closes.
            if (_webView.CoreWebView2 is null)
            {
                MessageBox.Show(this, "Окно лаунчера не удалось открыть: " + exception.Message, Text);
                Close();
                return;
            }

            // The page may not have sent ui-ready yet; PostDialog then queues the error until
            // Reveal.
            PostDialog(LauncherViewDialog.Error("Лаунчер не запустился", exception.Message));
        }
    }

    /// <inheritdoc />
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _controller.Changed -= OnControllerChanged;
        // Stops the polling loop, a running start and any intent still awaiting work.
        _closing.Cancel();
        base.OnFormClosed(e);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposed here and not in OnFormClosed, after the cancel there has already run.
            _closing.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Opens the page, then loads the settings and the remembered account, updates the launcher
    /// itself (restarting when it asks to), reads the client and keeps polling the server.
    /// </summary>
    private async Task StartAsync(CancellationToken token)
    {
        // A null browser folder means the installed WebView2 runtime is used; the user data folder
        // comes from LauncherPaths.
        _environment = await CoreWebView2Environment.CreateAsync(null, LauncherPaths.WebViewDataDirectory);
        await _webView.EnsureCoreWebView2Async(_environment);
        var core = _webView.CoreWebView2;
        // Dev tools, context menus, browser keys such as reload, the status bar and zoom are all
        // turned off, so the page behaves as an application surface.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        // Requests that match the UI origin's filter are routed to ServePackagedPage instead of
        // the network.
        core.AddWebResourceRequestedFilter(LauncherUiOrigin.RequestFilter, CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += ServePackagedPage;
        core.WebMessageReceived += OnWebMessage;
        // Only the packaged page may load here; a new page waits for its own ui-ready.
        core.NavigationStarting += (_, args) =>
        {
            args.Cancel = !LauncherUiOrigin.Contains(args.Uri);
            // Cancel is true for any foreign URI, so the flag is kept for those; an allowed
            // navigation, such as a reload, resets it to false.
            _pageReady &= args.Cancel;
        };
        // Marking the request handled without giving it a new window drops every pop-up.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        // Navigation runs in the background; settings load meanwhile, and no state is posted until
        // the page sends ui-ready.
        core.Navigate(LauncherUiOrigin.StartPage.AbsoluteUri);

        // Settings come first because the account resume and the client read below both use
        // _settings.
        _settings = await LoadSettingsAsync(token);
        // Polling is started without awaiting it, so the server panel fills while the update and
        // the client read proceed.
        _ = PollStatusAsync(token);
        // Raised before the self-update so Play, Verify and Browse are refused until the finally
        // below lowers it.
        _maintenance = true;
        try
        {
            if (await UpdateLauncherAsync(token))
            {
                _diagnostics.Write("Launcher updated itself; restarting.");
                // A new copy of the same executable is started, then this window closes; the
                // finally below still runs first.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
                Close();
                return;
            }

            // The login remembered in settings is passed to the session, which decides from its
            // saved credentials whether to sign in again.
            await _account.ResumeAsync(_settings.Login, token);
            await ReadClientAsync(token);
        }
        finally
        {
            // This runs after success, a restart or a fault, so the view always leaves the loading
            // state and _initialized becomes true.
            _maintenance = false;
            _busyText = null;
            _progress = LauncherViewProgress.None;
            _initialized = true;
            PushState();
        }
    }

    /// <summary>
    /// Returns saved settings, or defaults when none exist or the file is unreadable; other
    /// exceptions reach OnLoad.
    /// </summary>
    private async Task<LauncherSettings> LoadSettingsAsync(CancellationToken token)
    {
        try
        {
            if (await _settingsStore.LoadAsync(token) is { } saved)
            {
                return saved;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException
            or UnauthorizedAccessException)
        {
            _diagnostics.Write($"Launcher settings unreadable ({exception.GetType().Name}); defaults used.");
        }

        // Defaults are the given client folder, an empty login and a borderless canvas chosen from
        // the primary display's current mode.
        return new LauncherSettings(
            _defaultClientDirectory,
            string.Empty,
            new GameDisplaySettings(ClientCanvas.Choose(PrimaryDisplay.QueryCurrent()), BorderlessFullscreen: true));
    }

    private async Task SaveSettingsAsync(LauncherSettings settings, CancellationToken token)
    {
        // Assigned before the write, so the new choice holds in memory for this session even if
        // saving fails.
        _settings = settings;
        try
        {
            await _settingsStore.SaveAsync(settings, token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _diagnostics.Write($"Launcher settings not saved ({exception.GetType().Name}).");
            PostDialog(LauncherViewDialog.Warning("Настройки не сохранены", exception.Message));
        }
    }

    /// <summary>Deletes the executable a previous self-update left and applies a newer launcher release.</summary>
    /// <returns>Whether the launcher must restart.</returns>
    private async Task<bool> UpdateLauncherAsync(CancellationToken token)
    {
        // This busy text stays through the account resume and the client read until the finally in
        // StartAsync clears it.
        _busyText = "Проверка обновлений лаунчера…";
        _progress = LauncherViewProgress.Indeterminate;
        PushState();
        try
        {
            // Each call makes its own HTTP client and disposes it when the update ends.
            using var http = LauncherHttpTransport.CreateLauncherUpdateClient();
            var updater = new LauncherSelfUpdater(
                new HttpUpdateSource(
                    http,
                    LauncherSelfUpdater.ChannelFileName,
                    EmbeddedUpdateTrust.CreateLauncherVerifier(),
                    UpdateRequestTimeout),
                new HighestAcceptedReleaseStore(LauncherPaths.ReleaseRevisionPath),
                AppContext.BaseDirectory,
                Environment.ProcessPath ?? throw new InvalidOperationException("The launcher executable path is unavailable."));
            // Removes the executable left by an earlier self-update before looking for a new
            // release.
            await updater.DeleteObsoleteExecutableAsync(token);
            // Elapsed time lets the transfer line work out a rate from the bytes done.
            var started = Stopwatch.StartNew();
            var result = await updater.UpdateAsync(
                new Progress<ClientUpdateProgress>(progress => ShowTransfer(progress, started.Elapsed)),
                token);
            return result.RestartRequired;
        }
        catch (Exception exception) when (IsUpdateFault(exception, token))
        {
            _diagnostics.Write($"Launcher self-update failed ({exception.GetType().Name}): {exception.Message}");
            PostDialog(LauncherViewDialog.Warning("Лаунчер не обновлён", exception.Message));
            return false;
        }
    }

    /// <summary>Reads the installed client's version and whether the published release differs.</summary>
    private async Task ReadClientAsync(CancellationToken token)
    {
        // Every caller has already set _settings: StartAsync loads it first, and
        // MaintainClientAsync and BrowseClientDirectoryAsync check it.
        var directory = _settings!.ClientDirectory;
        // The result is one of Installed, Damaged or Missing, which ComposeState and StatusText
        // switch on; its exceptions are not caught here.
        _installed = await InstalledClient.ReadAsync(
            EmbeddedUpdateTrust.CreateClientVerifier(),
            directory,
            _diagnostics,
            token);
        try
        {
            using var http = LauncherHttpTransport.CreateClientUpdateClient();
            // An update is offered only when the published release is confirmed not to match the
            // local one.
            _updateAvailable = !await CreateClientUpdater(http, directory).IsCurrentAsync(token);
        }
        catch (Exception exception) when (IsUpdateFault(exception, token))
        {
            // With no answer from the update server nothing is offered; Verify still works.
            _diagnostics.Write($"Client release check failed ({exception.GetType().Name}): {exception.Message}");
            _updateAvailable = false;
        }

        // Sends the new version text and update flag even after a failed check.
        PushState();
    }

    /// <summary>
    /// Verify and Update: checks every file of the published release, then fetches the outdated
    /// ones with the transfer line beside the bar.
    /// </summary>
    private async Task MaintainClientAsync(CancellationToken token)
    {
        // Ignored while the start is unfinished, while maintenance runs, or while the game
        // launches or runs.
        if (_settings is not { } settings || !_initialized || _maintenance
            || _controller.IsLaunching || _controller.ActiveRuns > 0)
        {
            return;
        }

        _maintenance = true;
        _busyText = "Проверка файлов клиента…";
        _progress = LauncherViewProgress.Indeterminate;
        PushState();
        try
        {
            using var http = LauncherHttpTransport.CreateClientUpdateClient();
            var updater = CreateClientUpdater(http, settings.ClientDirectory);
            var plan = await updater.PlanAsync(
                new Progress<ClientIntegrityProgress>(progress =>
                {
                    // File counts give the bar; for example, 30 of 120 files checked shows 0.25.
                    _progress = LauncherViewProgress.Fraction((double)progress.CompletedFiles / progress.TotalFiles);
                    PushState();
                }),
                token);
            // After planning, the busy text tells whether files will be fetched.
            _busyText = plan.IsUpToDate ? "Файлы клиента в порядке" : "Загрузка обновления…";
            var started = Stopwatch.StartNew();
            // An up-to-date plan still records the accepted release in the client folder.
            await updater.ApplyAsync(
                plan,
                new Progress<ClientUpdateProgress>(progress => ShowTransfer(progress, started.Elapsed)),
                token);
            // The dialog counts the files in the plan and names its version; an up-to-date plan
            // reports success instead.
            PostDialog(plan.IsUpToDate
                ? LauncherViewDialog.Info("Проверка завершена", "Все файлы клиента в порядке.")
                : LauncherViewDialog.Info("Клиент обновлён", $"Загружено файлов: {plan.Files.Count}. Версия {plan.Version}."));
        }
        catch (Exception exception) when (IsUpdateFault(exception, token))
        {
            _diagnostics.Write($"Client maintenance failed ({exception.GetType().Name}): {exception.Message}");
            PostDialog(LauncherViewDialog.Error("Клиент не обновлён", exception.Message));
        }
        finally
        {
            // Cleared before ReadClientAsync so its PushState already shows the idle view with the
            // new version.
            _maintenance = false;
            _busyText = null;
            _progress = LauncherViewProgress.None;
        }

        // Runs after success or a handled fault, so the version and update flag reflect the folder
        // as it now is.
        await ReadClientAsync(token);
    }

    /// <summary>
    /// One verifier serves both the update source and the updater, and the release store shares its
    /// path with the launcher's self-update.
    /// </summary>
    private static ClientUpdater CreateClientUpdater(HttpClient http, string clientDirectory)
    {
        var verifier = EmbeddedUpdateTrust.CreateClientVerifier();
        return new ClientUpdater(
            new HttpUpdateSource(http, ClientUpdater.ChannelFileName, verifier, UpdateRequestTimeout),
            verifier,
            new HighestAcceptedReleaseStore(LauncherPaths.ReleaseRevisionPath),
            clientDirectory,
            new ClientDisplayStateProvenance(AppContext.BaseDirectory));
    }

    /// <summary>
    /// True for I/O, data, access, HTTP and transport faults and for a timeout-style cancellation;
    /// a cancellation from closing returns false, so callers let it propagate.
    /// </summary>
    private static bool IsUpdateFault(Exception exception, CancellationToken token) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException
            or HttpRequestException or UpdateTransportException
        || (exception is OperationCanceledException && !token.IsCancellationRequested);

    /// <summary>
    /// Builds the bar fraction and transfer line from bytes; an empty transfer counts as done.
    /// </summary>
    private void ShowTransfer(ClientUpdateProgress progress, TimeSpan elapsed)
    {
        // With 25 of 100 bytes complete the fraction is 0.25; a total of zero gives 1 and avoids a
        // division.
        var fraction = progress.TotalByteLength == 0 ? 1 : (double)progress.CompletedByteLength / progress.TotalByteLength;
        _progress = LauncherViewProgress.Transfer(fraction, LauncherTransferLine.Of(progress, elapsed));
        PushState();
    }

    /// <summary>Runs the game with a fresh entry ticket; a failure or a crash report ends in a dialog.</summary>
    private async Task PlayAsync(CancellationToken token)
    {
        // Play needs a signed-in account and no maintenance, launch or running game; otherwise the
        // intent is dropped.
        if (_settings is not { } settings || !_account.SignedIn || _maintenance
            || _controller.IsLaunching || _controller.ActiveRuns > 0)
        {
            return;
        }

        // Kept so that only a report produced by this run leads to a crash dialog.
        var reportBefore = _controller.LastReport;
        await _controller.PlayAsync(
            settings.ClientDirectory,
            settings.Display,
            ClientSignIn.WithEntryTicket(_account.IssueEntryTicketAsync),
            token);
        // A failed launch shows its failure text; only otherwise is a new report looked for.
        if (_controller.Stage == LauncherStage.Failed)
        {
            PostDialog(LauncherViewDialog.Error("Игра не запустилась", _controller.LastFailure ?? "Причина неизвестна."));
        }
        else if (_controller.LastReport is { } report && !ReferenceEquals(report, reportBefore))
        {
            PostDialog(ReportDialog("Игра завершилась сбоем", report));
        }
    }

    private async Task ReportAsync(CancellationToken token)
    {
        // Any busy text, including startup and maintenance, blocks a report; a second Report
        // intent while sending is dropped.
        if (_busyText is not null)
        {
            return;
        }

        _busyText = "Отправка отчёта…";
        PushState();
        try
        {
            PostDialog(ReportDialog("Отчёт о проблеме", await _controller.ReportProblemAsync(token)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or HttpRequestException or InvalidOperationException)
        {
            _diagnostics.Write($"Problem report failed ({exception.GetType().Name}): {exception.Message}");
            PostDialog(LauncherViewDialog.Error("Отчёт не отправлен", exception.Message));
        }
        finally
        {
            _busyText = null;
            PushState();
        }
    }

    /// <summary>
    /// An uploaded report thanks the player; otherwise the warning names the saved bundle file to
    /// attach.
    /// </summary>
    private static LauncherViewDialog ReportDialog(string title, LauncherReportResult result) => result.Uploaded
        ? LauncherViewDialog.Info(title, "Отчёт отправлен разработчикам. Спасибо!")
        : LauncherViewDialog.Warning(
            title,
            $"Отчёт не удалось отправить. Он сохранён в файле {result.KeptBundlePath} — приложите его к сообщению на форуме.");

    /// <summary>Lets the player choose the client folder, saves it and reads the client there.</summary>
    private async Task BrowseClientDirectoryAsync(CancellationToken token)
    {
        // The folder cannot change during maintenance, a launch or a running game.
        if (_settings is not { } settings || _maintenance || _controller.IsLaunching || _controller.ActiveRuns > 0)
        {
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = "Папка клиента игры",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = settings.ClientDirectory,
        };
        // Cancelling the dialog leaves the settings and the client view untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // SaveSettingsAsync assigns _settings first, so the read below already uses the new folder
        // even if the write fails.
        await SaveSettingsAsync(settings with { ClientDirectory = dialog.SelectedPath }, token);
        await ReadClientAsync(token);
    }

    /// <summary>Reads the server panel, news and account rules every half minute while the window is open.</summary>
    private async Task PollStatusAsync(CancellationToken token)
    {
        try
        {
            // The first refresh runs at once; each later one waits StatusInterval after the
            // previous one ends.
            while (true)
            {
                await RefreshStatusAsync(token);
                await Task.Delay(StatusInterval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The window closed.
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // A published endpoint that cannot be used ends the polling; the panel stays offline.
            _diagnostics.Write($"Launcher status polling stopped ({exception.GetType().Name}): {exception.Message}");
        }
    }

    private async Task RefreshStatusAsync(CancellationToken token)
    {
        try
        {
            // The retry helper gets at most three attempts, a two-second TimeSpan and a logger;
            // each attempt makes and disposes its own API client.
            var status = await LauncherNetworkRetry.ExecuteAsync(
                async attemptToken =>
                {
                    using var http = _createApiClient();
                    return await new LauncherStatusHttpClient(http).GetAsync(attemptToken);
                },
                3,
                TimeSpan.FromSeconds(2),
                (attempt, maximum, exception) => _diagnostics.Write(
                    $"Launcher status attempt {attempt}/{maximum} after {exception.GetType().Name}."),
                token);
            // A successful answer marks the server online, with the player count in its line and
            // the account rules it publishes.
            _server = new LauncherViewServer(
                status.Name,
                true,
                status.Players,
                Uptime(status.Uptime),
                $"В игре: {status.Players}",
                status.AccountRules);
            // Each news date is shown as day.month.year with two digits for day and month, under a
            // fixed heading.
            var news = status.News
                .Select(item => new LauncherViewNews(
                    item.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                    "Новости",
                    item.Title,
                    item.Body))
                .ToList();
            // The same news keep the same list, so an unchanged panel does not redraw.
            if (!news.SequenceEqual(_news))
            {
                _news = news;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
            || (exception is OperationCanceledException && !token.IsCancellationRequested))
        {
            // Offline keeps the server name and account rules from the last answer and clears
            // players and uptime.
            _server = _server with { Online = false, Players = null, Uptime = string.Empty, Line = "Сервер недоступен" };
        }

        // Sends the state after success and after a handled failure.
        PushState();
    }

    /// <summary>
    /// From a day up it shows days and hours, below that hours and minutes: 1 day 5 h 30 min gives
    /// "1 д 5 ч", and 3 h 7 min gives "3 ч 7 мин".
    /// </summary>
    private static string Uptime(TimeSpan uptime) => uptime.TotalDays >= 1
        ? $"{(int)uptime.TotalDays} д {uptime.Hours} ч"
        : $"{uptime.Hours} ч {uptime.Minutes} мин";

    /// <summary>Serves the packaged page's files from the embedded resources; anything else is not found.</summary>
    private void ServePackagedPage(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        Stream? content = null;
        string? contentType = null;
        if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) && LauncherUiOrigin.Contains(uri))
        {
            // The path becomes the resource name: /app.js is looked up as ui/app.js and served as
            // text/javascript.
            var name = uri.AbsolutePath.TrimStart('/');
            contentType = Path.GetExtension(name) switch
            {
                ".html" => "text/html",
                ".js" => "text/javascript",
                ".css" => "text/css",
                _ => null,
            };
            // Only the three listed extensions are served; any other file, or a missing resource,
            // gets a 404.
            content = contentType is null ? null : typeof(LauncherForm).Assembly.GetManifestResourceStream("ui/" + name);
        }

        // The response always carries UTF-8 in its content type when a file is found.
        e.Response = content is null
            ? _environment!.CreateWebResourceResponse(null, 404, "Not Found", string.Empty)
            : _environment!.CreateWebResourceResponse(content, 200, "OK", $"Content-Type: {contentType}; charset=utf-8");
    }

    /// <summary>Every page message goes through the codec with its source; a rejection is only logged.</summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The handler is async void, so every exception is caught inside; an escaping one would
        // end the process.
        string? text;
        try
        {
            text = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            // Not a string message: the codec refuses it as malformed.
            text = null;
        }

        // The source is passed along so the codec can refuse messages from other origins; the
        // result carries either an intent or a rejection.
        var result = LauncherUiInbound.Parse(e.Source, text);
        if (result.Intent is not { } intent)
        {
            _diagnostics.Write($"Launcher page message rejected: {result.Rejection} (type {result.Type ?? "unknown"}).");
            return;
        }

        try
        {
            // Intents are not serialized; the guards inside each one refuse work that would
            // overlap.
            await HandleAsync(intent, _closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The window closed while the intent ran.
        }
        catch (Exception exception)
        {
            // The last stop for a fault of one intent, so the window stays open.
            _diagnostics.Write($"Launcher intent {intent.Kind} failed ({exception.GetType().Name}): {exception.Message}");
            PostDialog(LauncherViewDialog.Error("Ошибка", exception.Message));
        }
    }

    /// <summary>
    /// Typed intents with data are matched first, then the rest by kind; an unmatched intent does
    /// nothing.
    /// </summary>
    private async Task HandleAsync(LauncherUiIntent intent, CancellationToken token)
    {
        switch (intent)
        {
            case LauncherUiIntent.SignIn signIn:
                // The login is written to settings only after a successful sign-in, and only when
                // it differs, to spare needless writes.
                if (await _account.SignInAsync(signIn.Login, signIn.Password, signIn.Remember, token)
                    && _settings is { } settings && settings.Login != signIn.Login)
                {
                    await SaveSettingsAsync(settings with { Login = signIn.Login }, token);
                }

                break;
            case LauncherUiIntent.RememberChanged remember:
                _account.ChangeRemember(remember.Remember);
                break;
            case LauncherUiIntent.OpenLink link:
                // The page sends a link key; LauncherCommunityLinks turns it into the address to
                // open.
                OpenLink(LauncherCommunityLinks.Of(link.Link));
                break;
            case LauncherUiIntent.ShowScreen screen:
                _account.ShowScreen(screen.Screen);
                break;
            case LauncherUiIntent.Register register:
                await _account.RegisterAsync(register.Login, register.Email, register.Password, token);
                break;
            case LauncherUiIntent.ConfirmRegistration confirm:
                // Only a confirmed registration posts a dialog; the session handles failures
                // itself.
                if (await _account.ConfirmRegistrationAsync(confirm.Code, token))
                {
                    PostDialog(LauncherViewDialog.Info("Регистрация завершена", "Учётная запись создана. Войдите с её логином и паролем."));
                }

                break;
            case LauncherUiIntent.StartRecovery recovery:
                await _account.StartRecoveryAsync(recovery.Email, token);
                break;
            case LauncherUiIntent.CompleteRecovery complete:
                if (await _account.CompleteRecoveryAsync(complete.Code, complete.Password, token))
                {
                    PostDialog(LauncherViewDialog.Info("Пароль изменён", "Войдите с новым паролем."));
                }

                break;
            // The page has loaded and asks to be shown with the current state.
            case { Kind: LauncherUiIntentKind.UiReady }:
                Reveal();
                break;
            case { Kind: LauncherUiIntentKind.SignOut }:
                _account.SignOut();
                break;
            case { Kind: LauncherUiIntentKind.ResendRegistrationCode }:
                await _account.ResendRegistrationCodeAsync(token);
                break;
            case { Kind: LauncherUiIntentKind.ResendRecoveryCode }:
                await _account.ResendRecoveryCodeAsync(token);
                break;
            case { Kind: LauncherUiIntentKind.Play }:
                await PlayAsync(token);
                break;
            case { Kind: LauncherUiIntentKind.Verify or LauncherUiIntentKind.Update }:
                await MaintainClientAsync(token);
                break;
            case { Kind: LauncherUiIntentKind.Report }:
                await ReportAsync(token);
                break;
            case { Kind: LauncherUiIntentKind.BrowseClientDirectory }:
                await BrowseClientDirectoryAsync(token);
                break;
            case { Kind: LauncherUiIntentKind.WindowDrag }:
                // Hands the pressed button to the window's caption, so the system moves it.
                ReleaseCapture();
                // SendMessage blocks while the system drag loop runs and returns after the button
                // is released.
                SendMessage(Handle, WmNcLeftButtonDown, HitCaption, 0);
                break;
            case { Kind: LauncherUiIntentKind.WindowMinimize }:
                WindowState = FormWindowState.Minimized;
                break;
            case { Kind: LauncherUiIntentKind.WindowClose }:
                // Closing raises OnFormClosed, which cancels the shared token and ends pending
                // work.
                Close();
                break;
        }
    }

    /// <summary>
    /// Opens the address with the shell's default handler; a failure is only logged with its native
    /// code.
    /// </summary>
    private void OpenLink(Uri link)
    {
        try
        {
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception exception)
        {
            _diagnostics.Write($"Link not opened ({exception.NativeErrorCode}).");
        }
    }

    /// <summary>The page has loaded: it is shown (fading in after the first time) and gets the state.</summary>
    private void Reveal()
    {
        // Order matters: mark ready, forget the last state, send the window message, then the full
        // state, then queued dialogs in the order raised.
        _pageReady = true;
        _lastState = null;
        Post(LauncherUiOutbound.Window(_revealed));
        _revealed = true;
        PushState();
        while (_pendingDialogs.TryDequeue(out var dialog))
        {
            Post(LauncherUiOutbound.Dialog(dialog));
        }
    }

    /// <summary>
    /// Posts now if the page is ready, otherwise keeps the dialog for Reveal.
    /// </summary>
    private void PostDialog(LauncherViewDialog dialog)
    {
        if (_pageReady)
        {
            Post(LauncherUiOutbound.Dialog(dialog));
        }
        else
        {
            _pendingDialogs.Enqueue(dialog);
        }
    }

    private void Post(string message)
    {
        // Work that ends after the window closed has no page left to tell.
        if (!IsDisposed)
        {
            // Before the WebView core exists the message is dropped.
            _webView.CoreWebView2?.PostWebMessageAsJson(message);
        }
    }

    /// <summary>The controller may change on any thread; the view is rebuilt on the UI thread.</summary>
    private void OnControllerChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle, so the handle is checked; the call queues PushState
        // on the UI thread and returns at once.
        try
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(PushState));
            }
        }
        catch (InvalidOperationException)
        {
            // The window was closed between the check and the call.
        }
    }

    /// <summary>Sends a fresh view state, unless it equals the last one sent.</summary>
    private void PushState()
    {
        // Nothing is sent before ui-ready; Reveal pushes the state once the page can take it.
        if (!_pageReady)
        {
            return;
        }

        var state = ComposeState();
        // Compared with ==, so repeated pushes from progress reports or polls send nothing when
        // nothing visible changed.
        if (state == _lastState)
        {
            return;
        }

        _lastState = state;
        Post(LauncherUiOutbound.State(state));
    }

    private LauncherViewState ComposeState()
    {
        // One activity value is derived from start, maintenance and controller state and drives
        // the play button, progress and busy flag.
        var activity = LauncherActivities.Of(_initialized, _maintenance, _controller.IsLaunching, _controller.ActiveRuns);
        var display = _settings?.Display;
        return new LauncherViewState(
            _account.Screen,
            LauncherUiOutbound.ActivityCode(activity),
            LauncherUiOutbound.StageCode(_controller.Stage),
            _busyText ?? StatusText(),
            _maintenance ? _progress
                : activity == LauncherActivity.Launching ? LauncherViewProgress.Indeterminate
                : LauncherViewProgress.None,
            new LauncherViewPlay(
                activity == LauncherActivity.Idle && _account.SignedIn && _installed is InstalledClient.Installed,
                activity switch
                {
                    LauncherActivity.Launching => "Запуск…",
                    LauncherActivity.Running => "В игре",
                    _ => "Играть",
                }),
            activity != LauncherActivity.Idle,
            _updateAvailable,
            _account.Account,
            _account.Form,
            _account.Characters,
            _server,
            _installed switch
            {
                InstalledClient.Installed installed => installed.Version,
                InstalledClient.Damaged => "повреждён",
                InstalledClient.Missing => "не установлен",
                _ => string.Empty,
            },
            _news,
            new LauncherViewSettings(
                _settings?.ClientDirectory ?? _defaultClientDirectory,
                display is null
                    ? string.Empty
                    : $"{display.Resolution.Width} × {display.Resolution.Height}, "
                        + (display.BorderlessFullscreen ? "окно без рамки" : "полный экран")));
    }

    /// <summary>
    /// Launch stages come first; after them, the loading text before the start ends, then the
    /// client's state and whether an update waits.
    /// </summary>
    private string StatusText() => _controller.Stage switch
    {
        LauncherStage.CheckingClient => "Проверка клиента…",
        LauncherStage.PreparingConfiguration => "Подготовка настроек…",
        LauncherStage.StartingClient => "Запуск клиента…",
        LauncherStage.GameRunning => "Игра запущена",
        LauncherStage.ReportingCrash => "Отправка отчёта о сбое…",
        LauncherStage.Cancelled => "Запуск отменён",
        LauncherStage.Failed => "Не удалось запустить игру",
        _ when !_initialized => "Загрузка…",
        _ => _installed switch
        {
            InstalledClient.Missing => "Клиент не установлен",
            InstalledClient.Damaged => "Клиент повреждён: проверьте файлы",
            _ when _updateAvailable => "Доступно обновление клиента",
            _ => "Готово к игре",
        },
    };

    /// <summary>
    /// Win32 call that releases the mouse capture so the caption press can start a system move.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    /// <summary>
    /// Win32 SendMessage, used to post the caption press to this window's handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
}
