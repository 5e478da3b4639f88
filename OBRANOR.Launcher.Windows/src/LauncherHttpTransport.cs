using System.Net.Http;

namespace OBRANOR.Launcher.Windows;

/// <summary>
/// The pinned HTTPS clients and addresses of the published launcher, all read from the assembly's
/// published endpoints once and kept for the life of the process.
/// </summary>
internal static class LauncherHttpTransport
{
    private static readonly Lazy<PublishedHttpEndpoints> Endpoints = new(PinnedHttpsTransport.LoadPublishedEndpoints);

    /// <summary>The launcher API base address.</summary>
    public static Uri ApiBaseUri => Endpoints.Value.ApiBaseUri;

    /// <summary>The client release folder, <c>client/</c> under the update base.</summary>
    public static Uri ClientUpdateBaseUri => new(Endpoints.Value.UpdateBaseUri, "client/");

    /// <summary>The launcher release folder, <c>launcher/</c> under the update base.</summary>
    private static Uri LauncherUpdateBaseUri => new(Endpoints.Value.UpdateBaseUri, "launcher/");

    /// <summary>The game server's host: the host of the API base address.</summary>
    public static string GameServerHost => ApiBaseUri.Host;

    /// <summary>A client of the launcher API.</summary>
    /// <param name="timeout">The whole-request timeout.</param>
    /// <param name="maximumBuffer">The largest answer buffered, when it is bounded.</param>
    public static HttpClient CreateApiClient(TimeSpan timeout, long? maximumBuffer = null) =>
        PinnedHttpsTransport.CreateClient(ApiBaseUri, Endpoints.Value.TlsSpkiSha256Pins, timeout, maximumBuffer);

    /// <summary>A client of the client release folder; the update source times each request itself.</summary>
    public static HttpClient CreateClientUpdateClient() =>
        PinnedHttpsTransport.CreateClient(ClientUpdateBaseUri, Endpoints.Value.TlsSpkiSha256Pins, Timeout.InfiniteTimeSpan);

    /// <summary>A client of the launcher release folder; the update source times each request itself.</summary>
    public static HttpClient CreateLauncherUpdateClient() =>
        PinnedHttpsTransport.CreateClient(LauncherUpdateBaseUri, Endpoints.Value.TlsSpkiSha256Pins, Timeout.InfiniteTimeSpan);
}
