using OBRANOR.Launcher.Display;

namespace OBRANOR.Launcher.NordeDor;

/// <summary>Checks that a folder holds a client the launcher can prepare and start.</summary>
public sealed class NordeDorClientValidator
{
    /// <summary>The archives the client keeps its interface in, which must be intact.</summary>
    private static readonly string[] Archives = ["gui/gui.rfs", "etc/etc.rfs"];

    /// <summary>Checks the executable and both archives.</summary>
    /// <param name="clientDirectory">The client folder.</param>
    /// <param name="cancellationToken">Observed while reading the archives.</param>
    /// <exception cref="FileNotFoundException">A required file is missing.</exception>
    /// <exception cref="InvalidDataException">An archive is damaged.</exception>
    public async Task ValidateAsync(string clientDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        foreach (string relativePath in (string[])["R2Client.exe", .. Archives])
        {
            string path = Path.Combine(clientDirectory, relativePath);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    $"The selected folder is not a complete R2 client: '{relativePath}' is missing.", path);
            }
        }

        foreach (string relativePath in Archives)
        {
            byte[] archive = await File.ReadAllBytesAsync(Path.Combine(clientDirectory, relativePath), cancellationToken)
                .ConfigureAwait(false);
            if (!RfsArchive.IsIntact(archive))
                throw new InvalidDataException($"The client archive '{relativePath}' is damaged. Verify the client.");
        }
    }
}
