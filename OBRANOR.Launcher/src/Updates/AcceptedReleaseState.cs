using System.Text.Json.Serialization;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// The durable outer update identity accepted on this computer.
/// </summary>
/// <param name="Purpose">The signed release purpose.</param>
/// <param name="Revision">The accepted monotonically increasing revision.</param>
/// <param name="ReleaseId">The accepted release identifier.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AcceptedReleaseState(string Purpose, ulong Revision, string ReleaseId);
