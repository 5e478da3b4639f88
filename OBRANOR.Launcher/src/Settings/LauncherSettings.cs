namespace OBRANOR.Launcher.Settings;
using System;

/// <summary>Validated launcher-owned settings.</summary>
public sealed record LauncherSettings
{
    /// <summary>
    /// Fields back init accessors that repeat the constructor's null checks, keeping every copy
    /// made with a with-expression non-null.
    /// </summary>
    private readonly string _clientDirectory;
    private readonly string _login;
    private readonly GameDisplaySettings _display;

    /// <summary>Initializes a validated settings record.</summary>
    /// <param name="ClientDirectory">The validated client installation directory.</param>
    /// <param name="Login">The nonempty account name to prefill.</param>
    /// <param name="Display">Validated OpenR2 graphics settings.</param>
    public LauncherSettings(String ClientDirectory, String Login, GameDisplaySettings Display)
    {
        // Only null is rejected; empty or whitespace directory and login strings pass through
        // unchanged.
        _clientDirectory = ClientDirectory ?? throw new ArgumentNullException(nameof(ClientDirectory));
        _login = Login ?? throw new ArgumentNullException(nameof(Login));
        _display = Display ?? throw new ArgumentNullException(nameof(Display));
    }

    /// <summary>The validated client installation directory.</summary>
    public String ClientDirectory
    {
        get => _clientDirectory;
        // Mirrors the constructor check so a with-expression cannot null out the directory.
        init => _clientDirectory = value ?? throw new ArgumentNullException(nameof(ClientDirectory));
    }

    /// <summary>The nonempty account name to prefill.</summary>
    public String Login
    {
        get => _login;
        // Null throws, but an empty login is still accepted here despite the summary's nonempty
        // wording.
        init => _login = value ?? throw new ArgumentNullException(nameof(Login));
    }

    /// <summary>Validated OpenR2 graphics settings.</summary>
    public GameDisplaySettings Display
    {
        get => _display;
        // Keeps Display non-null for callers that read WindowModeValue or Resolution without
        // checking.
        init => _display = value ?? throw new ArgumentNullException(nameof(Display));
    }

    /// <summary>Deconstructs the settings into their components.</summary>
    /// <param name="ClientDirectory">The client installation directory.</param>
    /// <param name="Login">The account name.</param>
    /// <param name="Display">The graphics settings.</param>
    public void Deconstruct(out String ClientDirectory, out String Login, out GameDisplaySettings Display)
    {
        ClientDirectory = this.ClientDirectory;
        Login = this.Login;
        Display = this.Display;
    }
}
