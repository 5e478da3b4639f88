/*
 * Runs the launcher's manifest command in process on a temp folder holding an executable and one
 * archive in a subfolder. It then parses the written file back with ClientManifest.Parse to check
 * that both files are listed with forward-slash relative paths and that revision 3 is kept.
 */
using OBRANOR.Launcher.Integrity;

namespace OBRANOR.Launcher.Tests;

public sealed class ManifestCommandTests
{
    [Fact]
    public async Task ManifestCommandWritesAManifestThatParsesBack()
    {
        string root = Directory.CreateTempSubdirectory("r2-manifest-").FullName;
        string release = Directory.CreateDirectory(Path.Combine(root, "release", "gui")).Parent!.FullName;
        await File.WriteAllTextAsync(Path.Combine(release, "R2Client.exe"), "client");
        await File.WriteAllTextAsync(Path.Combine(release, "gui", "gui.rfs"), "archive");
        string output = Path.Combine(root, "manifest.json");

        int exitCode = await Program.RunManifestAsync(
            ["--directory", release, "--release-id", "r-3", "--revision", "3", "--version", "1.0.3", "--output", output]);

        Assert.Equal(0, exitCode);
        ClientManifest manifest = ClientManifest.Parse(await File.ReadAllTextAsync(output));
        Assert.Equal(["R2Client.exe", "gui/gui.rfs"], manifest.Files.Select(file => file.RelativePath));
        Assert.Equal(3UL, manifest.Revision);
    }
}
