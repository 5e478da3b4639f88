namespace OBRANOR.Launcher.Settings;

using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBRANOR.Launcher.Io;

/// <summary>Reads and writes the launcher-owned JSON settings file atomically.</summary>
public sealed class LauncherSettingsStore
{
    /// <summary>The launcher settings file name.</summary>
    public const string FileName = "launcher-settings.json";

    /// <summary>
    /// Files over 64 KiB are refused before reading, so an oversized file cannot be loaded whole
    /// into memory.
    /// </summary>
    private const Int64 MaximumByteLength = 65_536;
    /// <summary>
    /// Written without a byte-order mark, so the file starts directly with the JSON text.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>Initializes a store rooted at an absolute launcher-settings path.</summary>
    /// <param name="path">The settings file path.</param>
    public LauncherSettingsStore(String path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = global::System.IO.Path.GetFullPath(path);
    }

    /// <summary>Gets the normalized settings file path.</summary>
    public String Path { get; }

    /// <summary>Loads current settings, or returns null when no settings file exists.</summary>
    /// <param name="cancellationToken">A token observed while reading the file.</param>
    public async Task<LauncherSettings?> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file means first run and yields null rather than an error.
        if (!File.Exists(Path))
        {
            return null;
        }

        var information = new FileInfo(Path);
        // Length is checked before the read; a file that grows between the check and the read is
        // not caught here.
        if (information.Length > MaximumByteLength)
        {
            throw new InvalidDataException("The launcher settings file is too large to be valid.");
        }

        var text = await File.ReadAllTextAsync(Path, cancellationToken).ConfigureAwait(false);
        try
        {
            // A literal JSON null deserializes to null and is reported as empty rather than
            // returned.
            return JsonSerializer.Deserialize<LauncherSettings>(text, SerializerOptions)
                ?? throw new InvalidDataException("The launcher settings file is empty.");
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException("The launcher settings file is not readable.", exception);
        }
    }

    /// <summary>Writes settings through a same-directory temporary file and atomic replacement.</summary>
    /// <param name="settings">The settings to persist.</param>
    /// <param name="cancellationToken">A token observed before replacement.</param>
    public Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // GetDirectoryName returns null only for a root path; the full path from the constructor
        // otherwise always has a parent to create.
        Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(Path)
            ?? throw new InvalidOperationException("The launcher settings directory is missing."));
        var contents = JsonSerializer.Serialize(settings, SerializerOptions);
        // The whole document is rewritten each time, so no partial update is ever merged into an
        // existing file.
        return AtomicFile.WriteAllTextAsync(Path, contents, Utf8WithoutBom, cancellationToken);
    }
}
