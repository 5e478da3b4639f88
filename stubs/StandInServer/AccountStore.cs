// Stand-in for the game's server (stubs/): not part of the launcher. Accounts live in memory, seeded
// from accounts.json; registration and recovery codes are printed on the console in place of mail.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBRANOR.Launcher.Authentication;
using OBRANOR.Launcher.Status;

namespace OBRANOR.StandInServer;

/// <summary>The stand-in's accounts and the seven account endpoints over them.</summary>
internal sealed class AccountStore
{
    private const int CodeAttempts = 5, CodeLifetimeSeconds = 600, ResendAfterSeconds = 30;
    private static readonly TimeSpan SignInLifetime = TimeSpan.FromHours(12);

    /// <summary>Missing or null members make a request malformed.</summary>
    private static readonly JsonSerializerOptions RequestOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Pending> _registrations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Pending> _recoveries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _signedInUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Login, string Token, DateTimeOffset ExpiresAtUtc)> _crashTokens =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Holds the seeded accounts.</summary>
    /// <param name="seed">The accounts of the data file.</param>
    public AccountStore(IEnumerable<Account> seed)
    {
        foreach (Account account in seed)
            _accounts.Add(account.Login, account);
    }

    /// <summary>The rules the status sends and registration and recovery enforce.</summary>
    public static LauncherAccountRules Rules { get; } = new(4, 16, 8, 64, 254);

    /// <summary>Accounts signed in (character list or entry ticket) within the sign-in lifetime.</summary>
    public int Players
    {
        get
        {
            lock (_gate)
                return _signedInUntil.Values.Count(until => until > DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Maps the account endpoints below the launcher API group.</summary>
    /// <param name="api">The launcher API group.</param>
    public void Map(IEndpointRouteBuilder api)
    {
        api.MapPost("/characters", (HttpRequest request) => Answer<Credentials>(request, Characters));
        api.MapPost("/entry-ticket", (HttpRequest request) => Answer<Credentials>(request, EntryTicket));
        api.MapPost("/register", (HttpRequest request) => Answer<Registration>(request, Register));
        api.MapPost("/register/confirm", (HttpRequest request) => Answer<LoginCode>(request, ConfirmRegistration));
        api.MapPost("/register/resend", (HttpRequest request) => Answer<LoginOnly>(request, Resend));
        api.MapPost("/recovery", (HttpRequest request) => Answer<EmailOnly>(request, StartRecovery));
        api.MapPost("/recovery/confirm", (HttpRequest request) => Answer<Recovery>(request, CompleteRecovery));
    }

    /// <summary>The login whose current crash-report token this is, or null.</summary>
    /// <param name="login">The login the upload names.</param>
    /// <param name="token">The bearer token of the upload.</param>
    public string? CrashReportLogin(string login, string token)
    {
        lock (_gate)
            return _crashTokens.TryGetValue(login, out var issued) && issued.ExpiresAtUtc > DateTimeOffset.UtcNow &&
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(issued.Token), Encoding.UTF8.GetBytes(token))
                ? issued.Login
                : null;
    }

    private IResult Characters(Credentials request)
    {
        lock (_gate)
        {
            if (SignIn(request) is not Account account)
                return Results.Unauthorized();
            string token = NewToken();
            DateTimeOffset expires = _signedInUntil[account.Login];
            _crashTokens[account.Login] = (account.Login, token, expires);
            return Results.Json(new { login = account.Login, crashReportToken = token,
                crashReportTokenExpiresAtUtc = expires, characters = account.Characters });
        }
    }

    private IResult EntryTicket(Credentials request)
    {
        lock (_gate)
            return SignIn(request) is Account account
                ? Results.Json(new { login = account.Login, ticket = NewToken(), lifetimeSeconds = 60 })
                : Results.Unauthorized();
    }

    private IResult Register(Registration request)
    {
        if (Invalid(request.Login, request.Email, request.Password) is IResult refusal)
            return refusal;
        lock (_gate)
        {
            if (Taken(request.Login, request.Email) is IResult taken)
                return taken;
            if (_registrations.TryGetValue(request.Login, out Pending? waiting) && Wait(waiting) is IResult limited)
                return limited;
            _registrations[request.Login] = Send("registration", request.Login, request.Email, request.Password);
            return Results.Json(new { login = request.Login, maskedEmail = Mask(request.Email),
                codeLifetimeSeconds = CodeLifetimeSeconds, resendAfterSeconds = ResendAfterSeconds });
        }
    }

    private IResult ConfirmRegistration(LoginCode request)
    {
        lock (_gate)
        {
            if (TakeCode(_registrations, request.Login, request.Code, out Pending pending) is IResult refusal)
                return refusal;
            if (Taken(pending.Login, pending.Email) is IResult taken)
                return taken;
            _accounts.Add(pending.Login, new Account { Login = pending.Login, Email = pending.Email, Password = pending.Password! });
            Console.WriteLine($"Account {pending.Login} registered.");
            return Results.Json(new { login = pending.Login });
        }
    }

    private IResult Resend(LoginOnly request)
    {
        lock (_gate)
        {
            if (!_registrations.TryGetValue(request.Login, out Pending? waiting) || waiting.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                return Refuse(400, "code-expired");
            if (Wait(waiting) is IResult limited)
                return limited;
            _registrations[request.Login] = Send("registration", waiting.Login, waiting.Email, waiting.Password);
            return Results.Json(new { maskedEmail = Mask(waiting.Email), resendAfterSeconds = ResendAfterSeconds });
        }
    }

    private IResult StartRecovery(EmailOnly request)
    {
        if (Invalid(null, request.Email, null) is IResult refusal)
            return refusal;
        lock (_gate)
        {
            if (_recoveries.TryGetValue(request.Email, out Pending? waiting) && Wait(waiting) is IResult limited)
                return limited;
            // An unknown address gets the same answer, so the answer tells nobody which addresses exist.
            if (_accounts.Values.FirstOrDefault(account =>
                account.Email.Equals(request.Email, StringComparison.OrdinalIgnoreCase)) is Account owner)
                _recoveries[request.Email] = Send("recovery", owner.Login, request.Email, null);
            else
                Console.WriteLine($"[stand-in mail] no account has {request.Email}; no recovery code sent.");
            return Results.Json(new
                { codeLifetimeSeconds = CodeLifetimeSeconds, resendAfterSeconds = ResendAfterSeconds });
        }
    }

    private IResult CompleteRecovery(Recovery request)
    {
        if (Invalid(null, null, request.Password) is IResult invalid)
            return invalid;
        lock (_gate)
        {
            if (TakeCode(_recoveries, request.Email, request.Code, out Pending pending) is IResult refusal)
                return refusal;
            Account account = _accounts[pending.Login];
            account.Password = request.Password;
            Console.WriteLine($"Account {account.Login} has a new password.");
            return Results.Json(new { login = account.Login });
        }
    }

    /// <summary>The account of the credentials, marked signed in; null when they are wrong.</summary>
    private Account? SignIn(Credentials request)
    {
        if (!_accounts.TryGetValue(request.Login, out Account? account) || account.Password != request.Password)
            return null;
        _signedInUntil[account.Login] = DateTimeOffset.UtcNow + SignInLifetime;
        return account;
    }

    /// <summary>A new six-digit code, "mailed" to the console.</summary>
    private static Pending Send(string purpose, string login, string email, string? password)
    {
        string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        Console.WriteLine($"[stand-in mail] {purpose} code for {login} <{email}>: {code}");
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new Pending(login, email, password, code, now.AddSeconds(CodeLifetimeSeconds), now.AddSeconds(ResendAfterSeconds));
    }

    /// <summary>Takes the waiting code when it matches; a wrong code uses up one attempt.</summary>
    private static IResult? TakeCode(Dictionary<string, Pending> waiting, string key, string code, out Pending pending)
    {
        if (!waiting.TryGetValue(key, out pending!) || pending.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            waiting.Remove(key);
            return Refuse(400, "code-expired");
        }

        if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pending.Code), Encoding.UTF8.GetBytes(code)))
        {
            waiting.Remove(key);
            return null;
        }

        if (--pending.AttemptsLeft == 0)
            waiting.Remove(key);
        return Refuse(400, "code-invalid", attemptsLeft: pending.AttemptsLeft);
    }

    private static IResult? Wait(Pending waiting)
    {
        TimeSpan wait = waiting.ResendAtUtc - DateTimeOffset.UtcNow;
        return wait > TimeSpan.Zero ? Refuse(429, "rate-limited", (int)Math.Ceiling(wait.TotalSeconds)) : null;
    }

    private static IResult? Invalid(string? login, string? email, string? password)
    {
        if (login is not null && (login.Length < Rules.MinimumLoginLength || login.Length > Rules.MaximumLoginLength ||
            !login.All(character => char.IsAsciiLetterOrDigit(character) || character == '_')))
            return Refuse(400, "login-invalid");
        int at = email?.IndexOf('@') ?? 0;
        if (email is not null && (email.Length > Rules.MaximumEmailLength || at < 1 || at != email.LastIndexOf('@') ||
            email.IndexOf('.', at) < at + 2 || email.EndsWith('.') || email.Any(char.IsWhiteSpace)))
            return Refuse(400, "email-invalid");
        if (password is not null &&
            (password.Length < Rules.MinimumPasswordLength || password.Length > Rules.MaximumPasswordLength))
            return Refuse(400, "password-weak");
        return null;
    }

    private IResult? Taken(string login, string email) =>
        _accounts.ContainsKey(login) ? Refuse(409, "login-taken")
        : _accounts.Values.Any(account => account.Email.Equals(email, StringComparison.OrdinalIgnoreCase))
            ? Refuse(409, "email-taken")
            : null;

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    private static string Mask(string email) => email[0] + "***" + email[email.IndexOf('@')..];

    private static IResult Refuse(int status, string error, int? retryAfterSeconds = null, int? attemptsLeft = null) =>
        Results.Json(new Refusal(error, retryAfterSeconds, attemptsLeft), statusCode: status);

    /// <summary>Reads the JSON body; an unreadable or incomplete one is refused as malformed.</summary>
    private static async Task<IResult> Answer<T>(HttpRequest request, Func<T, IResult> answer)
        where T : class
    {
        T? body;
        try
        {
            body = await request.ReadFromJsonAsync<T>(RequestOptions, request.HttpContext.RequestAborted);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            body = null;
        }

        return body is null ? Refuse(400, "malformed") : answer(body);
    }

    /// <summary>An account of the stand-in; seeded passwords are plain because nothing here is real.</summary>
    public sealed class Account
    {
        public required string Login { get; init; }
        public required string Email { get; init; }
        public required string Password { get; set; }
        public LauncherCharacter[] Characters { get; init; } = [];
    }

    private sealed record Pending(string Login, string Email, string? Password, string Code,
        DateTimeOffset ExpiresAtUtc, DateTimeOffset ResendAtUtc)
    {
        public int AttemptsLeft { get; set; } = CodeAttempts;
    }

    private sealed record Refusal(
        string Error,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RetryAfterSeconds,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? AttemptsLeft);

    private sealed record Credentials(string Login, string Password);
    private sealed record Registration(string Login, string Email, string Password);
    private sealed record LoginCode(string Login, string Code);
    private sealed record LoginOnly(string Login);
    private sealed record EmailOnly(string Email);
    private sealed record Recovery(string Email, string Code, string Password);
}
