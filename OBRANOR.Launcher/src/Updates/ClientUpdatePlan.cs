namespace OBRANOR.Launcher.Updates;

using OBRANOR.Launcher.Integrity;

/// <summary>Everything the launcher needs to bring a client up to a release: files to download and the manifest they came from.</summary>
public sealed record ClientUpdatePlan(SignedUpdateRelease Release, IReadOnlyList<ClientFileChecksum> Files)
{
	/// <summary>
	/// The init accessor repeats the null check so a `with` expression cannot set Release to null
	/// after construction.
	/// </summary>
	public SignedUpdateRelease Release { get; init => field = value ?? throw new ArgumentNullException(nameof(Release)); } = Release ?? throw new ArgumentNullException(nameof(Release));

	public IReadOnlyList<ClientFileChecksum> Files { get; init => field = value ?? throw new ArgumentNullException(nameof(Files)); } = Files ?? throw new ArgumentNullException(nameof(Files));

	public ClientManifest Manifest => Release.Manifest;

	/// <summary>The release's manifest version.</summary>
	public string Version => Manifest.Version;

	/// <summary>
	/// An empty file list means nothing remains to download.
	/// </summary>
	public bool IsUpToDate => Files.Count == 0;

	/// <summary>
	/// Sums Length across Files; for example, files of 100 and 250 give 350.
	/// </summary>
	public long TotalByteLength => Files.Sum(static file => file.Length);
}
