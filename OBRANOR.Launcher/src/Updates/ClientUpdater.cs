using System.Text;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Io;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// Deterministically transfers and swaps a signed client channel state.
/// </summary>
public sealed class ClientUpdater
{
    /// <summary>
    /// The signed release installed inside the client directory.
    /// </summary>
    public const string ChannelFileName = "client-manifest.json";

    /// <summary>
    /// The launcher's working directory inside the client directory.
    /// </summary>
    public const string WorkDirectoryName = ".r2update";

    /// <summary>
    /// Verified release material staged ahead of the swap.
    /// </summary>
    private const string StagingDirectoryName = "staging";

    /// <summary>
    /// Replaced release material retained for rollback.
    /// </summary>
    private const string BackupDirectoryName = "backup";
    private const string PartialSuffix = ".part";
    private const string StagingReleaseFileName = "staging.release";
    private const int CopyBufferByteLength = 128 * 1024;
    private const int DownloadConcurrency = 8;

    private readonly IClientUpdateSource _source;
    private readonly SignedReleaseEnvelope _verifier;
    private readonly HighestAcceptedReleaseStore _highestAcceptedReleases;
    private readonly IRewrittenArchiveProvenance _provenance;

    /// <summary>
    /// Initializes an updater for one client directory.
    /// </summary>
    /// <param name="source">The independent source transferring release bytes.</param>
    /// <param name="verifier">The verifier for the complete signed envelope.</param>
    /// <param name="highestAcceptedReleases">A durable outer release monotonic floor.</param>
    /// <param name="clientDirectory">The complete client installation exclusively owned by the launcher.</param>
    /// <param name="provenance">Authentication of launcher-rewritten client archive entries.</param>
    /// <exception cref="ArgumentNullException">An exchange or durable floor is omitted.</exception>
    /// <exception cref="ArgumentException">The installation directory is blank.</exception>
    public ClientUpdater(IClientUpdateSource source,
        SignedReleaseEnvelope verifier, HighestAcceptedReleaseStore highestAcceptedReleases,
        string clientDirectory, IRewrittenArchiveProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(highestAcceptedReleases);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentNullException.ThrowIfNull(provenance);

        _source = source;
        _verifier = verifier;
        _highestAcceptedReleases = highestAcceptedReleases;
        _provenance = provenance;
        ClientDirectory = Path.GetFullPath(clientDirectory);
    }

    /// <summary>
    /// Gets the complete client installation exclusively owned by the launcher.
    /// </summary>
    public string ClientDirectory { get; }

    private string StagingDirectory =>
        Path.Combine(ClientDirectory, WorkDirectoryName, StagingDirectoryName);

    private string BackupDirectory =>
        Path.Combine(ClientDirectory, WorkDirectoryName, BackupDirectoryName);

