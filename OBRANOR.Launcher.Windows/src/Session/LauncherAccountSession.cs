using System.Net.Http;
using OBRANOR.Launcher.Authentication;
using OBRANOR.Launcher.Windows.Shell;

namespace OBRANOR.Launcher.Windows.Session;

/// <summary>
/// The account side of the window: sign-in and its remembered account, registration and password
/// recovery, and the screen, form and character list they show. Empty fields are refused before
/// any request; a refusal of the account service lands on its field. Every request runs on a
/// fresh API client, one at a time.
/// </summary>
internal sealed class LauncherAccountSession
{
    private static readonly LauncherViewCharacters NoCharacters = new("hidden", []);

    private readonly Func<HttpClient> _createApiClient;
    private readonly SavedCredentialStore _credentials;
    private readonly Action _changed;
    private string _login = string.Empty;
    private string _email = string.Empty;
    private string _maskedEmail = string.Empty;
    private int _resendAfterSeconds;
    private string _errorField = string.Empty;
    private string _error = string.Empty;
    private bool _busy;
    private bool _remember;
    // Held only while signed in: each play asks for a fresh entry ticket with it.
    private string? _password;

    /// <summary>Initializes the account side.</summary>
    /// <param name="createApiClient">Makes a client of the launcher API for one request.</param>
    /// <param name="credentials">The remembered account.</param>
    /// <param name="changed">Called after every change the view shows.</param>
    public LauncherAccountSession(Func<HttpClient> createApiClient, SavedCredentialStore credentials, Action changed)
    {
        ArgumentNullException.ThrowIfNull(createApiClient);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(changed);
        _createApiClient = createApiClient;
        _credentials = credentials;
        _changed = changed;
    }

    /// <summary>The screen shown, one of LauncherViewState's screen names.</summary>
    public string Screen { get; private set; } = LauncherViewState.SignInScreen;

    /// <summary>Whether an account is signed in.</summary>
    public bool SignedIn => _password is not null;

    /// <summary>The account panel.</summary>
    public LauncherViewAccount Account => new(SignedIn, SignedIn ? _login : null, _remember);

    /// <summary>The account form with its field error.</summary>
    public LauncherViewAccountForm Form => new(_login, _email, _maskedEmail, _resendAfterSeconds, _busy, _errorField, _error);

    /// <summary>The signed-in account's characters; hidden while signed out.</summary>
    public LauncherViewCharacters Characters { get; private set; } = NoCharacters;

    /// <summary>Signs the remembered account in, or fills the login last used when none is remembered.</summary>
    public Task<bool> ResumeAsync(string lastLogin, CancellationToken cancellationToken)
    {
        if (_credentials.Load() is { } saved)
        {
            return SignInAsync(saved.Login, saved.Password, remember: true, cancellationToken);
        }

        _login = lastLogin;
        _changed();
        return Task.FromResult(false);
    }

    /// <summary>Signs in by listing the account's characters; remembers or forgets the account as asked.</summary>
    public Task<bool> SignInAsync(string login, string password, bool remember, CancellationToken cancellationToken)
    {
        _login = login;
        _remember = remember;
        return RunAsync(Missing(login, null, password), async (client, token) =>
        {
            var characters = await client.ListCharactersAsync(login, password, token);
            _password = password;
            Characters = new LauncherViewCharacters(
                characters.Count == 0 ? "empty" : "list",
                [.. characters.Select(c => new LauncherViewCharacter(c.Name, c.ClassName, c.Level, c.Place))]);
            Screen = LauncherViewState.MainScreen;
            if (remember)
            {
                _credentials.Save(login, password);
            }
            else
            {
                _credentials.Forget();
            }
        }, cancellationToken);
    }

    /// <summary>Ticks or clears the remember box: a cleared box forgets the saved account at once.</summary>
    public void ChangeRemember(bool remember)
    {
        _remember = remember;
        if (!remember)
        {
            _credentials.Forget();
        }
        else if (_password is not null)
        {
            _credentials.Save(_login, _password);
        }

        _changed();
    }

