/*
 * Reports the installed client's state by loading the signed channel file from the client
 * directory. Installed carries the manifest version. Missing means the file or its directory is
 * absent, or could not be read. Damaged means the loaded data was rejected as invalid.
 * Caller-requested cancellation and any exception type not caught here still propagate.
 */
using System.Runtime.CompilerServices;
using OBRANOR.Launcher.Diagnostics;

namespace OBRANOR.Launcher.Updates;

public abstract record InstalledClient
{
    public sealed record Installed(string Version) : InstalledClient;
    public sealed record Missing : InstalledClient;
    public sealed record Damaged : InstalledClient;

    /// <summary>
    /// Private, so only the three nested records can derive from it and callers can match on a
    /// closed set of cases.
    /// </summary>
    private InstalledClient()
    {
    }

    public static async Task<InstalledClient> ReadAsync(SignedReleaseEnvelope verifier, string clientDirectory,
        ILauncherDiagnostics diagnostics, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentNullException.ThrowIfNull(diagnostics);

        try
        {
            SignedUpdateRelease release = await verifier
                .LoadAsync(Path.Combine(clientDirectory, ClientUpdater.ChannelFileName), cancellationToken)
                .ConfigureAwait(false);

            return new Installed(release.Manifest.Version);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return new Missing();
        }
        catch (Exception exception) when (exception is InvalidDataException)
        {
            diagnostics.Write($"Installed client manifest damaged type={exception.GetType().Name}.");
            return new Damaged();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // An OperationCanceledException not caused by the caller's token is handled like an
            // I/O failure and reported as Missing rather than aborting the read.
            diagnostics.Write($"Installed client manifest unreadable type={exception.GetType().Name}.");
            return new Missing();
        }
    }
}
