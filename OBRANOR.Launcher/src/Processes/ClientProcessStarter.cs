using System.Diagnostics;
using OBRANOR.Launcher.Diagnostics;

namespace OBRANOR.Launcher.Processes;

/// <summary>A started client process, watched until it ends.</summary>
public interface IClientProcessLifetime : IAsyncDisposable
{
    /// <summary>The client's process id.</summary>
    int ProcessId { get; }

    /// <summary>The crash, once one is noticed; null while the client runs or after a clean exit.</summary>
    ClientCrash? Crash { get; }

    /// <summary>Waits for the client to end and then judges whether it crashed.</summary>
    /// <param name="cancellationToken">Ends the wait, not the client.</param>
    Task WaitForExitAsync(CancellationToken cancellationToken = default);
}

/// <summary>Starts <c>R2Client.exe</c> in its folder and watches it for a crash.</summary>
public sealed class ClientProcessStarter
{
    /// <summary>The client's executable in its folder.</summary>
    public const string ExecutableName = "R2Client.exe";

    private readonly ILauncherDiagnostics _diagnostics;
    private readonly string _dumpDirectory;

    /// <summary>Initializes a starter.</summary>
    /// <param name="diagnostics">Where the stages and the outcome are recorded.</param>
    /// <param name="dumpDirectory">The folder a crashing client's dumps are written to.</param>
    public ClientProcessStarter(ILauncherDiagnostics diagnostics, string dumpDirectory)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentException.ThrowIfNullOrWhiteSpace(dumpDirectory);
        _diagnostics = diagnostics;
        _dumpDirectory = Path.GetFullPath(dumpDirectory);
    }

    /// <summary>Starts the client with the arguments the launcher hands it.</summary>
    /// <param name="clientDirectory">The client folder, also its working folder.</param>
    /// <param name="arguments">The client's arguments; they are not logged, as a ticket may be among them.</param>
    /// <param name="cancellationToken">Observed before the start.</param>
    public Task<IClientProcessLifetime> StartAsync(string clientDirectory, IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentNullException.ThrowIfNull(arguments);
        cancellationToken.ThrowIfCancellationRequested();

        _diagnostics.ReportStage(LauncherDiagnosticStage.Starting);
        Directory.CreateDirectory(_dumpDirectory);
        var startInfo = new ProcessStartInfo(Path.Combine(clientDirectory, ExecutableName))
        {
            WorkingDirectory = clientDirectory,
            UseShellExecute = false
        };
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);

        DateTime startedAtUtc = DateTime.UtcNow;
        Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The client process did not start.");
        _diagnostics.Write($"Client started (PID {process.Id}).");
        _diagnostics.ReportStage(LauncherDiagnosticStage.Running);
        _diagnostics.ReportStage(LauncherDiagnosticStage.Watching);
        return Task.FromResult<IClientProcessLifetime>(
            new ClientProcessLifetime(process, _diagnostics, _dumpDirectory, startedAtUtc));
    }

    private sealed class ClientProcessLifetime(Process process, ILauncherDiagnostics diagnostics,
        string dumpDirectory, DateTime startedAtUtc) : IClientProcessLifetime
    {
        public int ProcessId { get; } = process.Id;

        public ClientCrash? Crash { get; private set; }

        public async Task WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // A dump written while the client ran marks a crash even when the exit code is zero.
            string? dumpPath = Directory.Exists(dumpDirectory)
                ? new DirectoryInfo(dumpDirectory).EnumerateFiles("*.dmp")
                    .Where(dump => dump.LastWriteTimeUtc >= startedAtUtc)
                    .OrderByDescending(dump => dump.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName
                : null;
            int exitCode = process.ExitCode;
            diagnostics.Write($"Client exited with code {exitCode}.");
            if (exitCode != 0 || dumpPath is not null)
            {
                Crash = new ClientCrash(exitCode, null, dumpPath, DateTimeOffset.UtcNow);
                diagnostics.Write($"Client crash noticed (dump: {dumpPath ?? "none"}).");
            }
        }

        public ValueTask DisposeAsync()
        {
            // The client is left running; only the launcher's handle to it is released.
            process.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
