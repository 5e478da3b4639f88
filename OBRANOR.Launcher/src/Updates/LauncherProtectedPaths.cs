/*
 * Decides whether a manifest-relative path names launcher-owned local state. The path is first
 * normalized through ClientFileChecksum. It is then matched exactly against the listed file names,
 * and against the listed directories either exactly or as a prefix ending in a slash, all
 * case-insensitively.
 */
using OBRANOR.Launcher.Integrity;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// 啟動器自己寫入的 local state（帳戶、設定、顯示狀態、記錄、更新暫存等），
/// 從來不是任何 release 的一部分。已發布的 manifest 若包含同名的路徑
/// （大小寫不敏感比對），這種碰撞應被拒絕為損壞的發布，而不是被悄悄覆寫。
/// </summary>
public static class LauncherProtectedPaths
{
    public const string AccountFileName = "launcher-account.dat";
    public const string SettingsFileName = "launcher-settings.json";
    public const string DisplayStateFileName = "display-state.json";
    public const string LogDirectoryName = "logs";
    /// <summary>
    /// Equals LauncherSelfUpdater's staging directory name, so a release cannot place files inside
    /// the update staging area.
    /// </summary>
    public const string UpdateStagingDirectoryName = ".r2launcher-update";
    public const string ObsoleteExecutableFileName = "NordeDor.exe.old";
    public const string ReleaseRevisionFileName = "release-revisions.json";

    private static readonly string[] ProtectedFiles =
    [
        AccountFileName,
        SettingsFileName,
        DisplayStateFileName,
        ObsoleteExecutableFileName,
        ReleaseRevisionFileName
    ];

    private static readonly string[] ProtectedDirectories =
    [
        LogDirectoryName,
        UpdateStagingDirectoryName
    ];

    public static bool IsProtected(string relativePath)
    {
        string normalized = ClientFileChecksum.NormalizeRelativePath(relativePath);

        // Appending '/' keeps a sibling such as 'logsarchive' from matching 'logs', while
        // 'logs/a.txt' does match; only '/' is recognized as a separator in this prefix test.
        return ProtectedFiles.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            || ProtectedDirectories.Any(directory =>
                normalized.Equals(directory, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase));
    }
}
