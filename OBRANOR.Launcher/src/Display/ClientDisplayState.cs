using System.Text.Json;
using System.Text.Json.Serialization;
using OBRANOR.Launcher.Io;

namespace OBRANOR.Launcher.Display;

/// <summary>
/// Which installation's interface currently matches which ui-scale's pack.
/// </summary>
/// <param name="ClientDirectory">Full path of the client folder.</param>
/// <param name="UiScalePercent">The scale it was provisioned at.</param>
/// <param name="PackSha256">
/// Digest of the pack it was provisioned from, so that a changed pack makes the
/// launcher rewrite the interface.
/// </param>
/// <param name="ExecutableSha256">Digest of the executable the state describes.</param>
/// <param name="GuiArchiveSha256">Digest of <c>gui/gui.rfs</c>.</param>
/// <param name="EtcArchiveSha256">Digest of <c>etc/etc.rfs</c>.</param>
/// <param name="GuiArchiveSourceSha256">
/// Digest of the <c>gui/gui.rfs</c> as it was before this launcher rewrote it.
/// </param>
/// <param name="EtcArchiveSourceSha256">As above, for <c>etc/etc.rfs</c>.</param>
public sealed record ClientDisplayState(
    string ClientDirectory,
    int UiScalePercent,
    string PackSha256,
    string ExecutableSha256,
    string GuiArchiveSha256,
    string EtcArchiveSha256,
    string GuiArchiveSourceSha256,
    string EtcArchiveSourceSha256)
{
    /// <summary>File name of the state in the launcher's folder.</summary>
    public const string FileName = "display-state.json";

    /// <summary>
    /// Required constructor parameters and nullable annotations are enforced, so a file missing a
    /// field or holding null fails to deserialize rather than giving a partial state.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    /// <summary>
    /// Whether this state was written for the folder, the scale and the pack given,
    /// and all three files still match it.
    /// </summary>
    public bool Describes(
        string clientDirectory,
        int uiScalePercent,
        string packSha256,
        ClientDisplayDigests digests) =>
        UiScalePercent == uiScalePercent &&
        string.Equals(ClientDirectory, clientDirectory, StringComparison.OrdinalIgnoreCase) &&
        Matches(PackSha256, packSha256) &&
        Matches(ExecutableSha256, digests.Executable) &&
        Matches(GuiArchiveSha256, digests.GuiArchive) &&
        Matches(EtcArchiveSha256, digests.EtcArchive);

    /// <summary>
    /// The digest of the archive as it was before this launcher rewrote it, when the
    /// installed archive still has the digest recorded here; otherwise
    /// <see langword="null"/>.
    /// </summary>
    public string? SourceOf(string clientDirectory, string relativePath, string installedSha256)
    {
        // A state recorded for another folder says nothing about this one's archives.
        if (!string.Equals(ClientDirectory, clientDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only the two archive paths used by the provisioner are recognized; any other path yields
        // null.
        if (string.Equals(relativePath, "gui/gui.rfs", StringComparison.OrdinalIgnoreCase))
        {
            // If the archive changed since it was recorded, its recorded source no longer applies,
            // so null makes the caller treat the current archive as the source.
            return Matches(GuiArchiveSha256, installedSha256) ? GuiArchiveSourceSha256 : null;
        }

        if (string.Equals(relativePath, "etc/etc.rfs", StringComparison.OrdinalIgnoreCase))
        {
            return Matches(EtcArchiveSha256, installedSha256) ? EtcArchiveSourceSha256 : null;
        }

        return null;
    }

    /// <summary>
    /// Reads the state, or returns <see langword="null"/> when there is none or it is
    /// not valid JSON: a state the launcher cannot reuse costs only a rewrite of the
    /// three files.
    /// </summary>
    public static async Task<ClientDisplayState?> LoadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        // Only a JSON error is swallowed; a read failure such as a locked or unreadable file still
        // propagates.
        try
        {
            await using var stream = File.OpenRead(path);
            // A file holding the literal null deserializes to null, which the caller treats the
            // same as no state.
            return await JsonSerializer.DeserializeAsync<ClientDisplayState>(stream, Options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Saves the state through a temporary file, so readers never see it half written.</summary>
    public async Task SaveAsync(string path, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(this, Options);
        // Written as UTF-8 without a byte order mark.
        await AtomicFile.WriteAllTextAsync(path, json, new System.Text.UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);
    }

    private static bool Matches(string expected, string actual) =>
        string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Digests of the three files a client keeps its interface in.
/// </summary>
/// <param name="Executable"><c>R2Client.exe</c>.</param>
/// <param name="GuiArchive"><c>gui/gui.rfs</c>.</param>
/// <param name="EtcArchive"><c>etc/etc.rfs</c>.</param>
public sealed record ClientDisplayDigests(
    string Executable,
    string GuiArchive,
    string EtcArchive);
