/*
 * Drives LauncherAccountSession through sign-in, entry tickets, registration and recovery against
 * a fake HTTP handler, then checks the screens, form state and exact requests that result. Each
 * test queues canned answers in order, and the handler takes one answer per request. The handler
 * records each request's path after the API prefix together with its body, so the request list
 * checks both call order and payloads. The test class itself is the diagnostics sink that discards
 * everything, and it is handed to a saved-credential store in a fresh temporary folder.
 */
using System.Net;
using System.Text;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Windows.Session;
using OBRANOR.Launcher.Windows.Shell;

namespace OBRANOR.Launcher.Windows.Tests;

public sealed class LauncherAccountSessionTests : ILauncherDiagnostics
{
    /// <summary>
    /// Answers are consumed in the order requests arrive. An unexpected extra request finds the
    /// queue empty, Dequeue throws, and the test fails.
    /// </summary>
    private readonly Queue<(HttpStatusCode Status, string Body)> _answers = new();
    /// <summary>
    /// Each entry is the path after the API prefix, a space, then the JSON body sent.
    /// </summary>
    private readonly List<string> _requests = [];
    private readonly LauncherAccountSession _session;

    public LauncherAccountSessionTests()
    {
        string folder = Directory.CreateTempSubdirectory("r2-account-").FullName;
        // As the window makes it: a fresh API client for every request.
        _session = new LauncherAccountSession(
            () => new HttpClient(new Answering(this)) { BaseAddress = new Uri("https://localhost:5443/api/") },
            new SavedCredentialStore(Path.Combine(folder, "launcher-account.dat"), this),
            () => { });
    }

    [Fact]
    public async Task SignInListsTheCharactersAndPlayAsksForAFreshTicket()
    {
        // The first queued answer serves sign-in and the second serves the ticket request,
        // matching the two recorded calls asserted at the end.
        Answer(HttpStatusCode.OK, """{"login":"nord","crashReportToken":"t","crashReportTokenExpiresAtUtc":"2030-01-01T00:00:00Z","characters":[{"name":"Ayla","className":"Рыцарь","level":12,"place":"Гавань"}]}""");
        Answer(HttpStatusCode.OK, """{"login":"nord","ticket":"secret","lifetimeSeconds":60}""");

        Assert.True(await _session.SignInAsync("nord", "pw", remember: false, CancellationToken.None));
        var ticket = await _session.IssueEntryTicketAsync(CancellationToken.None);

        Assert.Equal(LauncherViewState.MainScreen, _session.Screen);
        Assert.Equal(new LauncherViewAccount(true, "nord", false), _session.Account);
        Assert.Equal("list", _session.Characters.Mode);
        Assert.Equal([new LauncherViewCharacter("Ayla", "Рыцарь", 12, "Гавань")], _session.Characters.Items);
        Assert.Equal("secret", ticket.Ticket);
        // The ticket request sends the login and password again instead of reusing anything from
        // sign-in.
        Assert.Equal(["launcher/characters {\"login\":\"nord\",\"password\":\"pw\"}",
            "launcher/entry-ticket {\"login\":\"nord\",\"password\":\"pw\"}"], _requests);
    }

    /// <summary>
    /// Cases with status 0 queue no answer and test local checks: an empty login, a whitespace-only
    /// password and an empty email. The other cases map a server status and error body to a field
    /// and a message. Statuses 401 and 503 name no field, and counts from the body are written into
    /// the text, such as 30 seconds and 2 attempts left.
    /// </summary>
    [Theory]
    [InlineData("sign-in", "", "pw", 0, "", "login", "Введите логин.")]
    [InlineData("sign-in", "nord", " ", 0, "", "password", "Введите пароль.")]
    [InlineData("register", "nord", "", 0, "", "email", "Введите адрес почты.")]
    [InlineData("recovery", "", "", 0, "", "email", "Введите адрес почты.")]
    [InlineData("sign-in", "nord", "pw", 400, """{"error":"login-invalid"}""", "login", "Логин не подходит под правила.")]
    [InlineData("sign-in", "nord", "pw", 401, "", "", "Неверный логин или пароль.")]
    [InlineData("sign-in", "nord", "pw", 429, """{"error":"rate-limited","retryAfterSeconds":30,"attemptsLeft":2}""", "",
        "Слишком много попыток. Повторите через 30 с. Осталось попыток: 2.")]
    [InlineData("register", "nord", "n@example.org", 400, """{"error":"email-invalid"}""", "email", "Адрес почты указан неверно.")]
    [InlineData("register-confirm", "", "", 400, """{"error":"code-invalid","attemptsLeft":4}""", "code", "Неверный код. Осталось попыток: 4.")]
    [InlineData("recovery-confirm", "", "", 400, """{"error":"code-expired"}""", "code", "Срок действия кода истёк. Запросите новый.")]
    [InlineData("sign-in", "nord", "pw", 503, "", "", "Сервер не отвечает. Проверьте подключение и попробуйте ещё раз.")]
    public async Task AnAccountErrorLandsOnItsField(string flow, string first, string second, int status, string body,
        string field, string error)
    {
        if (status != 0)
            Answer((HttpStatusCode)status, body);

        // Flows other than sign-in get fixed values for their remaining arguments. Any flow name
        // not listed falls through to completing recovery.
        bool done = flow switch
        {
            "sign-in" => await _session.SignInAsync(first, second, false, CancellationToken.None),
            "register" => await _session.RegisterAsync(first, second, "pw", CancellationToken.None),
            "register-confirm" => await _session.ConfirmRegistrationAsync("123456", CancellationToken.None),
            "recovery" => await _session.StartRecoveryAsync(first, CancellationToken.None),
            _ => await _session.CompleteRecoveryAsync("123456", "new-pw", CancellationToken.None),
        };

        Assert.False(done);
        // A refused request leaves the session signed out. It names the field the page should
        // mark, or is empty when the error belongs to no single field.
        Assert.Equal((field, error, false), (_session.Form.ErrorField, _session.Form.Error, _session.SignedIn));
        // A missing field is refused before any request.
        Assert.Equal(status == 0 ? 0 : 1, _requests.Count);
    }

