/*
 * Starts the verified game client through NordeDorLauncher, aimed at
 * LauncherHttpTransport.GameServerHost on a fixed login port, and keeps a file diagnostics log
 * open for as long as the client runs. On success the log passes to a wrapper that closes it when
 * the returned lifetime is disposed. On failure the error is logged, the log is closed and the
 * exception is rethrown.
 */
using OBRANOR.Launcher.Application;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Display;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Windows;

/// <summary>Launches the verified client without a separately opened diagnostic console.</summary>
internal sealed class NordeDorGameLaunchService : ILauncherGameLaunchService
{
    private const ushort LoginPort = 11025;

    public async Task<IClientProcessLifetime> LaunchAsync(
        string clientDirectory,
        GameDisplaySettings display,
        ClientSignIn signIn,
        Action<LauncherStage> reportStage,
        CancellationToken cancellationToken)
    {
        FileLauncherDiagnostics diagnostics = FileLauncherDiagnostics.Create(
            LauncherDiagnosticPaths.LogDirectory);
        // Combines the file log with reportStage, and the process starter and launcher write
        // through this wrapper.
        ProgressLauncherDiagnostics progressDiagnostics = new(diagnostics, reportStage);

        try
        {
            diagnostics.Write("Windows launcher started.");
            IClientProcessLifetime child = await new NordeDorLauncher(
                new NordeDorClientValidator(),
                new ClientProcessStarter(progressDiagnostics, LauncherDiagnosticPaths.DumpDirectory),
                progressDiagnostics,
                new DirectoryInfo(AppContext.BaseDirectory),
                new ClientDisplayProvisioner(AppContext.BaseDirectory),
                ClientUiScale.Percent100,
                detectedCardName: InstalledVideoCard.DetectWrappedName)
                .LaunchAsync(
                    clientDirectory,
                    LauncherHttpTransport.GameServerHost,
                    LoginPort,
                    display,
                    signIn,
                    cancellationToken)
                .ConfigureAwait(false);
            // Callers must dispose the returned lifetime, or the log is never closed.
            return new OwnedClientProcessLifetime(child, diagnostics);
        }
        catch (Exception exception)
        {
            // Cancellation is caught here too. No wrapper will own the log, so it is closed before
            // throw; rethrows with the original stack trace.
            diagnostics.Write(
                $"Windows launcher failed ({exception.GetType().Name}): {exception.Message}");
            diagnostics.Dispose();
            throw;
        }
    }

    private sealed class OwnedClientProcessLifetime(
        IClientProcessLifetime inner,
        FileLauncherDiagnostics diagnostics) : IClientProcessLifetime
    {
        private readonly IClientProcessLifetime _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        private FileLauncherDiagnostics? _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));

        public int ProcessId => _inner.ProcessId;
        public ClientCrash Crash => _inner.Crash;
        public Task WaitForExitAsync(CancellationToken cancellationToken) => _inner.WaitForExitAsync(cancellationToken);

        public async ValueTask DisposeAsync()
        {
            // A null log marks a wrapper that was already disposed, so a repeated DisposeAsync
            // disposes neither the client nor the log a second time.
            if (_diagnostics is null)
            {
                return;
            }

            try
            {
                await _inner.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // Runs even if disposing the client throws, so the log still closes while that
                // exception propagates.
                _diagnostics.Dispose();
                _diagnostics = null;
            }
        }
    }
}
