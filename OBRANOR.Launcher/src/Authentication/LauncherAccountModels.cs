namespace OBRANOR.Launcher.Authentication;

/// <summary>One character of the signed-in account.</summary>
/// <param name="Name">The character's name.</param>
/// <param name="ClassName">The name of its class.</param>
/// <param name="Level">Its level.</param>
/// <param name="Place">Where it is in the world.</param>
public sealed record LauncherCharacter(string Name, string ClassName, int Level, string Place);

/// <summary>A one-time ticket that lets the client enter without its own sign-in dialog.</summary>
/// <param name="Login">The account the ticket is for.</param>
/// <param name="Ticket">The secret ticket.</param>
/// <param name="Lifetime">How long the ticket stays valid.</param>
public sealed record ClientEntryTicket(string Login, string Ticket, TimeSpan Lifetime)
{
    /// <summary>Leaves the ticket out, so logging a ticket never writes the secret.</summary>
    public override string ToString() => $"ClientEntryTicket {{ Login = {Login}, Lifetime = {Lifetime} }}";
}

/// <summary>A registration waiting for the code sent by mail.</summary>
/// <param name="Login">The login being registered.</param>
/// <param name="MaskedEmail">The address the code went to, partly hidden.</param>
/// <param name="CodeLifetime">How long the code stays valid.</param>
/// <param name="ResendAfter">How long until a new code may be asked for.</param>
public sealed record LauncherRegistrationStarted(string Login, string MaskedEmail, TimeSpan CodeLifetime, TimeSpan ResendAfter);

/// <summary>A new code sent for a waiting registration.</summary>
/// <param name="MaskedEmail">The address the code went to, partly hidden.</param>
/// <param name="ResendAfter">How long until another code may be asked for.</param>
public sealed record LauncherCodeResent(string MaskedEmail, TimeSpan ResendAfter);

/// <summary>A password recovery waiting for the code sent by mail.</summary>
/// <param name="CodeLifetime">How long the code stays valid.</param>
/// <param name="ResendAfter">How long until a new code may be asked for.</param>
public sealed record LauncherRecoveryStarted(TimeSpan CodeLifetime, TimeSpan ResendAfter);

/// <summary>Why the account service, or the launcher before asking it, refused a request.</summary>
public enum LauncherAccountError
{
    /// <summary>A refusal code this launcher does not know.</summary>
    Unknown,

    /// <summary>The request was not well formed.</summary>
    Malformed,

    /// <summary>The login breaks the account rules.</summary>
    LoginInvalid,

    /// <summary>The mail address is not valid.</summary>
    EmailInvalid,

    /// <summary>The password is too weak.</summary>
    PasswordWeak,

    /// <summary>The login belongs to another account.</summary>
    LoginTaken,

    /// <summary>The mail address belongs to another account.</summary>
    EmailTaken,

    /// <summary>Too many requests; wait before trying again.</summary>
    RateLimited,

    /// <summary>No mail can be sent now.</summary>
    MailUnavailable,

    /// <summary>The code is wrong.</summary>
    CodeInvalid,

    /// <summary>The code has expired.</summary>
    CodeExpired,

    /// <summary>No login was entered.</summary>
    MissingLogin,

    /// <summary>No mail address was entered.</summary>
    MissingEmail,

    /// <summary>No password was entered.</summary>
    MissingPassword
}

/// <summary>A refusal of an account request, with the wait and attempts the service gave.</summary>
public sealed class LauncherAccountException : Exception
{
    /// <summary>Initializes a refusal.</summary>
    /// <param name="error">Why the request was refused.</param>
    /// <param name="retryAfter">How long to wait before trying again, when given.</param>
    /// <param name="attemptsLeft">How many attempts remain, when given.</param>
    public LauncherAccountException(LauncherAccountError error, TimeSpan? retryAfter, int? attemptsLeft)
        : base($"The account request was refused: {error}.")
    {
        Error = error;
        RetryAfter = retryAfter;
        AttemptsLeft = attemptsLeft;
    }

    /// <summary>Why the request was refused.</summary>
    public LauncherAccountError Error { get; }

    /// <summary>How long to wait before trying again, when given.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>How many attempts remain, when given.</summary>
    public int? AttemptsLeft { get; }
}

/// <summary>The account service rejected the login and password.</summary>
public sealed class LauncherAuthenticationException : Exception
{
    /// <summary>Initializes the rejection.</summary>
    /// <param name="message">The message.</param>
    public LauncherAuthenticationException(string message)
        : base(message)
    {
    }
}

/// <summary>The account service answered with something this launcher cannot read.</summary>
public sealed class LauncherContractException : Exception
{
    /// <summary>Initializes the fault.</summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The reading failure.</param>
    public LauncherContractException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
