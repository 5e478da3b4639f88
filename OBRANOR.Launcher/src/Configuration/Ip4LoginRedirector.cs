using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions.Generated;

namespace OBRANOR.Launcher.Configuration;

/// <summary>Points the client's configuration at the game server's IPv4 address.</summary>
public static class Ip4LoginRedirector
{
    /// <summary>
    /// Rewrites the value of every <c>cdnserverip = …</c> line to the server's IPv4 address,
    /// keeping each line's prefix and carriage return.
    /// </summary>
    /// <param name="configuration">The client's configuration text.</param>
    /// <param name="serverHost">A host name, which is resolved, or an IPv4 address.</param>
    /// <param name="cancellationToken">Observed while resolving.</param>
    /// <exception cref="InvalidDataException">The configuration has no such line.</exception>
    public static async Task<string> RedirectAsync(string configuration, string serverHost,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        IPAddress address = await ResolveAsync(serverHost, cancellationToken).ConfigureAwait(false);
        if (!CdnServerIpRegex.Instance.IsMatch(configuration))
            throw new InvalidDataException("The client configuration has no cdnserverip line.");

        return CdnServerIpRegex.Instance.Replace(configuration,
            match => match.Groups["prefix"].Value + address + match.Groups["ending"].Value);
    }

    private static async Task<IPAddress> ResolveAsync(string serverHost, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverHost);
        if (IPAddress.TryParse(serverHost, out IPAddress? literal))
        {
            return literal.AddressFamily == AddressFamily.InterNetwork
                ? literal
                : throw new ArgumentException($"The server address '{serverHost}' is not IPv4.");
        }

        IPAddress[] addresses = await Dns.GetHostAddressesAsync(serverHost, AddressFamily.InterNetwork, cancellationToken)
            .ConfigureAwait(false);
        return addresses.Length > 0
            ? addresses[0]
            : throw new InvalidOperationException($"The server host '{serverHost}' has no IPv4 address.");
    }
}
