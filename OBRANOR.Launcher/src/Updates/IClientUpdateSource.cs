namespace OBRANOR.Launcher.Updates;

/// <summary>Where the signed release and its files come from.</summary>
public interface IClientUpdateSource
{
    /// <summary>Reads and verifies the signed release currently published.</summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task<SignedUpdateRelease> ReadReleaseAsync(CancellationToken cancellationToken);

    /// <summary>Opens one file of a release, starting at a byte offset.</summary>
    /// <param name="releaseId">The release the file belongs to.</param>
    /// <param name="relativePath">The file's path in the release.</param>
    /// <param name="offset">The first byte wanted, the length already held for a resumed file.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task<Stream> OpenFileAsync(string releaseId, string relativePath, long offset, CancellationToken cancellationToken);
}
