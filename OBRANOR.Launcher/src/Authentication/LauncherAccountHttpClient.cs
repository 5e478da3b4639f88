/*
 * Wraps the launcher account HTTP endpoints. Each public method posts a JSON request record to a
 * relative path through PostAsync, checks the fields its caller depends on, and converts the typed
 * answer into a launcher value. PostAsync turns a 401 into LauncherAuthenticationException and any
 * other non-success status into whatever RefusalAsync builds. It wraps an unreadable or null body
 * in LauncherContractException. Listing characters also writes a crash report token into the
 * static CrashReportAuthorizationCache, which is state shared beyond this class.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Transport;
using System.Text.Json;

namespace OBRANOR.Launcher.Authentication;

public sealed class LauncherAccountHttpClient
{
    /// <summary>
    /// Maps the server's "error" string to a category. The comparison is ordinal, so a code such as
    /// "Login-Invalid" does not match, and RefusalAsync then reports it as Unknown.
    /// </summary>
    private static readonly Dictionary<string, LauncherAccountError> ErrorCodes =
        new(StringComparer.Ordinal)
        {
            ["malformed"] = LauncherAccountError.Malformed,
            ["login-invalid"] = LauncherAccountError.LoginInvalid,
            ["email-invalid"] = LauncherAccountError.EmailInvalid,
            ["password-weak"] = LauncherAccountError.PasswordWeak,
            ["login-taken"] = LauncherAccountError.LoginTaken,
            ["email-taken"] = LauncherAccountError.EmailTaken,
            ["rate-limited"] = LauncherAccountError.RateLimited,
            ["mail-unavailable"] = LauncherAccountError.MailUnavailable,
            ["code-invalid"] = LauncherAccountError.CodeInvalid,
            ["code-expired"] = LauncherAccountError.CodeExpired
        };
    /// <summary>
    /// Every request uses a relative path, so it resolves against this client's BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient;

    public LauncherAccountHttpClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        // The base address is checked once, before any request can be sent, so every later call
        // relies on this check.
        HttpTransportSecurity.ValidateBaseAddress(httpClient.BaseAddress, "Launcher account");
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<LauncherCharacter>> ListCharactersAsync(
        string login,
        string password,
        CancellationToken cancellationToken)
    {
        CharacterListResponse response = await PostAsync<CharacterListResponse>(
                "launcher/characters",
                new CredentialsRequest(login, password),
                cancellationToken)
            .ConfigureAwait(false);
        LauncherCharacter[] characters = response.Characters;
        // One character without a name rejects the whole list instead of being filtered out; a
        // missing array is rejected the same way.
        if (characters is null ||
            Array.Exists(characters, static character => character.Name is null))
            throw new InvalidDataException("Launcher character list returned an invalid character.");

        // The crash report fields are required even though the caller only receives the
        // characters.
        if (string.IsNullOrWhiteSpace(response.Login) ||
            string.IsNullOrWhiteSpace(response.CrashReportToken))
            throw new InvalidDataException(
                "Launcher character list returned no crash report authorization.");

        // The cache is written only after every check has passed, so a rejected answer leaves it
        // unchanged. The expiry is passed through without being checked.
        CrashReportAuthorizationCache.Set(
            response.Login,
            response.CrashReportToken,
            response.CrashReportTokenExpiresAtUtc);
        return characters;
    }

    public async Task<ClientEntryTicket> IssueEntryTicketAsync(
        string login,
        string password,
        CancellationToken cancellationToken)
    {
        EntryTicketResponse response = await PostAsync<EntryTicketResponse>(
                "launcher/entry-ticket",
                new CredentialsRequest(login, password),
                cancellationToken)
            .ConfigureAwait(false);
        // The lifetime must be positive; for example, 90 becomes a ticket lifetime of one minute
        // thirty seconds.
        if (string.IsNullOrWhiteSpace(response.Login) ||
            string.IsNullOrEmpty(response.Ticket) ||
            response.LifetimeSeconds <= 0)
            throw new InvalidDataException("Launcher entry ticket answer carries no ticket.");

        return new ClientEntryTicket(
            response.Login,
            response.Ticket,
            TimeSpan.FromSeconds(response.LifetimeSeconds));
    }

    public async Task<LauncherRegistrationStarted> RegisterAsync(
        string login,
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        RegistrationResponse response = await PostAsync<RegistrationResponse>(
                "launcher/register",
                new RegistrationRequest(login, email, password),
                cancellationToken)
            .ConfigureAwait(false);
        // A code lifetime of zero is rejected, but a resend delay of zero is allowed and means the
        // code can be resent at once.
        if (string.IsNullOrWhiteSpace(response.Login) ||
            string.IsNullOrWhiteSpace(response.MaskedEmail) ||
            response.CodeLifetimeSeconds <= 0 ||
            response.ResendAfterSeconds < 0)
            throw new InvalidDataException("Launcher registration answer is incomplete.");

        return new LauncherRegistrationStarted(
            response.Login,
            response.MaskedEmail,
            TimeSpan.FromSeconds(response.CodeLifetimeSeconds),
            TimeSpan.FromSeconds(response.ResendAfterSeconds));
    }

    public async Task<string> ConfirmRegistrationAsync(
        string login,
        string code,
        CancellationToken cancellationToken)
    {
        LoginResponse response = await PostAsync<LoginResponse>(
                "launcher/register/confirm",
                new RegistrationCodeRequest(login, code),
                cancellationToken)
            .ConfigureAwait(false);
        // Confirmation returns only the confirmed login, and RequireLogin rejects a blank one.
        return RequireLogin(response, "registration confirmation");
    }

    public async Task<LauncherCodeResent> ResendRegistrationCodeAsync(
        string login,
        CancellationToken cancellationToken)
    {
        ResendResponse response = await PostAsync<ResendResponse>(
                "launcher/register/resend",
                new LoginRequest(login),
                cancellationToken)
            .ConfigureAwait(false);
        // The resend answer carries no login, so only the masked address and the delay are
        // checked.
        if (string.IsNullOrWhiteSpace(response.MaskedEmail) ||
            response.ResendAfterSeconds < 0)
            throw new InvalidDataException("Launcher registration resend answer is incomplete.");

        return new LauncherCodeResent(
            response.MaskedEmail,
            TimeSpan.FromSeconds(response.ResendAfterSeconds));
    }

    public async Task<LauncherRecoveryStarted> StartRecoveryAsync(
        string email,
        CancellationToken cancellationToken)
    {
        RecoveryResponse response = await PostAsync<RecoveryResponse>(
                "launcher/recovery",
                new RecoveryRequest(email),
                cancellationToken)
            .ConfigureAwait(false);
        // A recovery answer names neither the account nor the address, so only its timings can be
        // checked.
        if (response.CodeLifetimeSeconds <= 0 || response.ResendAfterSeconds < 0)
            throw new InvalidDataException("Launcher recovery answer is incomplete.");

        return new LauncherRecoveryStarted(
            TimeSpan.FromSeconds(response.CodeLifetimeSeconds),
            TimeSpan.FromSeconds(response.ResendAfterSeconds));
    }

    public async Task<string> CompleteRecoveryAsync(
        string email,
        string code,
        string password,
        CancellationToken cancellationToken)
    {
        LoginResponse response = await PostAsync<LoginResponse>(
                "launcher/recovery/confirm",
                new RecoveryCompletionRequest(email, code, password),
                cancellationToken)
            .ConfigureAwait(false);
        return RequireLogin(response, "recovery confirmation");
    }

    /// <summary>
    /// The answer argument only completes the message; for example, "recovery confirmation" gives
    /// "Launcher recovery confirmation answer carries no login."
    /// </summary>
    private static string RequireLogin(LoginResponse payload, string answer)
    {
        if (!string.IsNullOrWhiteSpace(payload.Login))
            return payload.Login;

        throw new InvalidDataException($"Launcher {answer} answer carries no login.");
    }

    /// <summary>
    /// The request records are serialized by their runtime type in PostAsync, so each public method
    /// controls the body it sends by choosing the record.
    /// </summary>
    private sealed record CredentialsRequest(string Login, string Password);
    private sealed record RegistrationRequest(
        string Login,
        string Email,
        string Password);
    private sealed record RegistrationCodeRequest(string Login, string Code);
    private sealed record LoginRequest(string Login);
    private sealed record RecoveryRequest(string Email);
    private sealed record RecoveryCompletionRequest(
        string Email,
        string Code,
        string Password);

    /// <summary>
    /// When a field is missing, System.Text.Json passes the default value to the record constructor
    /// (null or 0), which is why the public methods check these fields.
    /// </summary>
    private sealed record CharacterListResponse(
        string Login,
        string CrashReportToken,
        DateTimeOffset CrashReportTokenExpiresAtUtc,
        LauncherCharacter[] Characters);

    private sealed record EntryTicketResponse(
        string Login,
        string Ticket,
        int LifetimeSeconds);

    private sealed record RegistrationResponse(
        string Login,
        string MaskedEmail,
        int CodeLifetimeSeconds,
        int ResendAfterSeconds);

    private sealed record ResendResponse(string MaskedEmail, int ResendAfterSeconds);
    private sealed record RecoveryResponse(int CodeLifetimeSeconds, int ResendAfterSeconds);
    private sealed record LoginResponse(string Login);

    /// <summary>
    /// The counts are nullable so that an absent value can be told apart from zero.
    /// </summary>
    private sealed record ErrorResponse(
        string Error,
        int? RetryAfterSeconds,
        int? AttemptsLeft);

    /// <summary>
    /// JsonContent is created with request.GetType(), so the body is serialized as the concrete
    /// record and not as a bare object.
    /// </summary>
    private async Task<TResponse> PostAsync<TResponse>(
        string path,
        object request,
        CancellationToken cancellationToken)
        where TResponse : class
    {
        using HttpResponseMessage response = await _httpClient
            .PostAsync(path, JsonContent.Create(request, request.GetType()), cancellationToken)
            .ConfigureAwait(false);

        // A 401 is handled before the general success check, so rejected credentials always
        // surface as LauncherAuthenticationException and never reach RefusalAsync.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new LauncherAuthenticationException(
                "Launcher credentials were rejected.");
        if (!response.IsSuccessStatusCode)
            throw await RefusalAsync(response, cancellationToken).ConfigureAwait(false);

        try
        {
            // A literal JSON null body becomes a JsonException here, so the catch below wraps it
            // like any other unreadable answer.
            return await response.Content
                .ReadFromJsonAsync<TResponse>(cancellationToken)
                .ConfigureAwait(false)
                ?? throw new JsonException("The answer is null.");
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException)
        {
            // The message names the path, so it shows which endpoint sent the unreadable answer.
            throw new LauncherContractException(
                $"The answer of {path} is not readable.",
                exception);
        }
    }

    private static async Task<Exception> RefusalAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // If the error body is not valid JSON, the exception is swallowed and error stays null,
        // which leads to the status-code fallback below.
        ErrorResponse? error = null;
        try
        {
            error = await response.Content
                .ReadFromJsonAsync<ErrorResponse>(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException) { }

        // The server's error string decides the category whatever the HTTP status is; an unlisted
        // string becomes Unknown.
        if (error?.Error is not null)
        {
            LauncherAccountError category =
                ErrorCodes.GetValueOrDefault(error.Error, LauncherAccountError.Unknown);
            // Only positive values are kept. For example, RetryAfterSeconds 30 gives 30 seconds,
            // while 0, a negative value or an absent value gives null.
            TimeSpan? retryAfter = error.RetryAfterSeconds is > 0 and int seconds
                ? TimeSpan.FromSeconds(seconds)
                : null;
            // Zero is kept, unlike the retry delay, so "no attempts left" can be reported;
            // negative values become null.
            int? attemptsLeft = error.AttemptsLeft is >= 0 and int attempts
                ? attempts
                : null;
            return new LauncherAccountException(category, retryAfter, attemptsLeft);
        }

        // Without a readable error code, a 429 still becomes RateLimited, with the Retry-After
        // header's delta, which is null if the header is absent or carries a date. Any other
        // status, such as 500, becomes HttpRequestException, with a message like "The account
        // request failed with 500."
        return response.StatusCode == HttpStatusCode.TooManyRequests
            ? new LauncherAccountException(
                LauncherAccountError.RateLimited,
                response.Headers.RetryAfter?.Delta,
                null)
            : new HttpRequestException(
                $"The account request failed with {(int)response.StatusCode}.",
                null,
                response.StatusCode);
    }
}
