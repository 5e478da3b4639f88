using System.Net.Http.Headers;
using OBRANOR.Launcher.Transport;

namespace OBRANOR.Launcher.Diagnostics;

/// <summary>
/// Uploads a diagnostic bundle to the launcher API with the authorization held for the signed-in
/// account.
/// </summary>
public sealed class CrashReportUploader
{
    private readonly HttpClient _httpClient;
    private readonly ILauncherDiagnostics _diagnostics;

    /// <summary>Initializes an uploader.</summary>
    /// <param name="httpClient">A client whose base address is the launcher API.</param>
    /// <param name="diagnostics">Where the outcome is recorded.</param>
    public CrashReportUploader(HttpClient httpClient, ILauncherDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(diagnostics);
        HttpTransportSecurity.ValidateBaseAddress(httpClient.BaseAddress, "Crash report upload");
        _httpClient = httpClient;
        _diagnostics = diagnostics;
    }

    /// <summary>Uploads one bundle.</summary>
    /// <param name="bundlePath">The zip archive to send.</param>
    /// <param name="cancellationToken">Cancels the upload.</param>
    /// <returns>
    /// True when the API accepted it; false with no valid authorization, a refusal or a network
    /// fault.
    /// </returns>
    public async Task<bool> UploadAsync(string bundlePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        if (!CrashReportAuthorizationCache.TryGetCurrent(DateTimeOffset.UtcNow, out string? login, out string? token))
        {
            _diagnostics.Write("Diagnostic report not uploaded: no valid crash report authorization.");
            return false;
        }

        await using var bundle = new FileStream(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var request = new HttpRequestMessage(HttpMethod.Post, "launcher/crash-reports")
        {
            Content = new StreamContent(bundle)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-R2-Login", login);
        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                _diagnostics.Write("Diagnostic report uploaded.");
                return true;
            }

            _diagnostics.Write($"Diagnostic report refused with HTTP {(int)response.StatusCode}.");
            return false;
        }
        catch (HttpRequestException exception)
        {
            _diagnostics.Write($"Diagnostic report not uploaded: {exception.Message}");
            return false;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _diagnostics.Write("Diagnostic report not uploaded: the upload timed out.");
            return false;
        }
    }
}
