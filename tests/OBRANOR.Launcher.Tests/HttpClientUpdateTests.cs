/*
 * Runs the client updater against an in-memory HTTP update server. PublishAndPrepareClientAsync
 * writes two files into a published folder, builds their manifest, signs it with a fresh P-256 key
 * and leaves a client folder holding a partial download. AnswerAsync then serves the envelope and
 * the files and honours Range requests. The _fault field, set only after planning, makes
 * AnswerAsync corrupt a byte, ignore Range or throw. The tests can then check that a verified plan
 * followed by a failed apply leaves no new file or channel file in the client. _requests logs each
 * path with its Range header under a lock.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OBRANOR.Launcher.Display;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Tests;

public sealed class HttpClientUpdateTests
{
    private const string Purpose = "r2.update.client/v1";
    private const string KeyId = "test-client-1";
    private const string ReleaseId = "r-7";
    private const string Maps = "data/maps.dat";
    private const string Readme = "readme.txt";

    /// <summary>
    /// The maps file gets 5000 random bytes, so the kept 1000-byte prefix is a true part of it and
    /// a resumed download must fetch bytes 1000 to 4999.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new()
    {
        [Maps] = RandomNumberGenerator.GetBytes(5000),
        [Readme] = "Welcome to r-7."u8.ToArray()
    };

    private readonly string _root = Directory.CreateTempSubdirectory("r2-update-").FullName;
    /// <summary>
    /// Signs the envelope; its public key, exported as SubjectPublicKeyInfo, is the only trust key
    /// the verifier is given.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly List<string> _requests = [];
    /// <summary>
    /// Empty means answer correctly; otherwise it holds one of the InlineData fault names that
    /// AnswerAsync checks.
    /// </summary>
    private string _fault = "";
    private string _envelope = "";

    [Fact]
    public async Task SignedReleaseIsPlannedAndAppliedOverHttpResumingAPartialFile()
    {
        ClientUpdater updater = await PublishAndPrepareClientAsync();

        ClientUpdatePlan plan = await updater.PlanAsync(new Progress<ClientIntegrityProgress>(), CancellationToken.None);
        await updater.ApplyAsync(plan, new Progress<ClientUpdateProgress>(), CancellationToken.None);

        // The plan holds both files, the partially downloaded maps file included, in this order.
        Assert.Equal([Maps, Readme], plan.Files.Select(file => file.RelativePath));
        foreach ((string path, byte[] bytes) in _files)
            Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(updater.ClientDirectory, path)));
        // Only the bytes after the kept prefix were asked for.
        Assert.Contains($"{ReleaseId}/{Maps} bytes=1000-", _requests);
        // After apply, the updater sees the installed release as current.
        Assert.True(await updater.IsCurrentAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("tampered", typeof(InvalidDataException))]
    [InlineData("range-ignored", typeof(UpdateTransportException))]
    [InlineData("offline", typeof(UpdateTransportException))]
    public async Task BadDownloadIsRefusedWithoutTouchingTheClient(string fault, Type expected)
    {
        ClientUpdater updater = await PublishAndPrepareClientAsync();
        ClientUpdatePlan plan = await updater.PlanAsync(new Progress<ClientIntegrityProgress>(), CancellationToken.None);
        // Set after planning, so the envelope is still served and verified normally and only the
        // file downloads go wrong.
        _fault = fault;

        // Tampered bytes fail the content check with InvalidDataException; a 200 answer to a
        // ranged request or a thrown HttpRequestException surfaces as UpdateTransportException.
        await Assert.ThrowsAsync(expected,
            () => updater.ApplyAsync(plan, new Progress<ClientUpdateProgress>(), CancellationToken.None));

        // Neither the readme nor the channel file appears in the client folder, so a failed apply
        // installs nothing.
        Assert.False(File.Exists(Path.Combine(updater.ClientDirectory, Readme)));
        Assert.False(File.Exists(Path.Combine(updater.ClientDirectory, ClientUpdater.ChannelFileName)));
    }

    /// <summary>
    /// Publishes the release signed with the test's key, and makes a client folder holding the
    /// first 1000 bytes of the maps file from an interrupted download of the same release.
    /// </summary>
    private async Task<ClientUpdater> PublishAndPrepareClientAsync()
    {
        string published = Path.Combine(_root, "published");
        foreach ((string path, byte[] bytes) in _files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(published, path))!);
            await File.WriteAllBytesAsync(Path.Combine(published, path), bytes);
        }

        // The manifest is built from the published files as release r-7, revision 7, version
        // 1.0.7; its JSON text becomes the signed payload.
        ClientManifest manifest = await ClientManifest.CreateAsync(ReleaseId, 7, "1.0.7", published,
            new Progress<ClientIntegrityProgress>());
        byte[] payload = Encoding.UTF8.GetBytes(manifest.ToJson());
        // The signature covers the purpose and key id prefix from BuildSignaturePayload plus the
        // payload, in fixed-length IEEE P1363 form, the layout the verifier expects.
        byte[] signature = _key.SignData(SignedReleaseEnvelope.BuildSignaturePayload(Purpose, KeyId, payload),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        _envelope = JsonSerializer.Serialize(new
        {
            Purpose,
            KeyId,
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(signature)
        });

        string client = Path.Combine(_root, "client");
        // The partial download sits in the updater's work folder: staging/data/maps.dat.part holds
        // the first 1000 bytes and staging.release names the release it belongs to, which lets the
        // updater resume it rather than start over.
        string work = Path.Combine(client, ClientUpdater.WorkDirectoryName);
        Directory.CreateDirectory(Path.Combine(work, "staging", "data"));
        await File.WriteAllBytesAsync(Path.Combine(work, "staging", Maps + ".part"), _files[Maps][..1000]);
        await File.WriteAllTextAsync(Path.Combine(work, "staging.release"), ReleaseId);

        // One verifier serves both the HTTP source and the updater, trusting only this key for
        // this purpose.
        var verifier = new SignedReleaseEnvelope(Purpose,
            [new UpdateTrustKey(Purpose, KeyId, _key.ExportSubjectPublicKeyInfo())]);
        var http = new HttpClient(new FakeHttpHandler(AnswerAsync))
        {
            BaseAddress = new Uri("http://localhost/updates/client/")
        };
        // Release revisions and display provenance are kept under the temp root, outside the
        // client folder.
        return new ClientUpdater(
            new HttpUpdateSource(http, ClientUpdater.ChannelFileName, verifier, TimeSpan.FromSeconds(30)),
            verifier,
            new HighestAcceptedReleaseStore(Path.Combine(_root, "release-revisions.json")),
            client,
            new ClientDisplayStateProvenance(_root));
    }

    /// <summary>The update server: the envelope, and each file from the asked byte offset.</summary>
    private async Task<HttpResponseMessage> AnswerAsync(HttpRequestMessage request)
    {
        // Makes the answer complete asynchronously, as a network call would.
        await Task.Yield();
        // The path relative to the channel base: either the channel file name or
        // releaseId/relative path.
        string path = request.RequestUri!.AbsolutePath["/updates/client/".Length..];
        lock (_requests)
            _requests.Add($"{path} {request.Headers.Range}");
        if (path == ClientUpdater.ChannelFileName)
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_envelope) };
        if (_fault == "offline")
            throw new HttpRequestException("The update server cannot be reached.");

        // Strips "r-7/" to find the file; ToArray copies the bytes so the tampering below leaves
        // _files intact for the final comparison.
        byte[] bytes = _files[path[(ReleaseId.Length + 1)..]].ToArray();
        if (_fault == "tampered")
            bytes[^1] ^= 0x5A;
        // For the resumed maps download the request carries bytes=1000-, so from is 1000; a
        // request without Range starts at 0.
        long from = request.Headers.Range?.Ranges.Single().From ?? 0;
        // A full 200 body answers fresh downloads; under range-ignored the same 200 also answers a
        // ranged request, which the updater must refuse.
        if (from == 0 || _fault == "range-ignored")
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        var partial = new HttpResponseMessage(HttpStatusCode.PartialContent)
        {
            Content = new ByteArrayContent(bytes[(int)from..])
        };
        // For the maps example this is Content-Range 1000-4999/5000, the last index being the
        // length minus one.
        partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
        return partial;
    }
}
