/*
 * Immutable snapshot of a server's name, player count, uptime, news items and account rules.
 */
namespace OBRANOR.Launcher.Status;

public sealed record LauncherServerStatus(string Name, int Players, TimeSpan Uptime,
    IReadOnlyList<LauncherNewsItem> News, LauncherAccountRules AccountRules);
