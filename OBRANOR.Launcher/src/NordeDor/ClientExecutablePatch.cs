using System.Buffers.Binary;
using System.Collections.Frozen;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.NordeDor;

/// <summary>Scales the layout values in the stock client executable for a ui-scale.</summary>
public static class ClientExecutablePatch
{
    /// <summary>
    /// The patch sites of the stock image: the file offset of a little-endian 32-bit layout value
    /// and the value the stock image holds there. This project has no copy of the client and does
    /// not take one apart, so it knows no sites and the table is empty: every scale leaves the
    /// image as it is.
    /// </summary>
    internal static readonly IReadOnlyList<(int Offset, int StockValue)> Sites = [];

    /// <summary>Returns a copy of the stock image with every known layout value scaled.</summary>
    /// <param name="stockImage">The untouched client executable.</param>
    /// <param name="uiScalePercent">The ui-scale in percent.</param>
    public static byte[] Apply(byte[] stockImage, int uiScalePercent)
    {
        ArgumentNullException.ThrowIfNull(stockImage);
        ClientUiScale.Validate(uiScalePercent);
        byte[] image = stockImage.ToArray();
        foreach ((int offset, int stockValue) in Sites)
        {
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(offset), ClientUiScale.Scale(stockValue, uiScalePercent));
        }

        return image;
    }
}

/// <summary>The digests of the client executable as the launcher patches it.</summary>
public static class NordeDorClientIdentity
{
    /// <summary>The SHA-256 of the stock executable that the display preparation starts from.</summary>
    public const string StockSha256 = "301EF12A2CF0AE72E30021E833880AB6878E58039A8509943870DBA0124371BF";

    /// <summary>
    /// The digest of the patched image for each scale. They follow from the empty table of
    /// <see cref="ClientExecutablePatch"/>: with no sites every scale's image is the stock image.
    /// </summary>
    private static readonly FrozenDictionary<int, string> PatchedSha256 = ClientUiScale.SupportedPercents
        .ToFrozenDictionary(static percent => percent, static _ => StockSha256);

    /// <summary>Whether an executable digest is the image patched for the scale.</summary>
    /// <param name="sha256">The executable's SHA-256.</param>
    /// <param name="uiScalePercent">The ui-scale in percent.</param>
    public static bool IsPatchedForScale(string sha256, int uiScalePercent) =>
        PatchedSha256.TryGetValue(uiScalePercent, out string? expected) &&
        string.Equals(expected, sha256, StringComparison.OrdinalIgnoreCase);
}
