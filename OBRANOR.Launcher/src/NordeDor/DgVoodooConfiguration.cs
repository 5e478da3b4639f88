/*
 * Rewrites dgVoodoo configuration text line by line, tracking the current [section] header and
 * replacing the values of four properties: Resolution under DirectX, and Resampling, FreeMouse and
 * FullscreenAttributes under GeneralExt. Rewrite hands each line in a matching section to
 * TryReplace, which keeps the key, the equals sign and any trailing carriage return. Each property
 * must be replaced exactly once, or the whole text is rejected.
 */
namespace OBRANOR.Launcher.NordeDor;
using System;

using System.IO;

/// <summary>Rewrites dgVoodoo configuration text with the launcher's display values.</summary>
public static class DgVoodooConfiguration
{
    /// <summary>The packaged template from which the active configuration is written.</summary>
    public const String SourceFileName = "dgVoodoo.conf.disabled";

    /// <summary>The active configuration file consumed by dgVoodoo.</summary>
    public const String FileName = "dgVoodoo.conf";

    /// <summary>Applies the launcher's fixed display values to a known dgVoodoo configuration text.</summary>
    /// <param name="source">The complete source configuration text.</param>
    /// <returns>The rewritten configuration text.</returns>
    public static string Rewrite(string source)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        // Splitting on '\n' alone leaves any '\r' on each element, so TryReplace can restore it
        // and the final Join keeps the original line endings.
        var lines = source.Split('\n');
        var section = String.Empty;
        // One counter per property, in the same order as the branches below.
        var replacements = new[] { 0, 0, 0, 0 };
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].TrimEnd('\r').Trim();
            // A header sets the section for every following line, compared case-insensitively;
            // lines before any header have an empty section and are never rewritten.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
            }
            else if (section.Equals("DirectX", StringComparison.OrdinalIgnoreCase)
                && TryReplace(lines[index], "Resolution", "desktop", out var rewritten))
            {
                lines[index] = rewritten;
                replacements[0]++;
            }
            else if (section.Equals("GeneralExt", StringComparison.OrdinalIgnoreCase)
                && TryReplace(lines[index], "Resampling", "pointsampled", out rewritten))
            {
                lines[index] = rewritten;
                replacements[1]++;
            }
            else if (section.Equals("GeneralExt", StringComparison.OrdinalIgnoreCase)
                && TryReplace(lines[index], "FreeMouse", "false", out rewritten))
            {
                lines[index] = rewritten;
                replacements[2]++;
            }
            else if (section.Equals("GeneralExt", StringComparison.OrdinalIgnoreCase)
                && TryReplace(lines[index], "FullscreenAttributes", "fake", out rewritten))
            {
                lines[index] = rewritten;
                replacements[3]++;
            }
        }

        // Every counter must be exactly 1: a missing property (0) or a duplicated key or section
        // (2) throws instead of returning a partially rewritten text.
        if (replacements is not [1, 1, 1, 1])
        {
            throw new InvalidDataException("The dgVoodoo configuration is incomplete or ambiguous.");
        }

        return string.Join('\n', lines);
    }

    internal static bool TryReplace(string line, string property, string value, out string rewritten)
    {
        var hasCarriageReturn = line.EndsWith('\r');
        var content = hasCarriageReturn ? line[..^1] : line;
        // The first '=' splits key from value; a line without one, or with a different key, is
        // returned unchanged.
        var separator = content.IndexOf('=');
        if (separator < 0 || !content[..separator].Trim().Equals(property, StringComparison.OrdinalIgnoreCase))
        {
            rewritten = line;
            return false;
        }

        var valueStart = separator + 1;
        while (valueStart < content.Length && char.IsWhiteSpace(content[valueStart]))
        {
            valueStart++;
        }

        // Example: "  FreeMouse =  true\r" becomes "  FreeMouse =  false\r"; the key, '=' and the
        // spaces after it are kept, and everything after those spaces is replaced.
        rewritten = content[..valueStart] + value + (hasCarriageReturn ? "\r" : string.Empty);
        return true;
    }
}
