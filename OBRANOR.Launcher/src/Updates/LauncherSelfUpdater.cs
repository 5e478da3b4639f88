/*
 * Self-updates the launcher from a signed release. UpdateAsync reads the release, checks its
 * purpose and records it with the highest-accepted store. It rejects protected paths and collects
 * the files whose installed copy fails its checksum. All of those are downloaded into a staging
 * directory and verified before Commit moves any into place, backing up replaced files and rolling
 * back on failure. The running executable is moved last by renaming it aside, and
 * DeleteObsoleteExecutableAsync removes that renamed file on a later start.
 */
using System.Net.Http;
using OBRANOR.Launcher.Integrity;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// RestartRequired is true only when the launcher's own executable was swapped; each no-update path
/// returns false.
/// </summary>
public sealed record LauncherSelfUpdateResult(bool RestartRequired);

/// <summary>
/// 更新啟動器自己的檔案。它使用 verify-then-promote 的放置方式：
/// 所有過期的檔案先下載到暫存目錄並驗證檢查碼，然後才推進到位置上，
/// 失敗時透過 <see cref="FileReplacement"/> 回滾。
///
/// 啟動器自己的執行檔是特例：正在執行的檔案無法被覆寫，所以先把它
/// 重新命名為 <c>.old</c>，再把已驗證的暫存檔案移動到原位置。
/// 舊檔案在下一次啟動時由 <see cref="DeleteObsoleteExecutableAsync"/> 刪除。
/// </summary>
public sealed class LauncherSelfUpdater
{
    public const string ChannelFileName = "launcher-manifest.json";

    public const string ObsoleteExecutableSuffix = ".old";

    private const string StagingDirectoryName = ".r2launcher-update";

    /// <summary>
    /// With five attempts and a 200 ms wait after each failure, a still-locked old executable gets
    /// about one second to be released before cleanup gives up until a later start.
    /// </summary>
    private static readonly TimeSpan ObsoleteDeleteRetryDelay = TimeSpan.FromMilliseconds(200);
    private const int CopyBufferByteLength = 128 * 1024;
    private const string ReplacedSuffix = ".replaced";

    private const int ObsoleteDeleteAttempts = 5;

    private readonly IClientUpdateSource _source;
    private readonly HighestAcceptedReleaseStore _highestAcceptedReleases;
    private readonly string _launcherDirectory;
    private readonly string _executablePath;

    public LauncherSelfUpdater(IClientUpdateSource source, HighestAcceptedReleaseStore highestAcceptedReleases,
        string launcherDirectory, string executablePath)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(highestAcceptedReleases);
        ArgumentException.ThrowIfNullOrWhiteSpace(launcherDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        _source = source;
        _highestAcceptedReleases = highestAcceptedReleases;
        // Both paths are made absolute so IsOwnExecutable can compare full paths.
        _launcherDirectory = Path.GetFullPath(launcherDirectory);
        _executablePath = Path.GetFullPath(executablePath);
    }

    private string StagingDirectory => Path.Combine(_launcherDirectory, StagingDirectoryName);

