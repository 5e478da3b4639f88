using System.Security.Cryptography;

namespace OBRANOR.Launcher.Integrity;

/// <summary>SHA-256 digests of files on disk.</summary>
public static class FileChecksum
{
    /// <summary>Computes the SHA-256 of a file as upper-case hexadecimal digits.</summary>
    /// <param name="path">The file to hash.</param>
    /// <param name="cancellationToken">Observed while reading.</param>
    public static async Task<string> ComputeAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Whether a file exists with the length and digest the manifest gives; a missing file or one
    /// of another length is a mismatch without being hashed.
    /// </summary>
    /// <param name="path">The file to check.</param>
    /// <param name="file">The expected length and digest.</param>
    /// <param name="cancellationToken">Observed while reading.</param>
    public static async Task<bool> MatchesAsync(string path, ClientFileChecksum file, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        var information = new FileInfo(path);
        if (!information.Exists || information.Length != file.Length)
            return false;

        string digest = await ComputeAsync(path, cancellationToken).ConfigureAwait(false);
        return string.Equals(digest, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
