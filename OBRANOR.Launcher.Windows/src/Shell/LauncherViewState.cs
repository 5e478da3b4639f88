using OBRANOR.Launcher.Windows.Session;

namespace OBRANOR.Launcher.Windows.Shell;

// An immutable render snapshot. Built from the engine's state and the mutable shell state, never held or mutated: each redraw assembles a fresh
// one. The record value equality matters because the shell skips a redraw when the view has not changed. The collection field compares by
// reference (record equality uses the default comparer), so a new list always counts as a change.
internal sealed record LauncherViewState(
    string Screen,
    string Activity,
    string Stage,
    string StatusText,
    LauncherViewProgress Progress,
    LauncherViewPlay Play,
    bool Locked,
    bool UpdateAvailable,
    LauncherViewAccount Account,
    LauncherViewAccountForm Form,
    LauncherViewCharacters Characters,
    LauncherViewServer Server,
    string ClientVersion,
    IReadOnlyList<LauncherViewNews> News,
    LauncherViewSettings Settings)
{
    // The screens the shell paints.
    public const string SignInScreen = "sign-in";
    /// <summary>
    /// These strings are what the shell script matches on, so renaming one changes which screen
    /// paints.
    /// </summary>
    public const string MainScreen = "main";
    public const string RegisterScreen = "register";
    public const string RegisterCodeScreen = "register-code";
    public const string RecoveryScreen = "recovery";
    public const string RecoveryCodeScreen = "recovery-code";
}

// The progress block the shell paints while the launcher is busy, precomputed so the script only sets values it already holds. A None or
// Indeterminate run carries no figures; a determinate one carries a percentage and, during a transfer, the four fact lines the UI shows beside
// the bar (caption, amount, rate, remaining).
internal sealed record LauncherViewProgress(
    string Mode,
    int? Percent,
    string? Caption,
    string? Amount,
    string? Rate,
    string? Remaining)
{
    /// <summary>
    /// Shared instances are safe to reuse because the record is immutable, and equal values let the
    /// shell skip the redraw while idle.
    /// </summary>
    public static readonly LauncherViewProgress None = new("none", null, null, null, null, null);
    public static readonly LauncherViewProgress Indeterminate = new("indeterminate", null, null, null, null, null);

    /// <summary>
    /// A plain fraction leaves the transfer facts null, so the UI shows the bar alone.
    /// </summary>
    public static LauncherViewProgress Fraction(double fraction)
    {
        return new LauncherViewProgress("determinate", PercentOf(fraction), null, null, null, null);
    }

    /// <summary>
    /// The line's four facts are copied as they stand, so any of them may be null and the shell
    /// shows what it gets.
    /// </summary>
    public static LauncherViewProgress Transfer(double fraction, LauncherTransferLine line)
    {
        return new LauncherViewProgress(
            "determinate",
            PercentOf(fraction),
            line.Caption,
            line.Amount,
            line.Rate,
            line.Remaining);
    }

    // A whole percentage from a 0-1 fraction, rounded down and kept within 0-100.
    private static int PercentOf(double fraction)
    {
        // Math.Floor keeps 99.6% at 99 so the bar only reads 100 once the work is whole; the clamp
        // turns an overshoot like 1.02 into 100 and a negative into 0. NaN is not caught by either
        // step.
        return (int)Math.Clamp(Math.Floor(fraction * 100), 0, 100);
    }
}

// The primary button: whether it is enabled and the wording on it.
internal sealed record LauncherViewPlay(bool Enabled, string Label);

// The account panel: whether someone is signed in, the login shown, and whether it is remembered.
internal sealed record LauncherViewAccount(bool SignedIn, string? Login, bool Remember);
