/*
 * Checks the build's default endpoints, and that the embedded client-update verifier accepts a
 * release signed with the key file found under stubs/keys. The signing test builds a manifest from
 * a one-file folder. It signs a fixed header line, the purpose and the key id, each ended by a
 * newline, followed by the manifest JSON. It then wraps the payload and signature as Base64 in a
 * JSON envelope, which must verify and yield the same release id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OBRANOR.Launcher.Integrity;

namespace OBRANOR.Launcher.Windows.Tests;

public sealed class PublishedSettingsTests
{
    [Fact]
    public void TheBuildsDefaultsPointAtTheStandInServer()
    {
        using HttpClient launcherUpdates = LauncherHttpTransport.CreateLauncherUpdateClient();

        // The API and both update addresses share one host and port and differ only in path; the
        // game server host is the bare host name.
        Assert.Equal("https://localhost:5443/api/", LauncherHttpTransport.ApiBaseUri.AbsoluteUri);
        Assert.Equal("https://localhost:5443/updates/client/", LauncherHttpTransport.ClientUpdateBaseUri.AbsoluteUri);
        Assert.Equal("https://localhost:5443/updates/launcher/", launcherUpdates.BaseAddress!.AbsoluteUri);
        Assert.Equal("localhost", LauncherHttpTransport.GameServerHost);
    }

    [Fact]
    public async Task TheEmbeddedClientKeyTrustsAReleaseSignedWithTheStandInKey()
    {
        string release = Directory.CreateTempSubdirectory("r2-release-").FullName;
        await File.WriteAllTextAsync(Path.Combine(release, "R2Client.exe"), "client");
        ClientManifest manifest = await ClientManifest.CreateAsync("r-1", 1, "1.0.1", release, new Progress<ClientIntegrityProgress>());
        byte[] payload = Encoding.UTF8.GetBytes(manifest.ToJson());
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(await File.ReadAllTextAsync(StandInKey("client-update.key.pem")));
        // The signed bytes are the header lines followed by the exact payload bytes. Changing the
        // header text, purpose or key id here would make the envelope fail the embedded verifier.
        byte[] signed = [.. Encoding.UTF8.GetBytes("R2-SIGNED-RELEASE-V1\nr2.update.client/v1\nstand-in-client-1\n"), .. payload];
        // With default options, JsonSerializer keeps the PascalCase property names of the
        // anonymous object as written.
        string envelope = JsonSerializer.Serialize(new
        {
            Purpose = "r2.update.client/v1",
            KeyId = "stand-in-client-1",
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256)),
        });

        Assert.Equal("r-1", EmbeddedUpdateTrust.CreateClientVerifier().Verify(envelope).Manifest.ReleaseId);
    }

    private static string StandInKey(string name)
    {
        // Checks stubs/keys under every ancestor of the test output folder, nearest first, and
        // returns the first match.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            string path = Path.Combine(folder.FullName, "stubs", "keys", name);
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException("The stand-in keys are not in any folder above the tests.", name);
    }
}