    [Fact]
    public async Task RegistrationMovesFromTheFormToTheCodeAndBackToSignIn()
    {
        _session.ShowScreen(LauncherUiAccountScreen.Register);
        Assert.Equal(LauncherViewState.RegisterScreen, _session.Screen);
        // Three answers in order: registration returns a masked email and a 60-second resend
        // delay, the resend returns a delay of 90, and confirmation returns the login in the
        // server's spelling.
        Answer(HttpStatusCode.OK, """{"login":"Nord","maskedEmail":"n***@example.org","codeLifetimeSeconds":600,"resendAfterSeconds":60}""");
        Answer(HttpStatusCode.OK, """{"maskedEmail":"n***@example.org","resendAfterSeconds":90}""");
        Answer(HttpStatusCode.OK, """{"login":"Nord"}""");

        Assert.True(await _session.RegisterAsync("nord", "n@example.org", "pw", CancellationToken.None));
        Assert.Equal((LauncherViewState.RegisterCodeScreen, "n***@example.org", 60),
            (_session.Screen, _session.Form.MaskedEmail, _session.Form.ResendAfterSeconds));
        Assert.True(await _session.ResendRegistrationCodeAsync(CancellationToken.None));
        Assert.Equal(90, _session.Form.ResendAfterSeconds);
        Assert.True(await _session.ConfirmRegistrationAsync("123456", CancellationToken.None));

        // The sign-in form is prefilled with the login the server returned, capitalised, not the
        // lowercase one typed. The resend and confirm requests also carry the returned login.
        Assert.Equal((LauncherViewState.SignInScreen, "Nord"), (_session.Screen, _session.Form.Login));
        Assert.Equal("launcher/register/resend {\"login\":\"Nord\"}", _requests[1]);
        Assert.Equal("launcher/register/confirm {\"login\":\"Nord\",\"code\":\"123456\"}", _requests[2]);
    }

    [Fact]
    public async Task RecoveryMovesFromTheMailToTheCodeAndBackToSignIn()
    {
        _session.ShowScreen(LauncherUiAccountScreen.Recovery);
        Assert.Equal(LauncherViewState.RecoveryScreen, _session.Screen);
        // The two answers carry different resend delays, so the test can see that the resend
        // updated the form to 120.
        Answer(HttpStatusCode.OK, """{"codeLifetimeSeconds":600,"resendAfterSeconds":60}""");
        Answer(HttpStatusCode.OK, """{"codeLifetimeSeconds":600,"resendAfterSeconds":120}""");
        Answer(HttpStatusCode.OK, """{"login":"nord"}""");

        Assert.True(await _session.StartRecoveryAsync("n@example.org", CancellationToken.None));
        Assert.Equal(LauncherViewState.RecoveryCodeScreen, _session.Screen);
        Assert.True(await _session.ResendRecoveryCodeAsync(CancellationToken.None));
        Assert.Equal(120, _session.Form.ResendAfterSeconds);
        Assert.True(await _session.CompleteRecoveryAsync("123456", "new-pw", CancellationToken.None));

        Assert.Equal((LauncherViewState.SignInScreen, "nord"), (_session.Screen, _session.Form.Login));
        // The resend repeats the first recovery request with the remembered email. Confirmation
        // sends the email, code and new password together.
        Assert.Equal(["launcher/recovery {\"email\":\"n@example.org\"}", "launcher/recovery {\"email\":\"n@example.org\"}",
            "launcher/recovery/confirm {\"email\":\"n@example.org\",\"code\":\"123456\",\"password\":\"new-pw\"}"], _requests);
    }

    private void Answer(HttpStatusCode status, string body) => _answers.Enqueue((status, body));

    /// <summary>
    /// All diagnostics are discarded; the class implements the interface only so it can pass itself
    /// to the credential store.
    /// </summary>
    void ILauncherDiagnostics.Write(string message) { }
    void ILauncherDiagnostics.ReportStage(LauncherDiagnosticStage stage) { }

    /// <summary>Records each request's path and body and gives the next queued answer.</summary>
    private sealed class Answering(LauncherAccountSessionTests test) : HttpMessageHandler
    {
        /// <summary>
        /// The body is read before recording, so each entry holds the exact JSON sent. A request
        /// with no content records an empty body after the space.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            // Slicing off the length of /api/ assumes every request path starts with that prefix,
            // which the base address given in the constructor supplies.
            test._requests.Add(request.RequestUri!.AbsolutePath["/api/".Length..] + " " + body);
            (HttpStatusCode status, string answer) = test._answers.Dequeue();
            // Every answer, even an empty one, is returned as UTF-8 JSON with the queued status.
            return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
        }
    }
}
