/*
 * Runs the published delivery check against a local server process that a shared fixture starts,
 * serving one client release and one launcher release with fixed ids and revisions. When the
 * expected values match, the check must write an evidence JSON naming both releases. A wrong
 * client revision must throw and leave no evidence file. The fixture refuses to start if its
 * status endpoint already answers. It finds the server build by walking up to the solution file,
 * then polls until the server answers or sixty seconds pass.
 */
using System.Diagnostics;
using System.Text.Json;

namespace OBRANOR.Launcher.Windows.Tests;

public sealed class PublishedDeliveryCheckTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    [Fact]
    public async Task TheCheckPassesAgainstTheStandInAndWritesItsEvidence()
    {
        // Each test writes into its own subfolder of the fixture folder, so one outcome's evidence
        // cannot satisfy the other's check.
        string evidence = Path.Combine(server.Folder, "passed", "evidence.json");

        await PublishedDeliveryCheck.RunAsync(new("client-7", 7, "launcher-3", 3, evidence), CancellationToken.None);

        using JsonDocument json = JsonDocument.Parse(await File.ReadAllTextAsync(evidence));
        JsonElement client = json.RootElement.GetProperty("client"), launcher = json.RootElement.GetProperty("launcher");
        // Revisions are read as unsigned 64-bit numbers, matching the ulong values in the command.
        Assert.Equal(("client-7", 7UL), (client.GetProperty("ReleaseId").GetString(), client.GetProperty("Revision").GetUInt64()));
        Assert.Equal(("launcher-3", 3UL), (launcher.GetProperty("ReleaseId").GetString(), launcher.GetProperty("Revision").GetUInt64()));
    }

    [Fact]
    public async Task AWrongExpectedRevisionFailsTheCheck()
    {
        string evidence = Path.Combine(server.Folder, "failed", "evidence.json");

        // Client revision 8 differs from the 7 the fixture gave the server.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PublishedDeliveryCheck.RunAsync(new("client-7", 8, "launcher-3", 3, evidence), CancellationToken.None));
        // A failed check must not leave an evidence file behind.
        Assert.False(File.Exists(evidence));
    }
}

/// <summary>
/// The stand-in server, started once for the tests above on localhost:5443 (the port of the build
/// defaults) with a client and a launcher release of one small file each, and killed afterwards.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    private const string Status = "https://localhost:5443/api/launcher/status";
    private Process? _server;

    public string Folder { get; } = Directory.CreateTempSubdirectory("r2-stand-in-").FullName;

    public async Task InitializeAsync()
    {
        using HttpClient http = new(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        }) { Timeout = TimeSpan.FromSeconds(5) };
        // Fails fast when something already answers on the status endpoint, so the tests never run
        // against a server this fixture did not start.
        if (await AnswersAsync(http))
            throw new InvalidOperationException("Something already answers on localhost:5443.");

        // Trimming the trailing separator makes Parent step to the enclosing folder, which is the
        // configuration folder used to locate the server build.
        var output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        DirectoryInfo? root = output;
        // Walks up until a folder contains the solution file. If none does, root becomes null, and
        // the next step turns that into DirectoryNotFoundException.
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "OBRANOR.Launcher.slnx")))
            root = root.Parent;
        // The tests run from bin/<configuration>/<framework>/, and the stand-in is built with the same configuration.
        string dll = Path.Combine(root?.FullName ?? throw new DirectoryNotFoundException("No OBRANOR.Launcher.slnx above the tests."),
            "stubs", "StandInServer", "bin", output.Parent!.Name, "net10.0", "StandInServer.dll");
        // The server gets two release folders, their ids and revisions, and a reports folder. Its
        // output is redirected so a failed start can include it in the error.
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList =
            {
                dll, "--client-folder", Release("client", "R2Client.exe"), "--client-release-id", "client-7",
                "--client-revision", "7", "--launcher-folder", Release("launcher", "NordeDor.exe"),
                "--launcher-release-id", "launcher-3", "--launcher-revision", "3", "--reports", Path.Combine(Folder, "reports")
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;

        // Polls every 250 ms. It gives up when the process exits or 60 seconds pass, then kills
        // the process and throws with its captured output.
        for (var waited = Stopwatch.StartNew(); !await AnswersAsync(http); await Task.Delay(250))
        {
            if (_server.HasExited || waited.Elapsed > TimeSpan.FromSeconds(60))
            {
                _server.Kill();
                throw new InvalidOperationException("The stand-in server did not answer: " +
                    await _server.StandardOutput.ReadToEndAsync() + await _server.StandardError.ReadToEndAsync());
            }
        }
    }

    public async Task DisposeAsync()
    {
        if (_server is not null)
        {
            // Waiting for exit after Kill ensures the process has ended before the folder with its
            // release and report files is deleted.
            _server.Kill();
            await _server.WaitForExitAsync();
            _server.Dispose();
        }

        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// Creates a release folder holding one file whose content is its own file name, and returns
    /// the folder's full path.
    /// </summary>
    private string Release(string name, string executable)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
        File.WriteAllText(Path.Combine(folder, executable), executable);
        return folder;
    }

    /// <summary>
    /// Any success status counts as answering. Request failures and the 5-second client timeout
    /// count as not answering; other exceptions propagate to the caller.
    /// </summary>
    private static async Task<bool> AnswersAsync(HttpClient http)
    {
        try
        {
            using HttpResponseMessage answer = await http.GetAsync(Status);
            return answer.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
