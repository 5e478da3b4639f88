using OBRANOR.Launcher.Display;

namespace OBRANOR.Launcher.Integrity;

/// <summary>What is wrong with an installed file.</summary>
public enum ClientIntegrityIssueKind
{
    /// <summary>The file is not there.</summary>
    Missing,

    /// <summary>The file is neither the published one nor the launcher's rewrite of it.</summary>
    Changed
}

/// <summary>
/// Tells which published archive a launcher-rewritten archive was made from.
/// </summary>
public interface IRewrittenArchiveProvenance
{
    /// <summary>
    /// The digest of the archive as it was before the launcher rewrote it, while the installed
    /// archive still has the digest the launcher wrote; otherwise <see langword="null"/>.
    /// </summary>
    /// <param name="clientDirectory">The full path of the client folder.</param>
    /// <param name="relativePath">The archive's path in the release.</param>
    /// <param name="installedSha256">The digest of the installed archive.</param>
    /// <param name="cancellationToken">Observed while reading the record.</param>
    Task<string?> SourceSha256Async(string clientDirectory, string relativePath, string installedSha256,
        CancellationToken cancellationToken);
}

/// <summary>
/// Judges the files that the launcher rewrites after installation, which cannot match their
/// published digest once the display has been prepared.
/// </summary>
public static class RewrittenFileInspection
{
    /// <summary>
    /// Null when the installed file is the published one or the launcher's own rewrite of it;
    /// otherwise the kind of issue.
    /// </summary>
    /// <param name="clientDirectory">The client folder.</param>
    /// <param name="file">The published file.</param>
    /// <param name="provenance">The record of the launcher's archive rewrites.</param>
    /// <param name="cancellationToken">Observed while reading.</param>
    public static async Task<ClientIntegrityIssueKind?> InspectAsync(string clientDirectory,
        ClientFileChecksum file, IRewrittenArchiveProvenance provenance, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(provenance);

        string path = Path.Combine(clientDirectory, file.RelativePath);
        if (!File.Exists(path))
            return ClientIntegrityIssueKind.Missing;

        if (await FileChecksum.MatchesAsync(path, file, cancellationToken).ConfigureAwait(false))
            return null;

        if (string.Equals(file.RelativePath, "R2Client.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The rewritten executable is the launcher's when the untouched original it was made
            // from is the published one.
            return await FileChecksum.MatchesAsync(path + ClientDisplayProvisioner.StockExecutableSuffix, file,
                cancellationToken).ConfigureAwait(false)
                ? null
                : ClientIntegrityIssueKind.Changed;
        }

        string installedSha256 = await FileChecksum.ComputeAsync(path, cancellationToken).ConfigureAwait(false);
        string? sourceSha256 = await provenance.SourceSha256Async(Path.GetFullPath(clientDirectory),
            file.RelativePath, installedSha256, cancellationToken).ConfigureAwait(false);
        return string.Equals(sourceSha256, file.Sha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : ClientIntegrityIssueKind.Changed;
    }
}