    /// <summary>Signs out and forgets the saved account.</summary>
    public void SignOut()
    {
        _password = null;
        _remember = false;
        Characters = NoCharacters;
        Screen = LauncherViewState.SignInScreen;
        _errorField = _error = string.Empty;
        _credentials.Forget();
        _changed();
    }

    /// <summary>Moves between the sign-in, registration and recovery screens while signed out.</summary>
    public void ShowScreen(LauncherUiAccountScreen screen)
    {
        if (_busy || SignedIn)
        {
            return;
        }

        Screen = screen switch
        {
            LauncherUiAccountScreen.SignIn => LauncherViewState.SignInScreen,
            LauncherUiAccountScreen.Register => LauncherViewState.RegisterScreen,
            LauncherUiAccountScreen.Recovery => LauncherViewState.RecoveryScreen,
            _ => throw new ArgumentOutOfRangeException(nameof(screen), screen, null),
        };
        _errorField = _error = string.Empty;
        _changed();
    }

    /// <summary>Starts a registration; the code screen follows.</summary>
    public Task<bool> RegisterAsync(string login, string email, string password, CancellationToken cancellationToken)
    {
        _login = login;
        _email = email;
        return RunAsync(Missing(login, email, password), async (client, token) =>
        {
            var started = await client.RegisterAsync(login, email, password, token);
            _login = started.Login;
            _maskedEmail = started.MaskedEmail;
            _resendAfterSeconds = Seconds(started.ResendAfter);
            Screen = LauncherViewState.RegisterCodeScreen;
        }, cancellationToken);
    }

    /// <summary>Confirms the registration with its code; the sign-in screen follows with the new login.</summary>
    public Task<bool> ConfirmRegistrationAsync(string code, CancellationToken cancellationToken) =>
        RunAsync(null, async (client, token) =>
        {
            _login = await client.ConfirmRegistrationAsync(_login, code, token);
            Screen = LauncherViewState.SignInScreen;
        }, cancellationToken);

    /// <summary>Mails the registration code again.</summary>
    public Task<bool> ResendRegistrationCodeAsync(CancellationToken cancellationToken) =>
        RunAsync(null, async (client, token) =>
        {
            var resent = await client.ResendRegistrationCodeAsync(_login, token);
            _maskedEmail = resent.MaskedEmail;
            _resendAfterSeconds = Seconds(resent.ResendAfter);
        }, cancellationToken);

    /// <summary>Starts a password recovery for a mail address; the code screen follows.</summary>
    public Task<bool> StartRecoveryAsync(string email, CancellationToken cancellationToken)
    {
        _email = email;
        return RunAsync(Missing(null, email, null), async (client, token) =>
        {
            var started = await client.StartRecoveryAsync(email, token);
            _resendAfterSeconds = Seconds(started.ResendAfter);
            Screen = LauncherViewState.RecoveryCodeScreen;
        }, cancellationToken);
    }

    /// <summary>Mails the recovery code again by starting the recovery anew for the same address.</summary>
    public Task<bool> ResendRecoveryCodeAsync(CancellationToken cancellationToken) =>
        RunAsync(null, async (client, token) =>
            _resendAfterSeconds = Seconds((await client.StartRecoveryAsync(_email, token)).ResendAfter),
            cancellationToken);

    /// <summary>Sets the new password with the recovery code; the sign-in screen follows with the account's login.</summary>
    public Task<bool> CompleteRecoveryAsync(string code, string password, CancellationToken cancellationToken) =>
        RunAsync(Missing(null, null, password), async (client, token) =>
        {
            _login = await client.CompleteRecoveryAsync(_email, code, password, token);
            Screen = LauncherViewState.SignInScreen;
        }, cancellationToken);

