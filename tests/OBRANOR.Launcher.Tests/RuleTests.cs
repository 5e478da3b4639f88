/*
 * Checks launcher rules that refuse bad input: manifest parsing, the stored highest accepted
 * release, atomic file replacement and the two command-line parsers. Manifest JSON is written with
 * single quotes and a '#' placeholder, then rewritten into valid JSON, so each case changes only
 * the files array or adds a trailing property. The release-floor test writes through one store and
 * reads through a second store on the same path. It therefore relies on the first store saving
 * each accepted release before the second store is created.
 */
using System.Text;
using OBRANOR.Launcher.Configuration;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Io;
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Sixty-four hex characters in mixed case. Every manifest theory first parses the good file
    /// with this digest and expects success, so manifest parsing must accept both upper- and
    /// lower-case hex digits.
    /// </summary>
    private const string Digest = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789ABCDEF";
    private const string GoodFile = "{'RelativePath':'gui/gui.rfs','Length':4,'Sha256':'#'}";

    /// <summary>
    /// Interpolation happens first, then every ' becomes " and every # becomes Digest, so neither
    /// character may appear in data meant literally. For example, ManifestJson("r-1", 1) gives
    /// {"ReleaseId":"r-1","Revision":1,"Version":"1.0","Files":[{"RelativePath":"gui/gui.rfs","Length":4,"Sha256":Digest}]},
    /// and extra lands after the Files array inside the root object.
    /// </summary>
    private static string ManifestJson(string releaseId, ulong revision, string files = GoodFile, string extra = "") =>
        ($"{{'ReleaseId':'{releaseId}','Revision':{revision},'Version':'1.0','Files':[{files}]{extra}}}")
            .Replace('\'', '"').Replace("#", Digest);

    /// <summary>
    /// Each case differs from the good manifest in one way: an unknown top-level property, a parent
    /// segment, a rooted path, the same path listed again in other letter case, a negative length,
    /// a digest one character too long ('#0' expands to 65 characters), and a digest with non-hex
    /// characters.
    /// </summary>
    [Theory]
    [InlineData(GoodFile, ",'Signed':true", "not readable")]
    [InlineData("{'RelativePath':'../R2Client.exe','Length':4,'Sha256':'#'}", "", "unsafe segment")]
    [InlineData("{'RelativePath':'/etc/etc.rfs','Length':4,'Sha256':'#'}", "", "rooted")]
    [InlineData(GoodFile + ",{'RelativePath':'GUI/Gui.rfs','Length':4,'Sha256':'#'}", "", "listed twice")]
    [InlineData("{'RelativePath':'gui/gui.rfs','Length':-1,'Sha256':'#'}", "", "negative length")]
    [InlineData("{'RelativePath':'gui/gui.rfs','Length':4,'Sha256':'#0'}", "", "SHA-256")]
    [InlineData("{'RelativePath':'gui/gui.rfs','Length':4,'Sha256':'zz23456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef'}", "", "SHA-256")]
    public void ManifestParseRefusesWhatIsNotASafeManifest(string files, string extra, string expected)
    {
        // The unchanged manifest must parse without throwing, which shows the later fault comes
        // from the changed part alone.
        ClientManifest.Parse(ManifestJson("r-1", 1));
        InvalidDataException fault = Assert.Throws<InvalidDataException>(
            () => ClientManifest.Parse(ManifestJson("r-1", 1, files, extra)));
        Assert.Contains(expected, fault.Message);
    }

    /// <summary>
    /// After the floor reaches revision 3 with id r-3, two cases must be refused: revision 2, which
    /// is below the floor, and revision 3 under a different release id.
    /// </summary>
    [Theory]
    [InlineData(2UL, "r-2")]
    [InlineData(3UL, "r-3-rebuilt")]
    public async Task ReleaseFloorRisesAndRefusesWhatIsBelowOrBesideIt(ulong revision, string releaseId)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("r2-floor-").FullName, "accepted.json");
        var store = new HighestAcceptedReleaseStore(path);
        // Accepting revision 1 and then revision 3 leaves the stored floor at revision 3 with id
        // r-3.
        await store.AcceptAsync(Release(1, "r-1"), CancellationToken.None);
        await store.AcceptAsync(Release(3, "r-3"), CancellationToken.None);

        // A fresh store reads the floor back, as the launcher does after a restart.
        var reopened = new HighestAcceptedReleaseStore(path);
        await Assert.ThrowsAsync<InvalidDataException>(
            () => reopened.AcceptAsync(Release(revision, releaseId), CancellationToken.None));
        // Accepting exactly the stored release again must succeed, so a release equal to the floor
        // is not refused.
        await reopened.AcceptAsync(Release(3, "r-3"), CancellationToken.None);
    }

    /// <summary>
    /// Wraps a parsed manifest with fixed purpose and key id strings and an empty JSON object as
    /// the last argument.
    /// </summary>
    private static SignedUpdateRelease Release(ulong revision, string releaseId) =>
        new("r2.update.client/v1", "stand-in-client-1", ClientManifest.Parse(ManifestJson(releaseId, revision)), "{}");

    [Fact]
    public async Task AtomicWritesReplaceTheTargetAndLeaveNoTemporaryFile()
    {
        string folder = Directory.CreateTempSubdirectory("r2-atomic-").FullName;
        string target = Path.Combine(folder, "R2Client.ini");
        await File.WriteAllTextAsync(target, "old");

        // Each write must replace the whole content: first the text, then a shorter byte array,
        // with nothing left over from the earlier content.
        await AtomicFile.WriteAllTextAsync(target, "new text", Encoding.UTF8, CancellationToken.None);
        Assert.Equal("new text", await File.ReadAllTextAsync(target));
        AtomicFile.WriteAllBytes(target, [1, 2, 3]);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(target));

        // A token that is already cancelled must make the async write fail. The next two asserts
        // check that the old bytes are intact and that the folder holds only the target, so no
        // temporary file was left behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => AtomicFile.WriteAllBytesAsync(target, [9], new CancellationToken(canceled: true)));
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(target));
        Assert.Equal([target], Directory.GetFiles(folder));
    }

    [Theory]
    [InlineData(false, "", "'--client-directory' is required")]
    [InlineData(false, "--client-directory", "has no value")]
    [InlineData(false, "--client-directory a --client-directory b", "given twice")]
    [InlineData(false, "--client-directory a --colour red", "Unknown argument '--colour'")]
    [InlineData(false, "--client-directory a --login-port 0", "'--login-port'")]
    [InlineData(false, "--client-directory a --ui-scale big", "'--ui-scale'")]
    [InlineData(false, "--client-directory a --ui-scale 125", "The UI scale must be one of")]
    [InlineData(true, "--directory d --release-id r --revision 0 --version v --output o", "'--revision'")]
    [InlineData(true, "--directory d --release-id r --revision 3 --version v --output o --force yes", "Unknown argument")]
    public void CommandLinesRefuseFaultsWithAnArgumentException(bool manifest, string arguments, string expected)
    {
        // RemoveEmptyEntries turns the empty case into zero arguments, which must still fail
        // because the required directory option is missing.
        string[] split = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The manifest flag picks which parser runs; casting to object lets both branches form one
        // expression. ThrowsAny also accepts subtypes of ArgumentException.
        ArgumentException fault = Assert.ThrowsAny<ArgumentException>(() => manifest
            ? (object)ClientManifestCommandLine.Parse(split)
            : LauncherCommandLine.Parse(split));
        Assert.Contains(expected, fault.Message);
    }
}
