namespace OBRANOR.Launcher.NordeDor;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OBRANOR.Launcher.Io;

/// <summary>Installs the bundled display shim into a selected client directory.</summary>
public static class ClientDisplayShim
{
    /// <summary>The file name of the display shim.</summary>
    public const string FileName = "dinput8.dll";

    /// <summary>Copies the packaged display shim when the client copy is missing or different.</summary>
    /// <param name="launcherDirectory">The directory containing the packaged display shim.</param>
    /// <param name="clientDirectory">The client installation directory.</param>
    /// <param name="cancellationToken">A token observed before shim deployment.</param>
    public static async Task DeployAsync(string launcherDirectory, string clientDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(launcherDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);

        // The shim must sit beside the launcher; its absence is an error rather than a silent
        // skip.
        var source = Path.Combine(launcherDirectory, FileName);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The display shim is missing from the launcher directory.", source);
        }

        var destination = Path.Combine(clientDirectory, FileName);
        // The source is read fully first so the same bytes are both compared and written.
        var content = await File.ReadAllBytesAsync(source, cancellationToken).ConfigureAwait(false);
        // An identical copy is left untouched, so repeated launches do not rewrite the DLL in the
        // client folder.
        if (await MatchesAsync(destination, content, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Any difference, including a truncated copy, replaces the whole file.
        await AtomicFile.WriteAllBytesAsync(destination, content, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<Boolean> MatchesAsync(String destination, Byte[] content, CancellationToken cancellationToken)
    {
        // A missing destination counts as different and leads to a fresh copy.
        if (!File.Exists(destination))
        {
            return false;
        }

        var existing = await File.ReadAllBytesAsync(destination, cancellationToken).ConfigureAwait(false);
        // Byte-for-byte comparison; equal length with one changed byte still counts as a mismatch.
        return existing.AsSpan().SequenceEqual(content);
    }
}
