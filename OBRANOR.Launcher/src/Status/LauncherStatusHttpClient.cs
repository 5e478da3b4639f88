using System.Net.Http.Json;

namespace OBRANOR.Launcher.Status;

/// <summary>
/// Immutable news item returned with the launcher status.
/// </summary>
/// <param name="Date">Publication date.</param>
/// <param name="Title">Short title.</param>
/// <param name="Body">Body text.</param>
public sealed record LauncherNewsItem(DateOnly Date, string Title, string Body);

/// <summary>
/// Account validation rules returned with launcher status.
/// </summary>
/// <param name="MinimumLoginLength">Minimum login length.</param>
/// <param name="MaximumLoginLength">Maximum login length.</param>
/// <param name="MinimumPasswordLength">Minimum password length.</param>
/// <param name="MaximumPasswordLength">Maximum password length.</param>
/// <param name="MaximumEmailLength">Maximum email length.</param>
public sealed record LauncherAccountRules(
    int MinimumLoginLength,
    int MaximumLoginLength,
    int MinimumPasswordLength,
    int MaximumPasswordLength,
    int MaximumEmailLength);

/// <summary>
/// Client for the launcher/status JSON endpoint.
/// It converts unreadable JSON answers into <see cref="InvalidDataException"/> for the caller.
/// </summary>
public sealed class LauncherStatusHttpClient
{
    private readonly HttpClient _httpClient;

    public LauncherStatusHttpClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        Transport.HttpTransportSecurity.ValidateBaseAddress(httpClient.BaseAddress, "Launcher status");
        _httpClient = httpClient;
    }

    /// <summary>
    /// Reads the current launcher status. Server name, player count and uptime come from the
    /// first server entry.
    /// </summary>
    public async Task<LauncherServerStatus> GetAsync(CancellationToken cancellationToken)
    {
        // The relative path resolves against the client's base address, so a base address without
        // a trailing slash replaces its last segment instead of extending it.
        using var response = await _httpClient.GetAsync("launcher/status", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        LauncherStatusResponse? status;
        try
        {
            // A null JSON body leaves status null; the server check below then rejects it with the
            // same error as malformed JSON.
            status = await response.Content.ReadFromJsonAsync<LauncherStatusResponse>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException)
        {
            throw new InvalidDataException("The launcher status answer is not readable.", exception);
        }

        // Only the first server entry is read; an empty or missing list is treated as unreadable.
        var server = status?.Servers?.FirstOrDefault();
        if (server is null || string.IsNullOrWhiteSpace(server.Name) || server.Players < 0 || server.UptimeSeconds < 0)
        {
            throw new InvalidDataException("The launcher status answer is not readable.");
        }

        var news = new List<LauncherNewsItem>();
        // News items without a title are dropped rather than failing the whole answer, and a
        // missing body becomes an empty string.
        news.AddRange((status!.News ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .Select(item => item with { Title = item.Title.Trim(), Body = item.Body?.Trim() ?? string.Empty }));
        var accountRules = status.AccountRules;
        return new LauncherServerStatus(
            server.Name.Trim(),
            server.Players,
            TimeSpan.FromSeconds(server.UptimeSeconds),
            news.AsReadOnly(),
            accountRules is not null && IsUsable(accountRules) ? accountRules : null);
    }

    private static bool IsUsable(LauncherAccountRules rules)
    {
        // Zero maxima pass whenever the minima are positive and ordered; only the email maximum is
        // checked on its own.
        return rules.MinimumLoginLength > 0 &&
            rules.MinimumLoginLength <= rules.MaximumLoginLength &&
            rules.MinimumPasswordLength > 0 &&
            rules.MinimumPasswordLength <= rules.MaximumPasswordLength &&
            rules.MaximumEmailLength > 0;
    }

    private sealed record LauncherStatusResponse(
        List<ServerEntry>? Servers,
        List<LauncherNewsItem>? News,
        LauncherAccountRules? AccountRules);

    private sealed record ServerEntry(
        string Name,
        int Players,
        long UptimeSeconds);
}
