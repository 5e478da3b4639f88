using System.Globalization;
using System.Text;
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Diagnostics;

/// <summary>The folders the launcher's diagnostics are written to, beside the program.</summary>
public static class LauncherDiagnosticPaths
{
    /// <summary>The launcher's log folder, which no release may overwrite.</summary>
    public static string LogDirectory => Path.Combine(AppContext.BaseDirectory, LauncherProtectedPaths.LogDirectoryName);

    /// <summary>The folder a crashing client's dumps are collected in, inside the log folder.</summary>
    public static string DumpDirectory => Path.Combine(LogDirectory, "dumps");
}

/// <summary>A diagnostic log of its own for each run, each line stamped with its UTC time.</summary>
public sealed class FileLauncherDiagnostics : ILauncherDiagnostics, IDisposable
{
    private readonly Lock _writeLock = new();
    private readonly StreamWriter _writer;
    private bool _disposed;

    private FileLauncherDiagnostics(string logPath, StreamWriter writer)
    {
        LogPath = logPath;
        _writer = writer;
    }

    /// <summary>The log file of this run.</summary>
    public string LogPath { get; }

    /// <summary>Opens a new log named after the current time in the folder.</summary>
    /// <param name="directory">The log folder, created when missing.</param>
    public static FileLauncherDiagnostics Create(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory.CreateDirectory(directory);
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        for (int attempt = 0; ; attempt++)
        {
            // A second log opened in the same millisecond gets a counter instead of sharing a file.
            string name = attempt == 0 ? $"launcher-{stamp}.log" : $"launcher-{stamp}-{attempt}.log";
            string path = Path.Combine(directory, name);
            try
            {
                var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                return new FileLauncherDiagnostics(path, new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
            }
            catch (IOException) when (File.Exists(path) && attempt < 100)
            {
            }
        }
    }

    /// <inheritdoc />
    public void Write(string message)
    {
        string line = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
            + " " + message;
        using Lock.Scope scope = _writeLock.EnterScope();
        if (!_disposed)
            _writer.WriteLine(line);
    }

    /// <inheritdoc />
    public void ReportStage(LauncherDiagnosticStage stage) => Write($"Stage: {stage}.");

    /// <summary>Closes the log; later lines are dropped.</summary>
    public void Dispose()
    {
        using Lock.Scope scope = _writeLock.EnterScope();
        if (_disposed)
            return;
        _disposed = true;
        _writer.Dispose();
    }
}
