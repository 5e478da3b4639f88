using System.Diagnostics.CodeAnalysis;

namespace OBRANOR.Launcher.Diagnostics;

/// <summary>
/// The latest authorization the launcher API gave for uploading crash reports, held for the
/// signed-in account.
/// </summary>
public static class CrashReportAuthorizationCache
{
    private static readonly Lock Gate = new();
    private static CrashReportAuthorization? _current;

    /// <summary>Replaces the held authorization.</summary>
    /// <param name="login">The account the token was issued to.</param>
    /// <param name="token">The upload token.</param>
    /// <param name="expiresAtUtc">When the token stops being valid.</param>
    public static void Set(string login, string token, DateTimeOffset expiresAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(login);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        using Lock.Scope scope = Gate.EnterScope();
        _current = new CrashReportAuthorization(login, token, expiresAtUtc);
    }

    /// <summary>Reads the held authorization while it is still valid.</summary>
    /// <param name="nowUtc">The current time; a token is valid strictly before its expiry.</param>
    /// <param name="login">The account the token was issued to.</param>
    /// <param name="token">The upload token.</param>
    /// <returns>False when none is held or it has expired.</returns>
    public static bool TryGetCurrent(DateTimeOffset nowUtc, [NotNullWhen(true)] out string? login,
        [NotNullWhen(true)] out string? token)
    {
        using Lock.Scope scope = Gate.EnterScope();
        if (_current is null || nowUtc >= _current.ExpiresAtUtc)
        {
            login = token = null;
            return false;
        }

        login = _current.Login;
        token = _current.Token;
        return true;
    }

    private sealed record CrashReportAuthorization(string Login, string Token, DateTimeOffset ExpiresAtUtc);
}
