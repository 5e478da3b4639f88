/*
 * Tests the client validator and the launcher that prepares and starts the client, using a temp
 * client folder from StandInClient. The folder holds two zip archives, an executable that is a
 * shell script writing its arguments to arguments.txt and exiting with the given code, and a
 * configuration file with an old host line. The launch test records diagnostic stages,
 * provisioning and the ticket request into one events list, so their order is checked as one
 * sequence. The class shares the ChildProcesses collection so it never runs alongside other tests
 * that start processes.
 */
using System.IO.Compression;
using System.Net;
using OBRANOR.Launcher.Authentication;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Display;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Tests;

[Collection(ChildProcesses.Name)]
public sealed class NordeDorTests
{
    /// <summary>A client folder whose R2Client.exe is a script that records its arguments and exits as told.</summary>
    private static string StandInClient(int exitCode)
    {
        string client = Directory.CreateTempSubdirectory("r2-client-").FullName;
        // Each archive is a valid zip with one entry, so the validator's archive check passes
        // until a test breaks one.
        foreach (string archive in (string[])["gui/gui.rfs", "etc/etc.rfs"])
        {
            string path = Path.Combine(client, archive);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using (StreamWriter entry = new(zip.CreateEntry("layout.txt").Open()))
                entry.Write("layout");
        }

        string executable = Path.Combine(client, ClientProcessStarter.ExecutableName);
        // printf writes each argument on its own line, which the launch test compares against the
        // expected login and ticket arguments.
        File.WriteAllText(executable, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > arguments.txt\nexit {exitCode}\n");
        // Outside Windows the script needs the execute bit before it can be started.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The launch must replace the host line, keep the language line and append its own keys.
        File.WriteAllText(Path.Combine(client, NordeDorLauncher.ClientConfigurationFileName),
            "cdnserverip = old-host\nlanguage = en\n");
        return client;
    }

    [Theory]
    [InlineData("etc/etc.rfs", false, typeof(FileNotFoundException))]
    [InlineData("gui/gui.rfs", true, typeof(InvalidDataException))]
    public async Task ValidatorRefusesAnIncompleteOrDamagedClient(string file, bool damaged, Type expected)
    {
        string client = StandInClient(0);
        // The untouched folder passes first, so the later failure comes only from the one file
        // changed.
        await new NordeDorClientValidator().ValidateAsync(client, CancellationToken.None);
        if (damaged)
            File.WriteAllText(Path.Combine(client, file), "not an archive");
        else
            File.Delete(Path.Combine(client, file));

        // A deleted archive gives FileNotFoundException and a non-zip archive gives
        // InvalidDataException, each naming the file in its message.
        Exception fault = await Assert.ThrowsAnyAsync<Exception>(
            () => new NordeDorClientValidator().ValidateAsync(client, CancellationToken.None));
        Assert.IsType(expected, fault);
        Assert.Contains(file, fault.Message);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(3)]
    public async Task LauncherPreparesThenStartsTheClientWithItsTicket(int exitCode)
    {
        string client = StandInClient(exitCode);
        DirectoryInfo launcher = Directory.CreateTempSubdirectory("r2-launcher-");
        // Four fixed bytes written as the display shim; the launch must copy them into the client
        // folder byte for byte.
        byte[] shim = [0x4D, 0x5A, 1, 2];
        File.WriteAllBytes(Path.Combine(launcher.FullName, ClientDisplayShim.FileName), shim);
        // The display configuration source from the test output folder, which the launcher writes
        // into the client with desktop resolution and fake fullscreen attributes.
        File.Copy(Path.Combine(AppContext.BaseDirectory, DgVoodooConfiguration.SourceFileName),
            Path.Combine(launcher.FullName, DgVoodooConfiguration.SourceFileName));
        var events = new List<string>();
        var diagnostics = new RecordingDiagnostics(events);
        // The ticket callback logs "Ticket", showing that the ticket is asked for after
        // provisioning and before the client starts.
        ClientSignIn signIn = ClientSignIn.WithEntryTicket(_ =>
        {
            events.Add("Ticket");
            return Task.FromResult(new ClientEntryTicket("player", "ticket-1", TimeSpan.FromMinutes(1)));
        });

        await using IClientProcessLifetime lifetime = await new NordeDorLauncher(
                new NordeDorClientValidator(),
                new ClientProcessStarter(diagnostics, Path.Combine(launcher.FullName, "dumps")),
                diagnostics, launcher, new StandInProvisioner(events), ClientUiScale.Percent150, () => null)
            .LaunchAsync(client, "localhost", 11025,
                new GameDisplaySettings(new DisplayResolution(1280, 720), BorderlessFullscreen: false), signIn);
        await lifetime.WaitForExitAsync();

        // One sequence: verify, prepare, provision at 150 percent, fetch the ticket, start, run,
        // watch.
        Assert.Equal(["Verifying", "Preparing", "Provision 150", "Ticket", "Starting", "Running", "Watching"], events);
        Assert.Equal(shim, File.ReadAllBytes(Path.Combine(client, ClientDisplayShim.FileName)));
        string dgVoodoo = File.ReadAllText(Path.Combine(client, DgVoodooConfiguration.FileName));
        Assert.Contains("Resolution = desktop", dgVoodoo);
        Assert.Contains("FullscreenAttributes = fake", dgVoodoo);
        // localhost is written as the loopback address and the language line stays, then loginport
        // 11025, the 1280x720 resolution and windowmode = 1 for BorderlessFullscreen false are
        // appended.
        Assert.Equal(
            $"cdnserverip = {IPAddress.Loopback}\nlanguage = en\nloginport = 11025\nwidth = 1280\nheight = 720\nwindowmode = 1\n",
            File.ReadAllText(Path.Combine(client, NordeDorLauncher.ClientConfigurationFileName)));
        Assert.Equal("--login\nplayer\n--ticket\nticket-1\n", File.ReadAllText(Path.Combine(client, "arguments.txt")));
        // Exit code 3 counts as a crash; exit code 0 leaves Crash null.
        Assert.Equal(exitCode != 0, lifetime.Crash is not null);
    }

    private sealed class RecordingDiagnostics(List<string> events) : ILauncherDiagnostics
    {
        /// <summary>
        /// Messages are ignored; only stages are recorded.
        /// </summary>
        public void Write(string message)
        {
        }

        public void ReportStage(LauncherDiagnosticStage stage) => events.Add(stage.ToString());
    }

    private sealed class StandInProvisioner(List<string> events) : IClientDisplayProvisioner
    {
        public Task<ClientDisplayProvisionResult> ProvisionAsync(string clientDirectory, int uiScalePercent,
            CancellationToken cancellationToken)
        {
            events.Add($"Provision {uiScalePercent}");
            // Echoes the asked scale back as the provisioned scale.
            return Task.FromResult(new ClientDisplayProvisionResult(uiScalePercent, false, "stand-in"));
        }
    }
}
