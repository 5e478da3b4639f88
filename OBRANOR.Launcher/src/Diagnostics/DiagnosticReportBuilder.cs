using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace OBRANOR.Launcher.Diagnostics;

/// <summary>
/// Bundles the launcher's logs, the crash's dump when one was written, and a short description
/// into one zip archive in the reports folder beside the logs.
/// </summary>
public sealed class DiagnosticReportBuilder
{
    /// <summary>Only the newest logs are bundled, so a long-used launcher still sends a small report.</summary>
    private const int MaximumLogCount = 20;

    private readonly ILauncherDiagnostics _diagnostics;

    /// <summary>Initializes a builder.</summary>
    /// <param name="diagnostics">Where the bundling is recorded.</param>
    public DiagnosticReportBuilder(ILauncherDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        _diagnostics = diagnostics;
    }

    /// <summary>The folder bundles are written to, inside the log folder.</summary>
    private static string ReportDirectory => Path.Combine(LauncherDiagnosticPaths.LogDirectory, "reports");

    /// <summary>Writes a new bundle for the report.</summary>
    /// <param name="request">The user's report or a crash's.</param>
    /// <param name="cancellationToken">Cancels the bundling; a partial bundle is removed.</param>
    /// <returns>The path of the zip archive.</returns>
    public async Task<string> BuildAsync(DiagnosticReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Written first, so the log of this run in the bundle already tells of the report.
        _diagnostics.Write(request.Crash is null
            ? "Bundling the user's diagnostic report."
            : "Bundling a diagnostic report for the client crash.");
        Directory.CreateDirectory(ReportDirectory);
        DateTimeOffset createdAtUtc = DateTimeOffset.UtcNow;
        string path = Path.Combine(ReportDirectory, "report-"
            + createdAtUtc.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        try
        {
            using var archive = new ZipArchive(new FileStream(path, FileMode.CreateNew, FileAccess.Write),
                ZipArchiveMode.Create);
            await using (var description = new StreamWriter(archive.CreateEntry("report.txt").Open(),
                new UTF8Encoding(false)))
            {
                await description.WriteAsync(Describe(request, createdAtUtc)).ConfigureAwait(false);
            }

            IEnumerable<FileInfo> logs = new DirectoryInfo(LauncherDiagnosticPaths.LogDirectory)
                .EnumerateFiles("*.log")
                .OrderByDescending(static log => log.LastWriteTimeUtc)
                .Take(MaximumLogCount);
            foreach (FileInfo log in logs)
                await AddFileAsync(archive, "logs/" + log.Name, log.FullName, cancellationToken).ConfigureAwait(false);
            if (request.Crash?.DumpPath is { } dumpPath && File.Exists(dumpPath))
            {
                await AddFileAsync(archive, "dumps/" + Path.GetFileName(dumpPath), dumpPath, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        _diagnostics.Write($"Diagnostic report bundled ({Path.GetFileName(path)}).");
        return path;
    }

    private static async Task AddFileAsync(ZipArchive archive, string entryName, string path,
        CancellationToken cancellationToken)
    {
        FileStream source;
        try
        {
            // The running launcher's own log is still open for writing, so writers are allowed.
            source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A log removed since the folder was listed is left out.
            return;
        }

        await using (source.ConfigureAwait(false))
        await using (Stream entry = archive.CreateEntry(entryName).Open())
        {
            await source.CopyToAsync(entry, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string Describe(DiagnosticReportRequest request, DateTimeOffset createdAtUtc)
    {
        var text = new StringBuilder();
        text.AppendLine(request.Crash is null ? "Kind: user report" : "Kind: client crash")
            .AppendLine(CultureInfo.InvariantCulture, $"Created (UTC): {createdAtUtc:O}")
            .AppendLine(CultureInfo.InvariantCulture,
                $"Launcher version: {typeof(DiagnosticReportBuilder).Assembly.GetName().Version}")
            .AppendLine(CultureInfo.InvariantCulture, $"Operating system: {RuntimeInformation.OSDescription}");
        if (request.Crash is { } crash)
        {
            text.AppendLine(CultureInfo.InvariantCulture, $"Exit code: {crash.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}")
                .AppendLine(CultureInfo.InvariantCulture, $"Dialog title: {crash.DialogTitle ?? "none"}")
                .AppendLine(CultureInfo.InvariantCulture, $"Dump: {(crash.DumpPath is null ? "none" : Path.GetFileName(crash.DumpPath))}")
                .AppendLine(CultureInfo.InvariantCulture, $"Noticed (UTC): {crash.NoticedAtUtc:O}");
        }

        return text.ToString();
    }
}
