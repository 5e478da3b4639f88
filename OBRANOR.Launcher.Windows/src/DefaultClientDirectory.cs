/*
 * Resolves the client folder as "client" under the application's base directory.
 */
namespace OBRANOR.Launcher.Windows;

internal static class DefaultClientDirectory
{
    private const string FolderName = "client";

    public static string Find()
    {
        return Path.Combine(AppContext.BaseDirectory, FolderName);
    }
}
