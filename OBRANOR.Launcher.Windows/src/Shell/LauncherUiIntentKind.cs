namespace OBRANOR.Launcher.Windows.Shell;

/// <summary>What the page asks the host to do; one kind for each message type of LauncherUiInbound.</summary>
internal enum LauncherUiIntentKind
{
    /// <summary>The page's script has loaded and can draw state.</summary>
    UiReady,

    /// <summary>Sign in with a login and password.</summary>
    SignIn,

    /// <summary>The remember box was ticked or cleared.</summary>
    RememberChanged,

    /// <summary>Sign the account out.</summary>
    SignOut,

    /// <summary>Start the game.</summary>
    Play,

    /// <summary>Check the client's files and mend them.</summary>
    Verify,

    /// <summary>Bring the client up to the published release.</summary>
    Update,

    /// <summary>Send a problem report.</summary>
    Report,

    /// <summary>Choose the client folder.</summary>
    BrowseClientDirectory,

    /// <summary>Open a community page in the browser.</summary>
    OpenLink,

    /// <summary>Move the window with the pointer.</summary>
    WindowDrag,

    /// <summary>Minimize the window.</summary>
    WindowMinimize,

    /// <summary>Close the window.</summary>
    WindowClose,

    /// <summary>Switch between the account screens.</summary>
    ShowScreen,

    /// <summary>Start a registration.</summary>
    Register,

    /// <summary>Confirm a registration with the mailed code.</summary>
    ConfirmRegistration,

    /// <summary>Mail the registration code again.</summary>
    ResendRegistrationCode,

    /// <summary>Start a password recovery.</summary>
    StartRecovery,

    /// <summary>Mail the recovery code again.</summary>
    ResendRecoveryCode,

    /// <summary>Set a new password with the mailed recovery code.</summary>
    CompleteRecovery,
}

/// <summary>The community pages the page can open.</summary>
internal enum LauncherUiLink
{
    /// <summary>The forum.</summary>
    Forum,

    /// <summary>The wiki.</summary>
    Wiki,
}

/// <summary>The account screens the page can ask for.</summary>
internal enum LauncherUiAccountScreen
{
    /// <summary>The sign-in screen.</summary>
    SignIn,

    /// <summary>The registration screen.</summary>
    Register,

    /// <summary>The password recovery screen.</summary>
    Recovery,
}

/// <summary>Why an inbound message was refused.</summary>
internal enum LauncherUiRejection
{
    /// <summary>The message came from a page outside the launcher origin.</summary>
    ForeignSource,

    /// <summary>The message is empty, too long, not JSON or not a type/payload envelope.</summary>
    Malformed,

    /// <summary>The message type is not in the vocabulary.</summary>
    UnknownType,

    /// <summary>The payload does not match the type's fields.</summary>
    InvalidPayload,
}