    /// <summary>Asks the account service for a fresh one-time entry ticket of the signed-in account.</summary>
    public async Task<ClientEntryTicket> IssueEntryTicketAsync(CancellationToken cancellationToken)
    {
        var login = _login;
        var password = _password ?? throw new InvalidOperationException("No account is signed in.");
        using var httpClient = _createApiClient();
        return await new LauncherAccountHttpClient(httpClient)
            .IssueEntryTicketAsync(login, password, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The first empty field among those asked for (null = not on this screen).</summary>
    private static LauncherAccountError? Missing(string? login, string? email, string? password) =>
        login is not null && string.IsNullOrWhiteSpace(login) ? LauncherAccountError.MissingLogin
        : email is not null && string.IsNullOrWhiteSpace(email) ? LauncherAccountError.MissingEmail
        : password is not null && string.IsNullOrWhiteSpace(password) ? LauncherAccountError.MissingPassword
        : null;

    /// <summary>
    /// Runs one account request unless a field is missing or another request runs; a refusal or
    /// fault is shown on the form and reads as false.
    /// </summary>
    private async Task<bool> RunAsync(
        LauncherAccountError? missing,
        Func<LauncherAccountHttpClient, CancellationToken, Task> request,
        CancellationToken cancellationToken)
    {
        if (_busy)
        {
            return false;
        }

        if (missing is { } error)
        {
            ShowError(LauncherUiOutbound.AccountErrorField(error), Describe(error, null, null));
            _changed();
            return false;
        }

        _busy = true;
        _errorField = _error = string.Empty;
        _changed();
        try
        {
            using var httpClient = _createApiClient();
            await request(new LauncherAccountHttpClient(httpClient), cancellationToken);
            return true;
        }
        catch (LauncherAccountException exception)
        {
            ShowError(
                LauncherUiOutbound.AccountErrorField(exception.Error),
                Describe(exception.Error, exception.RetryAfter, exception.AttemptsLeft));
        }
        catch (LauncherAuthenticationException)
        {
            ShowError(null, "Неверный логин или пароль.");
        }
        catch (Exception exception) when (exception is HttpRequestException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            ShowError(null, "Сервер не отвечает. Проверьте подключение и попробуйте ещё раз.");
        }
        catch (Exception exception) when (exception is LauncherContractException or InvalidDataException)
        {
            ShowError(null, "Сервер ответил непонятно. Попробуйте позже.");
        }
        finally
        {
            _busy = false;
            _changed();
        }

        return false;
    }

    private void ShowError(string? field, string text)
    {
        _errorField = field ?? string.Empty;
        _error = text;
    }

    /// <summary>The Russian text of an account error, with the wait and attempts left where given.</summary>
    private static string Describe(LauncherAccountError error, TimeSpan? retryAfter, int? attemptsLeft)
    {
        var text = error switch
        {
            LauncherAccountError.MissingLogin => "Введите логин.",
            LauncherAccountError.MissingEmail => "Введите адрес почты.",
            LauncherAccountError.MissingPassword => "Введите пароль.",
            LauncherAccountError.LoginInvalid => "Логин не подходит под правила.",
            LauncherAccountError.EmailInvalid => "Адрес почты указан неверно.",
            LauncherAccountError.PasswordWeak => "Пароль слишком простой.",
            LauncherAccountError.LoginTaken => "Этот логин уже занят.",
            LauncherAccountError.EmailTaken => "Эта почта уже привязана к другой учётной записи.",
            LauncherAccountError.RateLimited => "Слишком много попыток.",
            LauncherAccountError.MailUnavailable => "Письмо сейчас не отправить. Попробуйте позже.",
            LauncherAccountError.CodeInvalid => "Неверный код.",
            LauncherAccountError.CodeExpired => "Срок действия кода истёк. Запросите новый.",
            LauncherAccountError.Malformed => "Сервер не принял запрос.",
            _ => "Сервер отклонил запрос.",
        };
        if (retryAfter is { } wait)
        {
            text += $" Повторите через {Seconds(wait)} с.";
        }

        if (attemptsLeft is { } left)
        {
            text += $" Осталось попыток: {left}.";
        }

        return text;
    }

    private static int Seconds(TimeSpan span) => (int)Math.Ceiling(span.TotalSeconds);
}
