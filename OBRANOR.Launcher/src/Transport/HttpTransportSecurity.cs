/*
 * Validates HTTP client base addresses and throws ArgumentException, naming the boundary, unless
 * the URI is absolute HTTPS (or HTTP to a loopback host) with no user info, query or fragment and
 * a path ending in '/'.
 */
namespace OBRANOR.Launcher.Transport;

public static class HttpTransportSecurity
{
    public static void ValidateBaseAddress(Uri? baseAddress, string boundaryName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(boundaryName);
        // The trailing slash matters because relative paths resolve beneath the base: '/api/' plus
        // 'status' gives '/api/status', while '/api' would give '/status'.
        if (baseAddress is null || !baseAddress.IsAbsoluteUri || !string.IsNullOrEmpty(baseAddress.UserInfo) ||
            !string.IsNullOrEmpty(baseAddress.Query) || !string.IsNullOrEmpty(baseAddress.Fragment) ||
            !baseAddress.AbsolutePath.EndsWith('/') ||
            (!string.Equals(baseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
             (!string.Equals(baseAddress.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
              !baseAddress.IsLoopback)))
            throw new ArgumentException(
                $"{boundaryName} needs an absolute HTTPS base address; plain HTTP is allowed only for loopback development.",
                nameof(baseAddress));
    }
}
