namespace OBRANOR.Launcher.Windows;

/// <summary>
/// Settings and release revisions sit next to the executable; WebView2 data goes under the per-user
/// local application data folder.
/// </summary>
internal static class LauncherPaths
{
    public static string SettingsPath
    {
        get => Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");
    }

    public static string ReleaseRevisionPath
    {
        get => Path.Combine(AppContext.BaseDirectory, "release-revisions.json");
    }

    public static string WebViewDataDirectory
    {
        get => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelroRo",
            "LauncherWebView");
    }
}
