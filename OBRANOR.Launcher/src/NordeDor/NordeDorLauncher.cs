using System.Globalization;
using System.Text;
using OBRANOR.Launcher.Configuration;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Display;
using OBRANOR.Launcher.Io;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.NordeDor;

/// <summary>Checks, prepares and starts a client for one game session.</summary>
public sealed class NordeDorLauncher
{
    /// <summary>
    /// The client's own settings file in its folder: <c>key = value</c> lines, of which the
    /// launcher writes <c>cdnserverip</c>, <c>loginport</c>, <c>width</c>, <c>height</c> and
    /// <c>windowmode</c> and keeps the rest.
    /// </summary>
    public const string ClientConfigurationFileName = "R2Client.ini";

    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    private readonly NordeDorClientValidator _validator;
    private readonly ClientProcessStarter _starter;
    private readonly ILauncherDiagnostics _diagnostics;
    private readonly DirectoryInfo _launcherDirectory;
    private readonly IClientDisplayProvisioner _provisioner;
    private readonly int _uiScalePercent;
    private readonly Func<string?> _detectedCardName;

    /// <summary>Initializes a launcher.</summary>
    /// <param name="validator">Checks the client folder.</param>
    /// <param name="starter">Starts the client.</param>
    /// <param name="diagnostics">Where the stages are recorded.</param>
    /// <param name="launcherDirectory">The folder of the packaged shim and dgVoodoo template.</param>
    /// <param name="provisioner">Prepares the client's interface for the scale.</param>
    /// <param name="uiScalePercent">The client's ui-scale in percent.</param>
    /// <param name="detectedCardName">Names the display adapter, or gives null.</param>
    public NordeDorLauncher(NordeDorClientValidator validator, ClientProcessStarter starter,
        ILauncherDiagnostics diagnostics, DirectoryInfo launcherDirectory, IClientDisplayProvisioner provisioner,
        int uiScalePercent, Func<string?> detectedCardName)
    {
        ArgumentNullException.ThrowIfNull(validator);
        ArgumentNullException.ThrowIfNull(starter);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(launcherDirectory);
        ArgumentNullException.ThrowIfNull(provisioner);
        ArgumentNullException.ThrowIfNull(detectedCardName);
        ClientUiScale.Validate(uiScalePercent);

        _validator = validator;
        _starter = starter;
        _diagnostics = diagnostics;
        _launcherDirectory = launcherDirectory;
        _provisioner = provisioner;
        _uiScalePercent = uiScalePercent;
        _detectedCardName = detectedCardName;
    }

    /// <summary>Checks and prepares the client, then starts it signed in as asked.</summary>
    /// <param name="clientDirectory">The client folder.</param>
    /// <param name="serverHost">The game server's host name or IPv4 address.</param>
    /// <param name="loginPort">The game server's login port.</param>
    /// <param name="display">The resolution and window mode.</param>
    /// <param name="signIn">Whether the client signs in itself or with a fresh ticket.</param>
    /// <param name="cancellationToken">Observed until the client starts.</param>
    public async Task<IClientProcessLifetime> LaunchAsync(string clientDirectory, string serverHost, ushort loginPort,
        GameDisplaySettings display, ClientSignIn signIn, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentNullException.ThrowIfNull(display);
        ArgumentNullException.ThrowIfNull(signIn);
        string client = Path.GetFullPath(clientDirectory);

        _diagnostics.ReportStage(LauncherDiagnosticStage.Verifying);
        await _validator.ValidateAsync(client, cancellationToken).ConfigureAwait(false);

        _diagnostics.ReportStage(LauncherDiagnosticStage.Preparing);
        ClientDisplayProvisionResult provisioned = await _provisioner
            .ProvisionAsync(client, _uiScalePercent, cancellationToken).ConfigureAwait(false);
        _diagnostics.Write($"Display prepared for {provisioned.UiScalePercent}% (converted: {provisioned.Converted}).");
        await ClientDisplayShim.DeployAsync(_launcherDirectory.FullName, client, cancellationToken).ConfigureAwait(false);

        string template = await File.ReadAllTextAsync(
            Path.Combine(_launcherDirectory.FullName, DgVoodooConfiguration.SourceFileName), cancellationToken)
            .ConfigureAwait(false);
        await AtomicFile.WriteAllTextAsync(Path.Combine(client, DgVoodooConfiguration.FileName),
            DgVoodooConfiguration.Rewrite(template), Utf8WithoutBom, cancellationToken).ConfigureAwait(false);

        string configurationPath = Path.Combine(client, ClientConfigurationFileName);
        string configuration = await File.ReadAllTextAsync(configurationPath, cancellationToken).ConfigureAwait(false);
        configuration = await Ip4LoginRedirector.RedirectAsync(configuration, serverHost, cancellationToken)
            .ConfigureAwait(false);
        configuration = SetValue(configuration, "loginport", loginPort.ToString(CultureInfo.InvariantCulture));
        configuration = SetValue(configuration, "width", display.Resolution.Width.ToString(CultureInfo.InvariantCulture));
        configuration = SetValue(configuration, "height", display.Resolution.Height.ToString(CultureInfo.InvariantCulture));
        configuration = SetValue(configuration, "windowmode", display.WindowModeValue);
        await AtomicFile.WriteAllTextAsync(configurationPath, configuration, Utf8WithoutBom, cancellationToken)
            .ConfigureAwait(false);

        List<string> arguments = [];
        if (signIn is ClientSignIn.EntryTicket entryTicket)
        {
            // The ticket is issued last, just before the start, so as little of its lifetime as
            // possible is spent on preparation.
            var ticket = await entryTicket.Issue(cancellationToken).ConfigureAwait(false);
            arguments.AddRange(["--login", ticket.Login, "--ticket", ticket.Ticket]);
        }

        _diagnostics.Write($"Video card: {_detectedCardName() ?? "unknown"}.");
        return await _starter.StartAsync(client, arguments, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Replaces the value of a <c>key = value</c> line, or appends the line when there is none.</summary>
    private static string SetValue(string configuration, string key, string value)
    {
        string[] lines = configuration.Split('\n');
        bool found = false;
        for (int index = 0; index < lines.Length; index++)
        {
            if (DgVoodooConfiguration.TryReplace(lines[index], key, value, out string rewritten))
            {
                lines[index] = rewritten;
                found = true;
            }
        }

        if (found)
            return string.Join('\n', lines);
        string newLine = configuration.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return configuration.Length == 0 || configuration.EndsWith('\n')
            ? configuration + key + " = " + value + newLine
            : configuration + newLine + key + " = " + value + newLine;
    }
}