    /// <summary>
    /// 啟動期間的最佳努力清理：刪除前一次自我更新留下的舊執行檔。
    /// 檔案可能仍被鎖定，所以刪除失敗時會稍候重試，最後仍失敗則留待下一次啟動。
    /// </summary>
    public async Task DeleteObsoleteExecutableAsync(CancellationToken cancellationToken)
    {
        string obsoletePath = _executablePath + ObsoleteExecutableSuffix;

        for (int attempt = 0; attempt < ObsoleteDeleteAttempts; attempt++)
        {
            // Cancellation is checked before each attempt and honored during the retry delay, so
            // it propagates out of this best-effort cleanup.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                File.Delete(obsoletePath);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failure on the last attempt still waits and then ends the loop without
                // throwing, leaving the locked file behind.
                await Task.Delay(ObsoleteDeleteRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<LauncherSelfUpdateResult> UpdateAsync(IProgress<ClientUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);

        SignedUpdateRelease release;
        try
        {
            release = await _source.ReadReleaseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // The manifest is simply unobtainable. The installed launcher
            // stays fully usable without self-update, so an unreachable manifest
            // is a normal "no update available" outcome here rather than an
            // error — and an authenticity failure (unknown key, tampered
            // signature) stays a hard stop.
            return new LauncherSelfUpdateResult(false);
        }
        if (!string.Equals(release.Purpose, "r2.update.launcher/v1", StringComparison.Ordinal))
        {
            // 先驗 envelope authenticity，再對 purpose 不符直接失敗，
            // 而不是把無關的 manifest 當作 "no update available"。
            throw new InvalidDataException("The update source did not return a launcher release.");
        }

        // Recorded before any file is compared or downloaded; if AcceptAsync throws, nothing is
        // staged or moved.
        await _highestAcceptedReleases.AcceptAsync(release, cancellationToken).ConfigureAwait(false);

        ClientManifest manifest = release.Manifest;

        List<ClientFileChecksum> outdated = [];
        foreach (ClientFileChecksum file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A single protected path fails the whole release instead of skipping that entry, and
            // no download has started yet.
            if (LauncherProtectedPaths.IsProtected(file.RelativePath))
            {
                throw new InvalidDataException(
                    $"Launcher manifest path '{file.RelativePath}' is protected.");
            }

            string installedPath = Path.Combine(_launcherDirectory, file.RelativePath);
            // Only files whose installed copy does not match their manifest checksum are
            // downloaded.
            if (!await FileChecksum.MatchesAsync(installedPath, file, cancellationToken).ConfigureAwait(false))
            {
                outdated.Add(file);
            }
        }

        // An up-to-date launcher returns without creating the staging directory.
        if (outdated.Count is 0)
        {
            return new LauncherSelfUpdateResult(false);
        }

        // 整個批次必須先全部暫存並驗證，才推進任何檔案 — 否則中途中斷的執行
        // 會留下檔案來自兩個不同發布的啟動器。
        long totalByteLength = outdated.Sum(outdatedFile => outdatedFile.Length);
        // completed is the current file's byte offset within the batch; with outdated files of 100
        // and 300 bytes, totalByteLength is 400 and the second file's progress starts at 100.
        long completed = 0;
        foreach (ClientFileChecksum file in outdated)
        {
            await StageAsync(manifest.ReleaseId, file, completed, totalByteLength, progress, cancellationToken)
                .ConfigureAwait(false);
            completed += file.Length;
        }

        // Commit runs only after every file has been staged; a staging exception propagates before
        // this point and leaves the staging directory in place.
        bool restartRequired = Commit(outdated);
        DiscardStagingDirectory();

        return new LauncherSelfUpdateResult(restartRequired);
    }

    private async Task StageAsync(string releaseId, ClientFileChecksum file, long completedByteLength,
        long totalByteLength, IProgress<ClientUpdateProgress> progress, CancellationToken cancellationToken)
    {
        string stagedPath = Path.Combine(StagingDirectory, file.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)
            ?? throw new InvalidOperationException("The staging directory is missing."));

        // Requests the file from offset 0, so a partly staged file from an earlier run is
        // downloaded again in full.
        await using Stream input = await _source.OpenFileAsync(releaseId, file.RelativePath, 0,
            cancellationToken).ConfigureAwait(false);
        // FileMode.Create truncates any leftover staged file of the same name.
        await using (FileStream output = new(stagedPath, FileMode.Create, FileAccess.Write, FileShare.None,
                         CopyBufferByteLength, FileOptions.Asynchronous))
        {
            byte[] buffer = new byte[CopyBufferByteLength];
            long downloaded = 0;
            while (true)
            {
                int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read is 0)
                {
                    break;
                }

                // Fails as soon as the stream would exceed the manifest length, so no more than
                // file.Length bytes are ever written; a short stream is caught by the checksum
                // below.
                if (downloaded + read > file.Length)
                {
                    throw new InvalidDataException(
                        $"The update source delivered more than {file.Length} bytes " +
                        $"for '{file.RelativePath}'.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                downloaded += read;
                // Progress counts bytes across the batch: after 100 bytes of earlier files,
                // reading 128 bytes of a 300-byte file reports 228 of 400.
                long completed = completedByteLength + Math.Min(downloaded, file.Length);
                progress.Report(new ClientUpdateProgress(file.RelativePath, completed, completed,
                    totalByteLength));
            }
        }

        // Runs after the output stream is disposed, so the whole written file is verified; a
        // mismatching file is deleted before the update fails.
        if (!await FileChecksum.MatchesAsync(stagedPath, file, cancellationToken).ConfigureAwait(false))
        {
            File.Delete(stagedPath);
            throw new InvalidDataException(
                $"'{file.RelativePath}' from the update source does not match its manifest checksum.");
        }
    }

    /// <summary>
    /// 把已經暫存而且檢查碼通過的所有檔案推進到它們的位置上。啟動器
    /// 自己的執行檔（<see cref="IsOwnExecutable"/>）排在最後，並以
    /// <see cref="SwapOwnExecutable"/> 取代；取代它時回傳 <c>true</c>，
    /// 表示需要重新啟動。
    /// </summary>
    private bool Commit(List<ClientFileChecksum> files)
    {
        bool restartRequired = false;
        List<(string Backup, string Original)> replaced = [];
        List<string> added = [];

        try
        {
            // OrderBy on a bool puts false before true, so the running executable is moved after
            // every other file, and OrderBy's stable sort keeps the other files in manifest order.
            foreach (ClientFileChecksum file in files.OrderBy(IsOwnExecutable))
            {
                string targetPath = Path.Combine(_launcherDirectory, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)
                    ?? throw new InvalidOperationException("The launcher directory is missing."));
                string stagedPath = Path.Combine(StagingDirectory, file.RelativePath);

                if (IsOwnExecutable(file))
                {
                    // Because the executable comes last, no later move can fail after the swap,
                    // and SwapOwnExecutable restores the original itself if its own move fails.
                    SwapOwnExecutable(_executablePath, stagedPath);
                    restartRequired = true;
                }
                else
                {
                    if (File.Exists(targetPath))
                    {
                        // The backup sits beside the staged file inside the staging directory,
                        // e.g. 'data/a.pak' is backed up to
                        // '.r2launcher-update/data/a.pak.replaced', and it is removed with that
                        // directory after success.
                        string backupPath = stagedPath + ReplacedSuffix;
                        File.Move(targetPath, backupPath, overwrite: true);
                        // 記下備份，失敗時可以把原檔案放回原位。
                        replaced.Add((backupPath, targetPath));
                    }
                    else
                    {
                        // A target with no installed copy is recorded so rollback can delete it.
                        added.Add(targetPath);
                    }

                    File.Move(stagedPath, targetPath, overwrite: true);
                }
            }
        }
        catch (Exception exception)
        {
            // 任何推進失敗時，把已取代的檔案回滾、刪除新增的檔案，然後重新拋出。
            FileReplacement.Rollback(replaced, added, exception);
            throw;
        }

        return restartRequired;
    }

    /// <summary>
    /// 取代啟動器自己的執行檔：正在執行的影像無法被覆寫或刪除，
    /// 但可以被重新命名，所以先把它移到 <c>.old</c>，再把暫存檔案移到原位置。
    /// </summary>
    internal static void SwapOwnExecutable(string executablePath, string stagedPath)
    {
        // The same path DeleteObsoleteExecutableAsync deletes on a later start.
        string obsoletePath = executablePath + ObsoleteExecutableSuffix;

        // overwrite: true replaces an .old file left by an earlier swap that cleanup could not
        // delete.
        File.Move(executablePath, obsoletePath, overwrite: true);

        try
        {
            // No overwrite is needed because the rename above has just vacated this path.
            File.Move(stagedPath, executablePath);
        }
        catch
        {
            // 把原本的執行檔放回原地，這樣啟動器仍然可以啟動。
            File.Move(obsoletePath, executablePath, overwrite: true);
            throw;
        }
    }

    /// <summary>
    /// 判斷 manifest 中的檔案是否就是正在執行的啟動器執行檔。
    /// </summary>
    private bool IsOwnExecutable(ClientFileChecksum file)
    {
        // Full paths compared case-insensitively, so differences in letter case or relative
        // segments such as './' still identify the running file.
        return string.Equals(Path.GetFullPath(Path.Combine(_launcherDirectory, file.RelativePath)),
            _executablePath, StringComparison.OrdinalIgnoreCase);
    }

    private void DiscardStagingDirectory()
    {
        try
        {
            // Reached only after a successful commit, so the backups made during Commit are
            // discarded here as well.
            if (Directory.Exists(StagingDirectory))
            {
                Directory.Delete(StagingDirectory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 最佳努力清理：留下的暫存目錄會在下一次更新時被覆寫，
            // 不影響啟動或更新結果。
        }
    }
}
