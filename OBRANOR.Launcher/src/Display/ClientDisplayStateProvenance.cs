/*
 * Looks up which source hash an installed, rewritten client file came from, using the display
 * state file kept in the launcher directory.
 */
namespace OBRANOR.Launcher.Display;

using OBRANOR.Launcher.Integrity;

public sealed class ClientDisplayStateProvenance : IRewrittenArchiveProvenance
{
    private readonly string _statePath;

    public ClientDisplayStateProvenance(string launcherDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(launcherDirectory);
        _statePath = Path.Combine(launcherDirectory, ClientDisplayState.FileName);
    }

    public async Task<string?> SourceSha256Async(
        string clientDirectory,
        string relativePath,
        string installedSha256,
        CancellationToken cancellationToken)
    {
        // The state file is read again on every call, so changes written between calls are picked
        // up.
        var state = await ClientDisplayState.LoadAsync(_statePath, cancellationToken)
            .ConfigureAwait(false);
        // A null state gives null rather than throwing.
        return state?.SourceOf(clientDirectory, relativePath, installedSha256);
    }
}
