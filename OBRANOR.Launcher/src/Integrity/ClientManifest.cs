using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBRANOR.Launcher.Integrity;

/// <summary>
/// The files of one release with their lengths and digests, under a release identifier and a
/// revision that only grows.
/// </summary>
public sealed class ClientManifest
{
    /// <summary>
    /// Unknown, missing and null members are refused, so a manifest is read exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    /// <summary>
    /// Paths the launcher itself writes inside a client folder; a release never installs them.
    /// </summary>
    private static readonly string[] LauncherOwnedFiles =
    [
        Updates.ClientUpdater.ChannelFileName,
        "R2Client.exe" + Display.ClientDisplayProvisioner.StockExecutableSuffix,
        NordeDor.ClientDisplayShim.FileName,
        NordeDor.DgVoodooConfiguration.FileName
    ];

    /// <summary>The files the display preparation rewrites after installation.</summary>
    private static readonly string[] RewrittenFiles = ["R2Client.exe", "gui/gui.rfs", "etc/etc.rfs"];

    private ClientManifest(string releaseId, ulong revision, string version, IReadOnlyList<ClientFileChecksum> files)
    {
        ReleaseId = releaseId;
        Revision = revision;
        Version = version;
        Files = files;
    }

    /// <summary>The release identifier, which names the folder its files are served from.</summary>
    public string ReleaseId { get; }

    /// <summary>The release revision.</summary>
    public ulong Revision { get; }

    /// <summary>The version shown to the player.</summary>
    public string Version { get; }

    /// <summary>The files in ordinal path order.</summary>
    public IReadOnlyList<ClientFileChecksum> Files { get; }

    /// <summary>The sum of every file's length.</summary>
    public long TotalByteLength => Files.Sum(static file => file.Length);

    /// <summary>Whether a release may install the path: false for what the launcher writes itself.</summary>
    /// <param name="relativePath">A release path.</param>
    public static bool IsManagedPath(string relativePath)
    {
        string normalized = ClientFileChecksum.NormalizeRelativePath(relativePath);
        return !LauncherOwnedFiles.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            && !normalized.Equals(Updates.ClientUpdater.WorkDirectoryName, StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith(Updates.ClientUpdater.WorkDirectoryName + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the launcher rewrites the file when it prepares the display.</summary>
    /// <param name="relativePath">A release path.</param>
    public static bool IsRewrittenByLauncher(string relativePath) =>
        RewrittenFiles.Contains(ClientFileChecksum.NormalizeRelativePath(relativePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>Hashes every file below a folder, leaving out the paths the launcher owns.</summary>
    /// <param name="releaseId">The release identifier.</param>
    /// <param name="revision">The release revision.</param>
    /// <param name="version">The version shown to the player.</param>
    /// <param name="directory">The folder holding the release.</param>
    /// <param name="progress">Told once per hashed file.</param>
    public static async Task<ClientManifest> CreateAsync(string releaseId, ulong revision, string version,
        string directory, IProgress<ClientIntegrityProgress> progress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseId);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(progress);

        string root = Path.GetFullPath(directory);
        string[] paths = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => ClientFileChecksum.NormalizeRelativePath(Path.GetRelativePath(root, path)))
            .Where(IsManagedPath)
            .Order(StringComparer.Ordinal)
            .ToArray();

        var files = new List<ClientFileChecksum>(paths.Length);
        foreach (string relativePath in paths)
        {
            string path = Path.Combine(root, relativePath);
            string sha256 = await FileChecksum.ComputeAsync(path, CancellationToken.None).ConfigureAwait(false);
            files.Add(new ClientFileChecksum(relativePath, new FileInfo(path).Length, sha256));
            progress.Report(new ClientIntegrityProgress(relativePath, files.Count, paths.Length));
        }

        return Create(releaseId, revision, version, files);
    }

    /// <summary>Writes the manifest as indented JSON.</summary>
    public string ToJson() =>
        JsonSerializer.Serialize(new ManifestDocument(ReleaseId, Revision, Version,
            [.. Files.Select(static file => new FileDocument(file.RelativePath, file.Length, file.Sha256))]), Options);

    /// <summary>Reads a manifest, refusing anything that is not exactly a safe one.</summary>
    /// <param name="text">The manifest JSON.</param>
    /// <exception cref="InvalidDataException">The manifest is unreadable or unsafe.</exception>
    public static ClientManifest Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ManifestDocument document;
        try
        {
            document = JsonSerializer.Deserialize<ManifestDocument>(text, Options)
                ?? throw new InvalidDataException("The release manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The release manifest is not readable.", exception);
        }

        return Create(document.ReleaseId, document.Revision, document.Version,
            [.. document.Files.Select(static file => new ClientFileChecksum(file.RelativePath, file.Length, file.Sha256))]);
    }

    private static ClientManifest Create(string releaseId, ulong revision, string version,
        IReadOnlyList<ClientFileChecksum> files)
    {
        if (string.IsNullOrWhiteSpace(releaseId) || string.IsNullOrWhiteSpace(version))
            throw new InvalidDataException("The release manifest has no release identifier or version.");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var checkedFiles = new List<ClientFileChecksum>(files.Count);
        foreach (ClientFileChecksum file in files)
        {
            string relativePath = ClientFileChecksum.NormalizeRelativePath(file.RelativePath);
            // Paths are compared case-insensitively because Windows folders are.
            if (!seen.Add(relativePath))
                throw new InvalidDataException($"Release path '{relativePath}' is listed twice.");
            if (file.Length < 0)
                throw new InvalidDataException($"Release file '{relativePath}' has a negative length.");
            if (file.Sha256 is not { Length: 64 } || !file.Sha256.All(char.IsAsciiHexDigit))
                throw new InvalidDataException($"Release file '{relativePath}' has no SHA-256 digest.");
            checkedFiles.Add(file with { RelativePath = relativePath });
        }

        return new ClientManifest(releaseId, revision, version, checkedFiles);
    }

    private sealed record ManifestDocument(string ReleaseId, ulong Revision, string Version, FileDocument[] Files);

    private sealed record FileDocument(string RelativePath, long Length, string Sha256);
}
