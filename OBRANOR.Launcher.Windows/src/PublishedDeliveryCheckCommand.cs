/*
 * Parses the published-delivery-check command line into expected client and launcher release ids
 * and revisions, plus the full path of the evidence file. Parse reads the arguments after the
 * command name as flag/value pairs into a dictionary. The helpers remove each required key as they
 * read it, so any key left over afterwards is reported as unknown.
 */
namespace OBRANOR.Launcher.Windows;

/// <summary>Exact release identities consumed by the installed-client release smoke.</summary>
internal sealed record PublishedDeliveryCheckCommand(
    string ClientReleaseId,
    ulong ClientRevision,
    string LauncherReleaseId,
    ulong LauncherRevision,
    string EvidencePath)
{
    /// <summary>Command name accepted by the one shipped Windows program.</summary>
    public const string Name = "published-delivery-check";

    public static PublishedDeliveryCheckCommand Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        if (arguments.Count == 0 || !string.Equals(arguments[0], Name, StringComparison.Ordinal))
        {
            throw new ArgumentException("The published delivery command is missing.");
        }
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // Pairs start at index 1, so four items after the name form the pairs (1,2) and (3,4). An
        // odd count leaves a flag without a value and fails, and so does a repeated flag.
        for (int index = 1; index < arguments.Count; index += 2)
        {
            if (index + 1 >= arguments.Count || !values.TryAdd(arguments[index], arguments[index + 1]))
            {
                throw new ArgumentException("Published delivery arguments are incomplete.");
            }
        }
        PublishedDeliveryCheckCommand command = new(
            Required(values, "--expected-client-release-id"),
            Revision(values, "--expected-client-revision"),
            Required(values, "--expected-launcher-release-id"),
            Revision(values, "--expected-launcher-revision"),
            Path.GetFullPath(Required(values, "--evidence")));
        if (values.Count != 0)
        {
            throw new ArgumentException($"Unknown published delivery argument '{values.Keys.First()}'.");
        }
        return command;
    }
    private static string Required(Dictionary<string, string> values, string name)
    {
        if (!values.Remove(name, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"Argument '{name}' is required.");
        }
        return value;
    }
    private static ulong Revision(Dictionary<string, string> values, string name)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "12" parses but "+12" and "
        // 12" fail, and a value of zero is refused as well.
        if (!ulong.TryParse(Required(values, name), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong value) ||
            value == 0)
        {
            throw new ArgumentException($"Argument '{name}' must be positive.");
        }
        return value;
    }
}
