using System.Security.Cryptography;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Io;
using OBRANOR.Launcher.NordeDor;

namespace OBRANOR.Launcher.Display;

/// <summary>
/// Puts the chosen ui-scale's interface layout into an installed client: the pack's
/// entries are merged into <c>gui/gui.rfs</c> and <c>etc/etc.rfs</c> in the client
/// folder, and <c>R2Client.exe</c> is rewritten for the scale.
/// </summary>
/// <remarks>
/// The original executable is kept in <c>R2Client.exe.stock-display</c>, beside the
/// one that has been edited, so that the edits are always made from the original image.
/// </remarks>
public sealed class ClientDisplayProvisioner : IClientDisplayProvisioner
{
    /// <summary>Suffix of the backup kept beside a modified executable.</summary>
    public const string StockExecutableSuffix = ".stock-display";

    private readonly string _packRoot;
    private readonly string _statePath;

    /// <summary>
    /// The pack is read from the <c>display</c> tree in the launcher's folder and the
    /// state is kept there in <c>display-state.json</c>.
    /// </summary>
    public ClientDisplayProvisioner(string launcherDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(launcherDirectory);

        _packRoot = Path.Combine(launcherDirectory, ClientDisplayPack.RootDirectoryName);
        _statePath = Path.Combine(launcherDirectory, ClientDisplayState.FileName);
    }

    /// <summary>The paths every step of the conversion works on.</summary>
    private sealed class ClientDisplayPaths
    {
        public ClientDisplayPaths(string clientDirectory)
        {
            Executable = Path.Combine(clientDirectory, "R2Client.exe");
            StockExecutable = Executable + StockExecutableSuffix;
            GuiArchive = Path.Combine(clientDirectory, "gui/gui.rfs".Replace('/', Path.DirectorySeparatorChar));
            EtcArchive = Path.Combine(clientDirectory, "etc/etc.rfs".Replace('/', Path.DirectorySeparatorChar));
        }

        public string Executable { get; }

        public string StockExecutable { get; }

        public string GuiArchive { get; }

        public string EtcArchive { get; }

        /// <remarks>
        /// A folder that does not hold all three is not a client; naming the file that
        /// is missing beats the directory-not-found a write would raise mid-conversion.
        /// </remarks>
        public void EnsurePresent()
        {
            foreach (var path in new[] { Executable, GuiArchive, EtcArchive })
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException(
                        $"The selected folder is not a complete R2 client: '{path}' is " +
                        "missing.",
                        path);
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task<ClientDisplayProvisionResult> ProvisionAsync(
        string clientDirectory,
        int uiScalePercent,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);

        // The full path is what the state records and compares, so a relative and an absolute
        // spelling of one folder count as the same client.
        var clientDirectoryFull = Path.GetFullPath(clientDirectory);
        var paths = new ClientDisplayPaths(clientDirectoryFull);
        // Runs before any pack or state is read, so a wrong folder fails without touching
        // anything.
        paths.EnsurePresent();

        var digests = await ReadDigestsAsync(paths, cancellationToken).ConfigureAwait(false);
        var pack = await ClientDisplayPack.LoadAsync(_packRoot, uiScalePercent, cancellationToken)
            .ConfigureAwait(false);
        var state = await ClientDisplayState.LoadAsync(_statePath, cancellationToken)
            .ConfigureAwait(false);

        // Skipping needs both the state to match every file and the executable's digest to be one
        // known for this scale; a state alone is not enough.
        if (state is not null && state.Describes(clientDirectoryFull, uiScalePercent, pack.ContentSha256, digests) &&
            NordeDorClientIdentity.IsPatchedForScale(digests.Executable, uiScalePercent))
        {
            return new ClientDisplayProvisionResult(uiScalePercent, false, digests.Executable);
        }

        // The source digest is carried forward only while the installed archive is the one this
        // launcher wrote; otherwise the current archive is taken as the new source.
        var guiSourceSha256 = state?.SourceOf(
            clientDirectoryFull, "gui/gui.rfs", digests.GuiArchive)
            ?? digests.GuiArchive;
        var etcSourceSha256 = state?.SourceOf(
            clientDirectoryFull, "etc/etc.rfs", digests.EtcArchive)
            ?? digests.EtcArchive;

        // The executable goes first: if its original cannot be recovered, this throws before
        // either archive is rewritten.
        var executableSha256 = await ConvertExecutableAsync(paths, uiScalePercent, digests, cancellationToken)
            .ConfigureAwait(false);

        // The archives are rewritten from their current content, not from a kept original, so
        // entries not in the pack are kept as they are.
        var guiSha256 = await ConvertArchiveAsync(paths.GuiArchive, pack.GuiEntries, cancellationToken)
            .ConfigureAwait(false);
        var etcSha256 = await ConvertArchiveAsync(paths.EtcArchive, pack.EtcEntries, cancellationToken)
            .ConfigureAwait(false);

        var nextState = new ClientDisplayState(
            clientDirectoryFull,
            uiScalePercent,
            pack.ContentSha256,
            executableSha256,
            guiSha256,
            etcSha256,
            guiSourceSha256,
            etcSourceSha256);
        // Saved only after all three files are written; a failure part way leaves the old state,
        // which then no longer matches and forces a full rerun.
        await nextState.SaveAsync(_statePath, cancellationToken).ConfigureAwait(false);

        return new ClientDisplayProvisionResult(uiScalePercent, true, executableSha256);
    }

