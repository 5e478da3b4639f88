using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace OBRANOR.Launcher.Display;

/// <summary>
/// The files of the interface layout for one ui-scale: the four entries replaced in
/// <c>gui.rfs</c> and the three replaced in <c>etc.rfs</c>.
/// </summary>
/// <param name="UiScalePercent">The scale the files are drawn for.</param>
/// <param name="GuiEntries">Entry name (no directory) to content for <c>gui.rfs</c>.</param>
/// <param name="EtcEntries">Entry name to content for <c>etc.rfs</c>.</param>
/// <param name="ContentSha256">
/// Digest of both sets, used to decide whether an installation still matches the pack.
/// </param>
public sealed record ClientDisplayPack(
    int UiScalePercent,
    IReadOnlyDictionary<string, byte[]> GuiEntries,
    IReadOnlyDictionary<string, byte[]> EtcEntries,
    string ContentSha256)
{
    /// <summary>
    /// The entries replaced in <c>gui.rfs</c>, in the order they are read and digested.
    /// </summary>
    public static readonly IReadOnlyList<string> GuiEntryNames =
    [
        GuiLayoutEntryName,
        GuiLanguageEntryName,
        GuiHelpEntryName,
        GuiSpeechBubbleEntryName
    ];

    /// <summary>
    /// The entries replaced in <c>etc.rfs</c>, in the order they are read and digested.
    /// </summary>
    public static readonly IReadOnlyList<string> EtcEntryNames =
    [
        "chatNRU.fnt",
        "chatBRU.fnt",
        "chatARU.fnt"
    ];

    /// <summary>The folder beside the launcher that holds one directory per ui-scale.</summary>
    public const string RootDirectoryName = "display";

    /// <summary>The layout file of the interface.</summary>
    public const string GuiLayoutEntryName = "gui.txt";

    /// <summary>The language file.</summary>
    public const string GuiLanguageEntryName = "LangPaRU.tsv";

    /// <summary>The help screen file.</summary>
    public const string GuiHelpEntryName = "Help.txt";

    /// <summary>The texture of the speech bubbles above characters.</summary>
    public const string GuiSpeechBubbleEntryName = "word_bubble.dds";

    /// <summary>The directory holding the pack for one ui-scale.</summary>
    public static string DirectoryFor(string packRoot, int uiScalePercent) =>
        Path.Combine(packRoot, uiScalePercent.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Loads one pack.
    /// </summary>
    /// <param name="packRoot">Folder holding the <c>display</c> tree.</param>
    /// <param name="uiScalePercent">The scale to load.</param>
    /// <param name="cancellationToken">Cancellation for the reads.</param>
    public static async Task<ClientDisplayPack> LoadAsync(
        string packRoot,
        int uiScalePercent,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packRoot);

        var directory = DirectoryFor(packRoot, uiScalePercent);
        // Ordinal keys, so an entry is found only under the exact spelling listed in
        // GuiEntryNames.
        var guiEntries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in GuiEntryNames)
        {
            // A missing file stops the load before anything is digested, so a pack is either whole
            // or not returned at all.
            guiEntries[name] = await ReadAsync(directory, name, uiScalePercent, cancellationToken)
                .ConfigureAwait(false);
        }

        var etcEntries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in EtcEntryNames)
        {
            etcEntries[name] = await ReadAsync(directory, name, uiScalePercent, cancellationToken)
                .ConfigureAwait(false);
        }

        // The digest is taken in the fixed order of the name lists, not the dictionaries' order,
        // so the same files always give the same digest.
        var hash = ComputeContentSha256(guiEntries, etcEntries);
        return new ClientDisplayPack(uiScalePercent, guiEntries, etcEntries, hash);
    }

    /// <summary>Digests both sets, with each name ahead of its content.</summary>
    private static string ComputeContentSha256(
        Dictionary<string, byte[]> guiEntries,
        Dictionary<string, byte[]> etcEntries)
    {
        // The hex string of a SHA-256 digest is 64 characters; it is compared case-insensitively
        // wherever it is matched.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var name in GuiEntryNames)
        {
            Append(hash, name, guiEntries[name]);
        }

        foreach (var name in EtcEntryNames)
        {
            Append(hash, name, etcEntries[name]);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void Append(IncrementalHash hash, string name, byte[] content)
    {
        // The name and the content are each length-prefixed, so two different sets
        // cannot feed the hash the same stream.
        var encodedName = Encoding.UTF8.GetBytes(name);
        // Lengths are written as four little-endian bytes, so the prefix is the same on every
        // platform; a name of 7 UTF-8 bytes gives 07 00 00 00.
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, encodedName.Length);
        hash.AppendData(length);
        hash.AppendData(encodedName);

        BinaryPrimitives.WriteInt32LittleEndian(length, content.Length);
        hash.AppendData(length);
        hash.AppendData(content);
    }

    private static async Task<byte[]> ReadAsync(
        string directory,
        string name,
        int uiScalePercent,
        CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, name);
        // Checked up front to name the scale and the missing file, instead of letting the read
        // raise a bare not-found.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"The interface pack for scale {uiScalePercent}% is incomplete: " +
                $"'{path}' is missing. Rebuild the launcher with " +
                "eng/publish-local-launcher.ps1, which generates every pack.",
                path);
        }

        return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    }
}
