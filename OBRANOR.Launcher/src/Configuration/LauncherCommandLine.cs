using System.Globalization;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Configuration;

/// <summary>The options of a game launch from the console.</summary>
/// <param name="ClientDirectory">The client folder.</param>
/// <param name="ServerHost">The game server's host name or IPv4 address.</param>
/// <param name="LoginPort">The game server's login port.</param>
/// <param name="UiScalePercent">The client's ui-scale in percent.</param>
public sealed record LauncherCommandLine(string ClientDirectory, string ServerHost, ushort LoginPort, int UiScalePercent)
{
    /// <summary>The server host when none is given: this machine.</summary>
    public const string DefaultServerHost = "localhost";

    /// <summary>The login port when none is given.</summary>
    public const ushort DefaultLoginPort = 11025;

    /// <summary>Parses name and value pairs; each option may appear once.</summary>
    /// <param name="arguments">The program's arguments.</param>
    /// <exception cref="ArgumentException">The arguments are not a valid launch.</exception>
    public static LauncherCommandLine Parse(IReadOnlyList<string> arguments)
    {
        Dictionary<string, string> values = CommandLineOptions.Read(arguments);
        string clientDirectory = CommandLineOptions.Required(values, "--client-directory");
        string serverHost = CommandLineOptions.Optional(values, "--server-host") ?? DefaultServerHost;
        ushort loginPort = DefaultLoginPort;
        if (CommandLineOptions.Optional(values, "--login-port") is { } port &&
            (!ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out loginPort) || loginPort == 0))
        {
            throw new ArgumentException("Argument '--login-port' must be a port from 1 through 65535.");
        }

        int uiScalePercent = ClientUiScale.Percent100;
        if (CommandLineOptions.Optional(values, "--ui-scale") is { } scale &&
            !int.TryParse(scale, NumberStyles.None, CultureInfo.InvariantCulture, out uiScalePercent))
        {
            throw new ArgumentException("Argument '--ui-scale' must be a number.");
        }

        ClientUiScale.Validate(uiScalePercent);
        CommandLineOptions.RequireNoneLeft(values);
        return new LauncherCommandLine(Path.GetFullPath(clientDirectory), serverHost, loginPort, uiScalePercent);
    }
}

/// <summary>The options of the <c>manifest</c> command.</summary>
/// <param name="Directory">The folder of the release.</param>
/// <param name="ReleaseId">The release identifier.</param>
/// <param name="Revision">The release revision, above zero.</param>
/// <param name="Version">The version shown to players.</param>
/// <param name="OutputPath">Where the manifest is written.</param>
public sealed record ClientManifestCommandLine(string Directory, string ReleaseId, ulong Revision, string Version, string OutputPath)
{
    /// <summary>Parses name and value pairs; every option is required once and nothing else may follow.</summary>
    /// <param name="arguments">The arguments after the command word.</param>
    /// <exception cref="ArgumentException">The arguments are not a valid manifest command.</exception>
    public static ClientManifestCommandLine Parse(IReadOnlyList<string> arguments)
    {
        Dictionary<string, string> values = CommandLineOptions.Read(arguments);
        string directory = CommandLineOptions.Required(values, "--directory");
        string releaseId = CommandLineOptions.Required(values, "--release-id");
        if (!ulong.TryParse(CommandLineOptions.Required(values, "--revision"), NumberStyles.None,
                CultureInfo.InvariantCulture, out ulong revision) || revision == 0)
        {
            throw new ArgumentException("Argument '--revision' must be positive.");
        }

        string version = CommandLineOptions.Required(values, "--version");
        string outputPath = CommandLineOptions.Required(values, "--output");
        CommandLineOptions.RequireNoneLeft(values);
        return new ClientManifestCommandLine(Path.GetFullPath(directory), releaseId, revision, version,
            Path.GetFullPath(outputPath));
    }
}

/// <summary>Name and value pairs of a command line.</summary>
internal static class CommandLineOptions
{
    /// <summary>Reads the pairs; an odd trailing name or a repeated name is refused.</summary>
    public static Dictionary<string, string> Read(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        for (int index = 0; index < arguments.Count; index += 2)
        {
            if (index + 1 >= arguments.Count)
                throw new ArgumentException($"Argument '{arguments[index]}' has no value.");
            if (!values.TryAdd(arguments[index], arguments[index + 1]))
                throw new ArgumentException($"Argument '{arguments[index]}' is given twice.");
        }

        return values;
    }

    /// <summary>Takes a required option out of the pairs.</summary>
    public static string Required(Dictionary<string, string> values, string name) =>
        Optional(values, name) ?? throw new ArgumentException($"Argument '{name}' is required.");

    /// <summary>Takes an option out of the pairs, or null when it is not there.</summary>
    public static string? Optional(Dictionary<string, string> values, string name)
    {
        if (!values.Remove(name, out string? value))
            return null;
        return string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"Argument '{name}' is empty.") : value;
    }

    /// <summary>Refuses whatever option was not taken.</summary>
    public static void RequireNoneLeft(Dictionary<string, string> values)
    {
        if (values.Count != 0)
            throw new ArgumentException($"Unknown argument '{values.Keys.First()}'.");
    }
}
