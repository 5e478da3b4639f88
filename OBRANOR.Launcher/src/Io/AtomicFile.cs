using System.Text;

namespace OBRANOR.Launcher.Io;

/// <summary>
/// Writes a whole file through a temporary file in the same folder that is then moved over the
/// target, so a reader sees either the previous file or the complete new one.
/// </summary>
public static class AtomicFile
{
    /// <summary>Writes text in the given encoding atomically.</summary>
    /// <param name="path">The target file.</param>
    /// <param name="text">The complete new content.</param>
    /// <param name="encoding">The encoding of the written text.</param>
    /// <param name="cancellationToken">Observed before the target is replaced.</param>
    public static Task WriteAllTextAsync(string path, string text, Encoding encoding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(encoding);
        return WriteAllBytesAsync(path, encoding.GetBytes(text), cancellationToken);
    }

    /// <summary>Writes bytes atomically.</summary>
    /// <param name="path">The target file.</param>
    /// <param name="bytes">The complete new content.</param>
    /// <param name="cancellationToken">Observed before the target is replaced.</param>
    public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        string temporaryPath = TemporaryPathFor(path);
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>Writes bytes atomically, synchronously.</summary>
    /// <param name="path">The target file.</param>
    /// <param name="bytes">The complete new content.</param>
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        string temporaryPath = TemporaryPathFor(path);
        try
        {
            File.WriteAllBytes(temporaryPath, bytes);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    private static string TemporaryPathFor(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The target path has no folder.", nameof(path));
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
    }
}
