namespace OBRANOR.Launcher.NordeDor;

using System;
using System.Threading;
using System.Threading.Tasks;
using OBRANOR.Launcher.Authentication;

/// <summary>Describes how the handed-off client should enter the game.</summary>
public abstract record ClientSignIn
{
    /// <summary>
    /// The private constructor limits derived types to the nested records, so a switch over
    /// ClientDialog and EntryTicket covers every mode.
    /// </summary>
    private ClientSignIn()
    {
    }

    /// <summary>Leaves account entry to the client's NordeDor user interface.</summary>
    public sealed record ClientDialog : ClientSignIn;

    /// <summary>Asks the client to authenticate with a one-time ticket.</summary>
    public sealed record EntryTicket : ClientSignIn
    {
        /// <summary>Initializes a sign-in mode with the given ticket issuer.</summary>
        public EntryTicket(Func<CancellationToken, Task<ClientEntryTicket>> issue)
        {
            // A null issuer is rejected at creation, so Issue can be invoked without a check.
            ArgumentNullException.ThrowIfNull(issue);
            // The delegate is stored rather than called, so each sign-in can request a fresh
            // ticket when it is needed.
            Issue = issue;
        }

        /// <summary>Issues the one-time ticket used for automatic client authentication.</summary>
        public Func<CancellationToken, Task<ClientEntryTicket>> Issue { get; }
    }

    /// <summary>Gets the sign-in mode that leaves the login dialog visible.</summary>
    public static ClientSignIn InClientDialog { get; } = new ClientDialog();

    /// <summary>Creates a sign-in mode that requests a fresh one-time account ticket.</summary>
    /// <param name="issue">Issues the one-time account ticket.</param>
    public static ClientSignIn WithEntryTicket(Func<CancellationToken, Task<ClientEntryTicket>> issue)
        => new EntryTicket(issue);
}
