using System.Security.Cryptography;
using System.Text.Json;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Io;

namespace OBRANOR.Launcher.Windows;

/// <summary>
/// Persists the player's own account password so the window can offer to
/// remember it. Per-user DPAPI means a copied profile file never exposes it,
/// and a corrupt or foreign file reads as "nothing saved" rather than an error,
/// so a stale file can only ever cost the one-click convenience.
/// </summary>
internal sealed class SavedCredentialStore
{
    private readonly string _path;
    private readonly ILauncherDiagnostics _diagnostics;

    public SavedCredentialStore(string path, ILauncherDiagnostics diagnostics)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(diagnostics);
        _path = Path.GetFullPath(path);
        _diagnostics = diagnostics;
    }

    /// <summary>Returns the saved account, or <c>null</c> when none is held or it cannot be read.</summary>
    public (string Login, string Password)? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        try
        {
            // Any read, decrypt or parse failure below falls through to the filter and reads as
            // "nothing saved".
            byte[] sealedBytes = File.ReadAllBytes(_path);
            // CurrentUser scope: another Windows account, or the same file on another machine,
            // fails with CryptographicException.
            byte[] json = ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
            StoredAccount? account = JsonSerializer.Deserialize<StoredAccount>(json);
            // A record without a login counts as nothing saved; a missing password reads as empty.
            return account is { Login.Length: > 0 }
                ? (account.Login, account.Password ?? string.Empty)
                : null;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException
            or IOException or UnauthorizedAccessException)
        {
            _diagnostics.Write($"Remembered account could not be read ({exception.GetType().Name}).");
            return null;
        }
    }

    /// <summary>Seals and stores the account, replacing any earlier one.</summary>
    public void Save(string login, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(login);
        // The plaintext JSON is cleared in the outer finally however sealing or writing ends.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new StoredAccount(login, password));
        try
        {
            byte[] sealedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            try
            {
                // Written atomically so an interrupted save cannot leave a half-written file that
                // would later read as corrupt.
                AtomicFile.WriteAllBytes(_path, sealedBytes);
            }
            finally
            {
                Array.Clear(sealedBytes);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or IOException
            or UnauthorizedAccessException)
        {
            // A failed save is logged and swallowed; the caller is not told the password was not
            // remembered.
            _diagnostics.Write($"Remembered account could not be saved ({exception.GetType().Name}).");
        }
        finally
        {
            Array.Clear(json);
        }
    }

    /// <summary>Deletes any stored account. Returns <c>true</c> when none remains afterwards.</summary>
    public bool Forget()
    {
        try
        {
            // File.Delete does not throw when the file is already absent, so forgetting with
            // nothing saved still returns true.
            File.Delete(_path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _diagnostics.Write($"Remembered account could not be deleted ({exception.GetType().Name}).");
            return false;
        }
    }

    private sealed record StoredAccount(string Login, string Password);
}
