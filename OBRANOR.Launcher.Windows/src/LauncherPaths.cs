/*
 * Resolves launcher file locations: settings and release-revision files sit in the application's
 * base directory under names shared with the updates code, and WebView browser data goes under the
 * user's local application data folder.
 */
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Windows;

internal static class LauncherPaths
{
    public static string SettingsPath
    {
        get => Path.Combine(AppContext.BaseDirectory, LauncherProtectedPaths.SettingsFileName);
    }

    public static string ReleaseRevisionPath
    {
        get => Path.Combine(AppContext.BaseDirectory, LauncherProtectedPaths.ReleaseRevisionFileName);
    }

    public static string WebViewDataDirectory
    {
        get => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelroRo",
            "LauncherWebView");
    }
}