    /// <summary>
    /// Determines whether the installation already contains the accepted signed release.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <exception cref="IOException">The channel state cannot be interpreted.</exception>
    public async Task<bool> IsCurrentAsync(CancellationToken cancellationToken)
    {
        string channelPath = Path.Combine(ClientDirectory, ChannelFileName);
        if (!File.Exists(channelPath))
        {
            // Even with no installed channel file, the served release still goes through purpose,
            // path and floor checks, so a rejected release surfaces here rather than reporting a
            // plain "not current".
            await ReadAcceptedReleaseAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }

        SignedUpdateRelease installed;
        try
        {
            installed = await _verifier.LoadAsync(channelPath, cancellationToken).ConfigureAwait(false);
            // Accepting the installed release raises the durable floor to at least its revision,
            // so a source later serving anything older is refused by ReadAcceptedReleaseAsync.
            await _highestAcceptedReleases.AcceptAsync(installed, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            // An unreadable, unsigned or below-floor installed release counts as not current, so
            // the caller plans a full comparison instead of failing.
            return false;
        }

        SignedUpdateRelease accepted = await ReadAcceptedReleaseAsync(cancellationToken).ConfigureAwait(false);
        // Both revision and release identifier must agree; the same revision under a different
        // identifier is treated as a different release.
        return installed.Manifest.Revision == accepted.Manifest.Revision &&
            string.Equals(installed.Manifest.ReleaseId, accepted.Manifest.ReleaseId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Acquires an accepted manifest and identifies every installed file to replace.
    /// </summary>
    /// <param name="progress">The progress sink receiving integrity progress.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <exception cref="InvalidDataException">A manifest or file cannot be interpreted safely.</exception>
    /// <exception cref="IOException">An installed file cannot be inspected.</exception>
    public async Task<ClientUpdatePlan> PlanAsync(IProgress<ClientIntegrityProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);

        SignedUpdateRelease release = await ReadAcceptedReleaseAsync(cancellationToken).ConfigureAwait(false);
        ClientManifest manifest = release.Manifest;

        var outdated = new List<ClientFileChecksum>();
        int completed = 0;
        foreach (ClientFileChecksum file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string path = Path.Combine(ClientDirectory, file.RelativePath);
            bool requiresUpdate;
            // Files the launcher rewrites after install cannot match the published checksum, so
            // they are judged by their provenance inspection instead.
            if (ClientManifest.IsRewrittenByLauncher(file.RelativePath))
            {
                ClientIntegrityIssueKind? issue = await RewrittenFileInspection
                    .InspectAsync(ClientDirectory, file, _provenance, cancellationToken)
                    .ConfigureAwait(false);
                requiresUpdate = issue.HasValue;
            }
            else
            {
                requiresUpdate = !await FileChecksum.MatchesAsync(path, file, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (requiresUpdate)
            {
                outdated.Add(file);
            }

            completed++;
            // Progress is reported for every manifest file, outdated or not, so the count reaches
            // Files.Count exactly once per file.
            progress.Report(new ClientIntegrityProgress(file.RelativePath, completed, manifest.Files.Count));
        }

        return new ClientUpdatePlan(release, outdated);
    }

    /// <summary>
    /// Transfers every changed file into staging and atomically swaps current and complete files.
    /// </summary>
    /// <param name="plan">The acquired and progressively verified serving view.</param>
    /// <param name="progress">The progress sink.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <exception cref="ArgumentNullException">A required value is omitted.</exception>
    /// <exception cref="InvalidDataException">A transferred file does not match its manifest.</exception>
    public async Task ApplyAsync(ClientUpdatePlan plan,
        IProgress<ClientUpdateProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(progress);

        Directory.CreateDirectory(ClientDirectory);
        // An up-to-date plan skips transfer and swap but still rewrites the channel file below,
        // recording the accepted release for the next IsCurrentAsync.
        if (!plan.IsUpToDate)
        {
            // The staging marker must name this release before any parallel transfer starts, since
            // StageAsync resumes partial files on the assumption they belong to it.
            await BindStagingToReleaseAsync(plan.Manifest.ReleaseId, cancellationToken).ConfigureAwait(false);

            var tally = new TransferTally(plan.TotalByteLength, progress);
            await Parallel.ForEachAsync(plan.Files, new ParallelOptions
            {
                MaxDegreeOfParallelism = DownloadConcurrency,
                CancellationToken = cancellationToken
            }, async (file, token) => { await StageAsync(plan.Manifest.ReleaseId, file, tally, token)
                .ConfigureAwait(false); }).ConfigureAwait(false);

            // The swap only starts after every file has been staged and verified; one failed
            // transfer stops Parallel.ForEachAsync before any installed file is touched.
            Commit(plan.Files);
        }

        // The channel file is written after the swap, so an interrupted swap never leaves a
        // manifest claiming a release that is not fully installed.
        await AtomicFile.WriteAllTextAsync(Path.Combine(ClientDirectory, ChannelFileName),
            plan.Release.EnvelopeJson, Utf8WithoutBom, cancellationToken).ConfigureAwait(false);
        DiscardWorkDirectory();
    }

    private async Task BindStagingToReleaseAsync(string releaseId, CancellationToken cancellationToken)
    {
        string markerPath = Path.Combine(ClientDirectory, WorkDirectoryName,
            StagingReleaseFileName);
        if (Directory.Exists(StagingDirectory))
        {
            string? owner = File.Exists(markerPath)
                ? await File.ReadAllTextAsync(markerPath, cancellationToken).ConfigureAwait(false)
                : null;
            // A missing marker reads as null and never equals a release identifier, so partials of
            // unknown origin are discarded too.
            if (!string.Equals(owner, releaseId, StringComparison.Ordinal))
            {
                // Only partial files are removed; complete staged files are kept, because
                // StageAsync reuses one only when its checksum matches the new manifest entry.
                foreach (string staged in Directory.EnumerateFiles(StagingDirectory, $"*{PartialSuffix}",
                    SearchOption.AllDirectories))
                {
                    File.Delete(staged);
                }
            }
        }

        Directory.CreateDirectory(StagingDirectory);
        await AtomicFile.WriteAllTextAsync(markerPath, releaseId, Utf8WithoutBom, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task StageAsync(string releaseId, ClientFileChecksum file,
        TransferTally tally, CancellationToken cancellationToken)
    {
        string stagedPath = Path.Combine(StagingDirectory, file.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(stagedPath) ?? throw new InvalidOperationException(
            "The staging directory is missing."));

        // A staged file already matching its checksum is reused from an interrupted earlier run
        // and counts as completed without network traffic.
        if (await FileChecksum.MatchesAsync(stagedPath, file, cancellationToken).ConfigureAwait(false))
        {
            tally.Advance(file.RelativePath, file.Length, overTheNetwork: false);
            return;
        }

        // A staged file from an older release or mismatched manifest is never authenticated.
        File.Delete(stagedPath);

        string partialPath = stagedPath + PartialSuffix;
        // The existing partial length is the resume offset passed to the source, e.g. a
        // 3,000,000-byte partial of a 5,000,000-byte file asks for the last 2,000,000 bytes.
        long downloaded = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // A partial longer than the expected file cannot be a prefix of it, so it is restarted
        // from zero.
        if (downloaded > file.Length)
        {
            File.Delete(partialPath);
            downloaded = 0;
        }

        // Resumed bytes are added to completed progress but not to downloaded progress, since they
        // came from disk.
        tally.Advance(file.RelativePath, downloaded, overTheNetwork: false);
        if (downloaded < file.Length)
        {
            downloaded = await DownloadAsync(file, releaseId, partialPath, downloaded, tally, cancellationToken)
                .ConfigureAwait(false);
        }
        else if (downloaded == 0)
        {
            File.Create(partialPath).Dispose();
        }

        // A source that ends early leaves the partial in place, so the next run resumes from its
        // length.
        if (downloaded != file.Length)
        {
            throw new InvalidDataException($"The update source delivered {downloaded} bytes for " +
                $"'{file.RelativePath}' instead of {file.Length}.");
        }

        if (!await FileChecksum.MatchesAsync(partialPath, file, cancellationToken).ConfigureAwait(false))
        {
            // A full-length file with the wrong checksum cannot be resumed into a correct one, so
            // it is deleted before failing.
            File.Delete(partialPath);
            throw new InvalidDataException($"'{file.RelativePath}' from the update source does not " +
                "match its manifest checksum.");
        }

        File.Move(partialPath, stagedPath, overwrite: true);
    }

    private async Task<long> DownloadAsync(ClientFileChecksum file, string releaseId, string partialPath,
        long downloaded, TransferTally tally, CancellationToken cancellationToken)
    {
        await using Stream input = await _source.OpenFileAsync(releaseId, file.RelativePath, downloaded, cancellationToken)
            .ConfigureAwait(false);
        // Append mode writes after the resumed bytes; FileShare.None keeps any other writer off
        // the same partial.
        await using var output = new FileStream(partialPath, FileMode.Append, FileAccess.Write,
            FileShare.None, CopyBufferByteLength, FileOptions.Asynchronous);

        var buffer = new byte[CopyBufferByteLength];
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // The length check runs before writing, so an oversized response never grows the
            // partial past the manifest length.
            if (downloaded + read > file.Length)
            {
                throw new InvalidDataException("The update source delivered more than " +
                    $"{file.Length} bytes for '{file.RelativePath}'.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            downloaded += read;
            tally.Advance(file.RelativePath, read, overTheNetwork: true);
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        return downloaded;
    }

    private async Task<SignedUpdateRelease> ReadAcceptedReleaseAsync(CancellationToken cancellationToken)
    {
        SignedUpdateRelease release = await _source.ReadReleaseAsync(cancellationToken).ConfigureAwait(false);
        // The purpose string ties the signed envelope to client releases, so a validly signed
        // release for another purpose is rejected.
        if (!string.Equals(release.Purpose, "r2.update.client/v1", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The update source did not return a client release.");
        }
        foreach (ClientFileChecksum fileChecksum in release.Manifest.Files)
        {
            // Every path is checked before the floor is raised, so a release naming a
            // launcher-owned path is refused without moving the floor.
            if (!ClientManifest.IsManagedPath(fileChecksum.RelativePath))
            {
                throw new InvalidDataException($"Client release path '{fileChecksum.RelativePath}' is owned by " +
                    "the launcher and is never installed.");
            }
        }
        // Raising the floor after the checks makes each later read refuse any release older than
        // this one.
        await _highestAcceptedReleases.AcceptAsync(release, cancellationToken).ConfigureAwait(false);
        return release;
    }

    private void Commit(IReadOnlyList<ClientFileChecksum> files)
    {
        var replaced = new List<(string BackupPath, string CurrentPath)>();
        var added = new List<string>();
        try
        {
            foreach (ClientFileChecksum file in files)
            {
                string currentPath = Path.Combine(ClientDirectory, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(currentPath) ?? throw new InvalidOperationException(
                    "The client directory is missing."));

                if (File.Exists(currentPath))
                {
                    string backupPath = Path.Combine(BackupDirectory, file.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath) ??
                        throw new InvalidOperationException("The backup directory is missing."));
                    // The installed file is moved aside before the staged one takes its place, so
                    // rollback can restore it.
                    File.Move(currentPath, backupPath, overwrite: true);
                    // Each file is recorded right after its own move, so rollback undoes exactly
                    // the moves that happened.
                    replaced.Add((backupPath, currentPath));
                }
                else
                {
                    // Paths that did not exist before are recorded so rollback deletes them rather
                    // than restoring a backup.
                    added.Add(currentPath);
                }

                File.Move(Path.Combine(StagingDirectory, file.RelativePath), currentPath, overwrite: true);
            }
        }
        catch (Exception exception)
        {
            // Rollback receives the original failure as inner exception, and rethrow keeps the
            // caller's view of the first error when everything was restored.
            FileReplacement.Rollback(replaced, added, exception);
            throw;
        }
    }

    private void DiscardWorkDirectory()
    {
        string workDirectory = Path.Combine(ClientDirectory, WorkDirectoryName);
        try
        {
            if (Directory.Exists(workDirectory))
            {
                // Deleting the work directory also removes the staging marker and backups, which
                // are no longer needed once the channel file is written.
                Directory.Delete(workDirectory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The signed release is already complete. A locked staging entry is recovered on the
            // next run through its release marker and exact checksum comparison.
        }
    }

    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    private sealed class TransferTally
    {
        private readonly long _totalByteLength;
        private readonly IProgress<ClientUpdateProgress> _progress;
        private readonly Lock _progressLock = new();
        private long _completedByteLength;
        private long _downloadedByteLength;

        public TransferTally(long totalByteLength, IProgress<ClientUpdateProgress> progress)
        {
            _totalByteLength = totalByteLength;
            _progress = progress;
        }

        public void Advance(string relativePath, long byteLength, bool overTheNetwork)
        {
            // Zero-byte advances are ignored, so a fresh file with no partial reports no progress
            // until bytes arrive.
            if (byteLength <= 0)
            {
                return;
            }

            using Lock.Scope scope = _progressLock.EnterScope();
            _completedByteLength += byteLength;
            if (overTheNetwork)
            {
                _downloadedByteLength += byteLength;
            }

            _progress.Report(new ClientUpdateProgress(relativePath, _completedByteLength,
                _downloadedByteLength, _totalByteLength));
        }
    }
}

/// <summary>
/// Replaces installed files and rolls every replacement back, rather than leaving a release
/// half current, when one replacement fails part-way through the swap.
/// </summary>
internal static class FileReplacement
{
    /// <summary>
    /// Restores files this swap replaced and removes files it added. A still-held file that
    /// resists removal is named in the error rather than the rollback's own failure.
    /// </summary>
    /// <exception cref="IOException">One or more restorations failed.</exception>
    public static void Rollback(List<(string BackupPath, string CurrentPath)> replaced,
        List<string> added, Exception failure)
    {
        List<string> unrestored = [];
        // Added files are removed first, then replaced files restored; every path is attempted
        // even after an earlier failure so rollback does as much as it can.
        foreach (string currentPath in added)
        {
            try
            {
                File.Delete(currentPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unrestored.Add(currentPath);
            }
        }

        foreach ((string backupPath, string currentPath) in replaced)
        {
            try
            {
                // Overwrite lets the backup replace a new file left at the path by the staging
                // move.
                File.Move(backupPath, currentPath, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unrestored.Add(currentPath);
            }
        }

        if (unrestored.Count > 0)
        {
            // Failed paths are listed with the swap failure as inner exception, naming the files
            // left in the new state.
            throw new IOException("The update was rolled back except for " +
                $"{string.Join(", ", unrestored)}.", failure);
        }
    }
}

/// <summary>
/// Total and per-file progress while staging a client update.
/// </summary>
/// <param name="RelativePath">The file currently being made ready.</param>
/// <param name="CompletedByteLength">Bytes made ready, retrieved or reused from staging.</param>
/// <param name="DownloadedByteLength">Bytes retrieved over the network.</param>
/// <param name="TotalByteLength">The complete metadata-derived update size.</param>
public sealed record ClientUpdateProgress(string RelativePath, long CompletedByteLength,
    long DownloadedByteLength, long TotalByteLength);
