using System.Text;
using System.Text.Json;
using OBRANOR.Launcher.Io;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// The durable floor of accepted releases: the highest release accepted for each purpose, kept in
/// a JSON file so that a source serving an older release is refused after a restart too.
/// </summary>
public sealed class HighestAcceptedReleaseStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    /// <summary>One writer at a time, so two accepts cannot both read the old floor.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Initializes a store kept in one file.</summary>
    /// <param name="path">The JSON file of the floor.</param>
    public HighestAcceptedReleaseStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>The JSON file of the floor.</summary>
    public string Path { get; }

    /// <summary>
    /// Accepts a release for its purpose: a higher revision raises the floor, the accepted release
    /// itself is accepted again, and anything else is refused.
    /// </summary>
    /// <param name="release">The verified release.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <exception cref="InvalidDataException">
    /// The release is older than the floor, or has the floor's revision under another identifier.
    /// </exception>
    public async Task AcceptAsync(SignedUpdateRelease release, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<AcceptedReleaseState> states = await ReadAsync(cancellationToken).ConfigureAwait(false);
            AcceptedReleaseState? floor = states.Find(state =>
                string.Equals(state.Purpose, release.Purpose, StringComparison.Ordinal));
            if (floor is not null)
            {
                if (release.Manifest.Revision < floor.Revision)
                {
                    throw new InvalidDataException(
                        $"Release revision {release.Manifest.Revision} is older than the accepted {floor.Revision}.");
                }

                if (release.Manifest.Revision == floor.Revision)
                {
                    if (!string.Equals(release.Manifest.ReleaseId, floor.ReleaseId, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            $"Release revision {floor.Revision} was accepted under another release identifier.");
                    }

                    return;
                }

                states.Remove(floor);
            }

            states.Add(new AcceptedReleaseState(release.Purpose, release.Manifest.Revision, release.Manifest.ReleaseId));
            states.Sort(static (left, right) => string.CompareOrdinal(left.Purpose, right.Purpose));
            await AtomicFile.WriteAllTextAsync(Path, JsonSerializer.Serialize(states, Options),
                new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<AcceptedReleaseState>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(Path))
            return [];

        string text = await File.ReadAllTextAsync(Path, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<List<AcceptedReleaseState>>(text, Options)
                ?? throw new InvalidDataException("The accepted release file is empty.");
        }
        catch (JsonException exception)
        {
            // An unreadable floor is refused rather than reset, so corrupting the file cannot
            // lower it.
            throw new InvalidDataException("The accepted release file is not readable.", exception);
        }
    }
}
