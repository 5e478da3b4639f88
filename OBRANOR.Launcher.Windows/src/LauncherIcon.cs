using System.Drawing;

namespace OBRANOR.Launcher.Windows;

/// <summary>The icon the launcher's windows show.</summary>
internal static class LauncherIcon
{
    /// <summary>The program's own icon, or the system's application icon when it cannot be read.</summary>
    public static Icon Load()
    {
        try
        {
            if (Environment.ProcessPath is { } path && Icon.ExtractAssociatedIcon(path) is { } icon)
            {
                return icon;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException)
        {
            // Falls through to the stock icon below.
        }

        return (Icon)SystemIcons.Application.Clone();
    }
}
