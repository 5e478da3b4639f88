/*
 * Builds HttpClients that accept a server only when the SHA-256 hash of its certificate's public
 * key matches an embedded pin. LoadPublishedEndpoints reads the API and update base URIs and the
 * pin list from assembly metadata attributes. It requires both URIs to be HTTPS on one
 * scheme-host-port authority, so that a single pin set covers both. CreateClient puts the pins
 * into a handler's certificate callback, which decides acceptance in place of the default chain
 * verdict, and turns redirects off.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using OBRANOR.Launcher.Transport;

namespace OBRANOR.Launcher.Windows;

internal sealed record PublishedHttpEndpoints(
    Uri ApiBaseUri,
    Uri UpdateBaseUri,
    IReadOnlySet<string> TlsSpkiSha256Pins);

internal static class PinnedHttpsTransport
{
    private const string ApiBaseUriMetadata = "R2.Transport.ApiBaseUri";
    private const string UpdateBaseUriMetadata = "R2.Transport.UpdateBaseUri";
    private const string TlsPinsMetadata = "R2.Transport.TlsSpkiSha256Pins";

    public static PublishedHttpEndpoints LoadPublishedEndpoints()
    {
        // ToDictionary throws on duplicate keys, so each metadata key may be declared only once.
        var metadata = typeof(PinnedHttpsTransport).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.Ordinal);
        var api = ReadHttpsUri(metadata, ApiBaseUriMetadata);
        var update = ReadHttpsUri(metadata, UpdateBaseUriMetadata);
        // GetLeftPart(Authority) keeps the scheme, host and port but drops the path, so two
        // endpoints that differ only in path compare equal here.
        if (!string.Equals(
                api.GetLeftPart(UriPartial.Authority),
                update.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Published API and update endpoints must share one TLS authority.");
        }

        if (!metadata.TryGetValue(TlsPinsMetadata, out var encodedPins))
        {
            throw new InvalidOperationException("The published launcher has no TLS trust pins.");
        }

        return new PublishedHttpEndpoints(api, update, ParsePins(encodedPins));
    }

    public static HttpClient CreateClient(
        Uri baseAddress,
        IReadOnlySet<string> pins,
        TimeSpan timeout,
        long? maximumResponseContentBufferSize = null)
    {
        HttpTransportSecurity.ValidateBaseAddress(baseAddress, "Launcher transport");
        ArgumentNullException.ThrowIfNull(pins);
        // An empty set would reject every certificate, so at least one pin is required before any
        // handler is built.
        if (pins.Count == 0)
        {
            throw new ArgumentException("Launcher transport needs at least one TLS SPKI pin.", nameof(pins));
        }

        // With redirects off, a redirect response is returned to the caller and is never followed.
        // A null certificate is always refused.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate is not null && ValidateServerCertificate(certificate, errors, pins)
        };
        var client = new HttpClient(handler)
        {
            BaseAddress = baseAddress,
            Timeout = timeout
        };
        // The buffer limit is applied only when given; otherwise the HttpClient default stays.
        if (maximumResponseContentBufferSize is { } maximumBuffer)
        {
            client.MaxResponseContentBufferSize = maximumBuffer;
        }

        return client;
    }

    /// <summary>
    /// Splits a comma-separated list, trims each entry and drops empty ones. Duplicates collapse in
    /// the set, so "A, A" gives one pin, and a list of only commas gives zero and is rejected. The
    /// result holds one or two distinct pins.
    /// </summary>
    internal static IReadOnlySet<string> ParsePins(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("TLS SPKI pins are missing.");
        }

        var pins = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(item);
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("A TLS SPKI pin is not valid base64.", exception);
            }

            // The digest must be 32 bytes, and re-encoding it must reproduce the text exactly.
            // Pins then match ComputeSpkiSha256 output under the ordinal set comparer.
            if (decoded.Length != 32 || !string.Equals(Convert.ToBase64String(decoded), item, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Every TLS SPKI pin must be a canonical SHA-256 digest.");
            }

            pins.Add(item);
        }

        return pins.Count switch
        {
            >= 1 and <= 2 => pins,
            0 => throw new InvalidDataException("TLS SPKI pins are missing."),
            _ => throw new InvalidDataException("At most two TLS SPKI pins may be embedded for rotation.")
        };
    }

    internal static bool ValidateServerCertificate(
        X509Certificate2 certificate,
        SslPolicyErrors errors,
        IReadOnlySet<string> pins)
    {
        // Only a missing certificate or a host name mismatch is rejected here. Chain errors are
        // not in this mask, so the pin match below decides.
        if (certificate is null
            || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
        {
            return false;
        }

        // The validity window is checked by hand in UTC, because chain errors do not stop the
        // callback.
        var now = DateTime.UtcNow;
        if (certificate.NotBefore.ToUniversalTime() > now || now > certificate.NotAfter.ToUniversalTime())
        {
            return false;
        }

        // Acceptance needs the certificate's SubjectPublicKeyInfo hash to be in the set. Reissuing
        // a certificate with the same key keeps it valid, while a new key needs a new pin.
        return pins.Contains(ComputeSpkiSha256(certificate));
    }

    internal static string ComputeSpkiSha256(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// A missing value or a value that is not an absolute URI fails first. The shared base-address
    /// validation then runs, and the scheme must be HTTPS.
    /// </summary>
    private static Uri ReadHttpsUri(Dictionary<string, string> metadata, string name)
    {
        if (!metadata.TryGetValue(name, out var value)
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"The published launcher has no valid '{name}'.");
        }

        HttpTransportSecurity.ValidateBaseAddress(uri, "Published launcher transport");
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Published launcher endpoints must use HTTPS.");
        }

        return uri;
    }
}
