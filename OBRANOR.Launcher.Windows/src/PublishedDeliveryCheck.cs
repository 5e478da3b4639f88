/*
 * Checks a published release from the command line. It reads the verified client and launcher
 * channel releases and requires each to match the release id and revision given on the command. It
 * records both in a highest-accepted revision store beside the evidence file and hashes one
 * required executable from each. It then queries the API status and writes a JSON evidence file
 * atomically, including the running launcher's own SHA-256. The evidence write is the last step,
 * so any earlier failure skips it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OBRANOR.Launcher.Io;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Status;
using OBRANOR.Launcher.Transport;
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Windows;

internal static class PublishedDeliveryCheck
{
    public static async Task RunAsync(PublishedDeliveryCheckCommand command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);

        // GetDirectoryName returns null for a root path, which is rejected here.
        var evidenceDirectory = Path.GetDirectoryName(command.EvidencePath)
            ?? throw new InvalidOperationException("The evidence path has no directory.");
        Directory.CreateDirectory(evidenceDirectory);
        // The store file sits beside the evidence, so checks that share an evidence directory
        // share one store.
        var revisionPath = Path.Combine(evidenceDirectory, "published-delivery-revisions.json");
        var revisionStore = new HighestAcceptedReleaseStore(revisionPath);

        using var clientHttp = LauncherHttpTransport.CreateClientUpdateClient();
        var clientSource = new HttpUpdateSource(
            clientHttp,
            ClientUpdater.ChannelFileName,
            EmbeddedUpdateTrust.CreateClientVerifier(),
            TimeSpan.FromSeconds(60));
        var client = await clientSource.ReadReleaseAsync(cancellationToken);
        RequireIdentity(client, command.ClientReleaseId, command.ClientRevision, "client");
        // Accepted only after the identity check passes, so a release that fails the gate is never
        // recorded.
        await revisionStore.AcceptAsync(client, cancellationToken);
        await VerifyNamedPayloadAsync(clientSource, client.Manifest, "R2Client.exe", cancellationToken);

        using var launcherHttp = LauncherHttpTransport.CreateLauncherUpdateClient();
        var launcherSource = new HttpUpdateSource(
            launcherHttp,
            LauncherSelfUpdater.ChannelFileName,
            EmbeddedUpdateTrust.CreateLauncherVerifier(),
            TimeSpan.FromSeconds(60));
        var launcher = await launcherSource.ReadReleaseAsync(cancellationToken);
        RequireIdentity(launcher, command.LauncherReleaseId, command.LauncherRevision, "launcher");
        await revisionStore.AcceptAsync(launcher, cancellationToken);
        await VerifyNamedPayloadAsync(launcherSource, launcher.Manifest, "NordeDor.exe", cancellationToken);

        using var api = LauncherHttpTransport.CreateApiClient(TimeSpan.FromSeconds(10));
        var status = await new LauncherStatusHttpClient(api).GetAsync(cancellationToken);
        var launcherSha256 = await FileChecksum.ComputeAsync(
            Environment.ProcessPath ?? throw new InvalidOperationException("The launcher executable path is unavailable."),
            cancellationToken);
        // Property names serialize as written. Uptime is truncated to whole seconds, so 3600.9
        // becomes 3600, and the checked cast throws OverflowException instead of wrapping.
        var evidence = new
        {
            schema = "r2.published-launcher.delivery/v1",
            verifiedAtUtc = DateTimeOffset.UtcNow,
            launcherSha256,
            apiBaseUri = LauncherHttpTransport.ApiBaseUri.AbsoluteUri,
            updateBaseUri = LauncherHttpTransport.ClientUpdateBaseUri.AbsoluteUri,
            client = new { client.Manifest.ReleaseId, client.Manifest.Revision },
            launcher = new { launcher.Manifest.ReleaseId, launcher.Manifest.Revision },
            api = new { available = true, status.Players, uptimeSeconds = checked((long)status.Uptime.TotalSeconds) }
        };
        // UTF8Encoding(false) writes the file without a byte-order mark.
        await AtomicFile.WriteAllTextAsync(
            command.EvidencePath,
            JsonSerializer.Serialize(evidence),
            new UTF8Encoding(false),
            cancellationToken);
    }

    /// <summary>
    /// The release id must match ordinally and the revision exactly; either mismatch stops the
    /// check.
    /// </summary>
    private static void RequireIdentity(
        SignedUpdateRelease release,
        string releaseId,
        ulong revision,
        string component)
    {
        if (!string.Equals(release.Manifest.ReleaseId, releaseId, StringComparison.Ordinal)
            || release.Manifest.Revision != revision)
        {
            throw new InvalidDataException($"Published {component} release identity does not match the gate.");
        }
    }

    private static async Task VerifyNamedPayloadAsync(
        HttpUpdateSource source,
        ClientManifest manifest,
        string relativePath,
        CancellationToken cancellationToken)
    {
        // Paths match ignoring case, and the manifest's own spelling is used for the request.
        // SingleOrDefault throws InvalidOperationException when two entries match.
        var expected = manifest.Files.SingleOrDefault(file => string.Equals(
            file.RelativePath,
            relativePath,
            StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Published release has no required payload '{relativePath}'.");
        await using var stream = await source.OpenFileAsync(
            manifest.ReleaseId,
            expected.RelativePath,
            0,
            cancellationToken);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Streams in 128 KiB chunks, counting bytes and hashing incrementally, so the payload is
        // never held whole in memory.
        var buffer = new byte[128 * 1024];
        long length = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            length += read;
            hash.AppendData(buffer, 0, read);
        }

        // ToHexString gives uppercase hex, and the comparison ignores case, so a lowercase
        // manifest digest still matches. Both length and hash must agree.
        var actualHash = Convert.ToHexString(hash.GetHashAndReset());
        if (length != expected.Length
            || !string.Equals(actualHash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Published payload '{relativePath}' failed length/SHA-256 verification.");
        }
    }
}
