namespace OBRANOR.Launcher.Integrity;

/// <summary>One published file of a release: where it goes, how long it is and its SHA-256.</summary>
/// <param name="RelativePath">The normalized path below the installation folder.</param>
/// <param name="Length">The byte length.</param>
/// <param name="Sha256">The SHA-256 digest as 64 hexadecimal digits.</param>
public sealed record ClientFileChecksum(string RelativePath, long Length, string Sha256)
{
    /// <summary>
    /// Turns a relative path into its forward-slash form, refusing rooted, empty, <c>.</c> and
    /// <c>..</c> segments so a path can never leave the folder it is combined with.
    /// </summary>
    /// <param name="relativePath">The path to normalize.</param>
    /// <exception cref="InvalidDataException">The path is not a safe relative path.</exception>
    public static string NormalizeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidDataException("A release path is empty.");

        string normalized = relativePath.Replace('\\', '/');
        if (Path.IsPathRooted(relativePath) || normalized.StartsWith('/') || normalized.Contains(':'))
            throw new InvalidDataException($"Release path '{relativePath}' is rooted.");

        foreach (string segment in normalized.Split('/'))
        {
            if (segment.Length == 0 || segment is "." or ".." || segment.Trim().Length == 0)
                throw new InvalidDataException($"Release path '{relativePath}' has an unsafe segment.");
        }

        return normalized;
    }
}

/// <summary>Progress of hashing or checking the files of a release.</summary>
/// <param name="RelativePath">The file just handled.</param>
/// <param name="CompletedFiles">Files handled so far, this one included.</param>
/// <param name="TotalFiles">Files to handle in all.</param>
public sealed record ClientIntegrityProgress(string RelativePath, int CompletedFiles, int TotalFiles);
