/*
 * Records that describe actions the launcher UI can request, each passing its fixed kind to the
 * base Kind property. The Command variant takes its kind from the caller, so any kind can arrive
 * without payload.
 */
using OBRANOR.Launcher.Windows;

namespace OBRANOR.Launcher.Windows.Shell;

internal abstract record LauncherUiIntent(LauncherUiIntentKind Kind)
{
    public sealed record Command(LauncherUiIntentKind CommandKind) : LauncherUiIntent(CommandKind);

    public sealed record SignIn(string Login, string Password, bool Remember)
        : LauncherUiIntent(LauncherUiIntentKind.SignIn)
    {
        /// <summary>
        /// Replaces the default record text so that Password is left out when an intent is printed
        /// or logged.
        /// </summary>
        public override string ToString() => $"SignIn {{ Login = {Login}, Remember = {Remember} }}";
    }

    public sealed record RememberChanged(bool Remember)
        : LauncherUiIntent(LauncherUiIntentKind.RememberChanged);

    public sealed record OpenLink(LauncherUiLink Link) : LauncherUiIntent(LauncherUiIntentKind.OpenLink);

    public sealed record ShowScreen(LauncherUiAccountScreen Screen)
        : LauncherUiIntent(LauncherUiIntentKind.ShowScreen);

    public sealed record Register(string Login, string Email, string Password)
        : LauncherUiIntent(LauncherUiIntentKind.Register)
    {
        /// <summary>
        /// Prints only Login, leaving out Email and Password.
        /// </summary>
        public override string ToString() => "Register { Login = " + Login + " }";
    }

    public sealed record ConfirmRegistration(string Code)
        : LauncherUiIntent(LauncherUiIntentKind.ConfirmRegistration);

    public sealed record StartRecovery(string Email) : LauncherUiIntent(LauncherUiIntentKind.StartRecovery);

    public sealed record CompleteRecovery(string Code, string Password)
        : LauncherUiIntent(LauncherUiIntentKind.CompleteRecovery)
    {
        /// <summary>
        /// Prints no properties, so neither the code nor the new password appears in text output.
        /// </summary>
        public override string ToString() => "CompleteRecovery { }";
    }
}