    private static async Task<string> ConvertExecutableAsync(
        ClientDisplayPaths paths,
        int uiScalePercent,
        ClientDisplayDigests digests,
        CancellationToken cancellationToken)
    {
        var stockImage = await ReadStockExecutableAsync(paths, digests, cancellationToken)
            .ConfigureAwait(false);
        // Always patched from the original image, so changing scale never stacks one patch on
        // another.
        var image = ClientExecutablePatch.Apply(stockImage, uiScalePercent);

        var digest = Convert.ToHexString(SHA256.HashData(image));
        // Leaving a matching file untouched keeps its timestamp and avoids a needless write to a
        // file the client may have open.
        if (digests.Executable.Equals(digest, StringComparison.OrdinalIgnoreCase))
        {
            // The live executable is already the image wanted; leave it untouched.
            return digest;
        }

        await AtomicFile.WriteAllBytesAsync(paths.Executable, image, cancellationToken)
            .ConfigureAwait(false);
        return digest;
    }

    /// <summary>
    /// The original executable: the backup beside the live one, or the live one when it
    /// is still untouched, which is then backed up.
    /// </summary>
    private static async Task<byte[]> ReadStockExecutableAsync(
        ClientDisplayPaths paths,
        ClientDisplayDigests digests,
        CancellationToken cancellationToken)
    {
        if (File.Exists(paths.StockExecutable))
        {
            var backup = await File.ReadAllBytesAsync(paths.StockExecutable, cancellationToken)
                .ConfigureAwait(false);
            // A backup that is not the original would make every later patch wrong, so it is
            // refused instead of used.
            if (!IsStock(backup))
            {
                throw new InvalidDataException(
                    $"'{paths.StockExecutable}' is not the untouched client executable. " +
                    "Reinstall the client so the launcher can prepare it for this monitor.");
            }

            return backup;
        }

        // Without a backup, only an untouched live executable can be recovered.
        if (!digests.Executable.Equals(NordeDorClientIdentity.StockSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The client executable is already modified and no '{Path.GetFileName(paths.StockExecutable)}' backup " +
                "sits next to it, so its original form cannot be recovered. Reinstall the client.");
        }

        var image = await File.ReadAllBytesAsync(paths.Executable, cancellationToken).ConfigureAwait(false);
        // The backup is written before the live executable is replaced, so the original survives
        // even if the later write fails.
        await AtomicFile.WriteAllBytesAsync(paths.StockExecutable, image, cancellationToken)
            .ConfigureAwait(false);
        return image;
    }

    private static bool IsStock(byte[] image) =>
        image.Length == 21041152 &&
        Convert.ToHexString(SHA256.HashData(image))
            .Equals(NordeDorClientIdentity.StockSha256, StringComparison.OrdinalIgnoreCase);

    private static async Task<string> ConvertArchiveAsync(
        string path,
        IReadOnlyDictionary<string, byte[]> replacements,
        CancellationToken cancellationToken)
    {
        var archive = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // The whole archive is held in memory and rewritten in one piece.
        var rewritten = RfsArchive.ReplaceEntries(archive, replacements);

        // Written whole through a temporary file, so a half-written archive never
        // replaces the previous one.
        await AtomicFile.WriteAllBytesAsync(path, rewritten, cancellationToken).ConfigureAwait(false);

        // The digest is of the bytes written, which is what the next run will read back from disk.
        return Convert.ToHexString(SHA256.HashData(rewritten));
    }

    private static async Task<ClientDisplayDigests> ReadDigestsAsync(
        ClientDisplayPaths paths,
        CancellationToken cancellationToken)
    {
        var executableSha256 = await FileChecksum.ComputeAsync(paths.Executable, cancellationToken)
            .ConfigureAwait(false);
        var guiSha256 = await FileChecksum.ComputeAsync(paths.GuiArchive, cancellationToken)
            .ConfigureAwait(false);
        var etcSha256 = await FileChecksum.ComputeAsync(paths.EtcArchive, cancellationToken)
            .ConfigureAwait(false);

        return new ClientDisplayDigests(executableSha256, guiSha256, etcSha256);
    }
}
