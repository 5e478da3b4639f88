/*
 * Immutable records that carry the launcher's display data: account form state, characters, server
 * status, news, settings and dialogs. As positional records, their equality compares each field,
 * and the list field compares by reference.
 */
using System.Collections.Generic;
using OBRANOR.Launcher.Status;

namespace OBRANOR.Launcher.Windows.Shell;

internal sealed record LauncherViewAccountForm(
    string Login,
    string Email,
    string MaskedEmail,
    int ResendAfterSeconds,
    bool Busy,
    string ErrorField,
    string Error);

internal sealed record LauncherViewCharacters(string Mode, IReadOnlyList<LauncherViewCharacter> Items);

internal sealed record LauncherViewCharacter(string Name, string ClassName, int Level, string Place);

/// <summary>
/// Players is nullable, so a server entry can have no player count.
/// </summary>
internal sealed record LauncherViewServer(
    string Name,
    bool Online,
    int? Players,
    string Uptime,
    string Line,
    LauncherAccountRules AccountRules);

internal sealed record LauncherViewNews(string Date, string Category, string Title, string Body);

internal sealed record LauncherViewSettings(string ClientDirectory, string DisplayMode);

internal sealed record LauncherViewDialog(string Tone, string Title, string Text)
{
    /// <summary>
    /// Each factory sets Tone to a fixed lowercase literal: "info", "warning" or "error".
    /// </summary>
    public static LauncherViewDialog Info(string title, string text) => new("info", title, text);

    public static LauncherViewDialog Warning(string title, string text) => new("warning", title, text);

    public static LauncherViewDialog Error(string title, string text) => new("error", title, text);
}
