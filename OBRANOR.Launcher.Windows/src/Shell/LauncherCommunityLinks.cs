/*
 * Maps each launcher UI link choice to its fixed community page address. Any value other than
 * Forum or Wiki throws ArgumentOutOfRangeException.
 */
namespace OBRANOR.Launcher.Windows.Shell;

/// <summary>Public community pages shown by the launcher.</summary>
internal static class LauncherCommunityLinks
{
    public static Uri Of(LauncherUiLink link) => link switch
    {
        LauncherUiLink.Forum => Forum,
        LauncherUiLink.Wiki => Wiki,
        _ => throw new ArgumentOutOfRangeException(nameof(link), link, null),
    };

    public static readonly Uri Forum = new("https://aurora-portal.example/forum/");
    public static readonly Uri Wiki = new("https://aurora-portal.example/forum/t/guides");
}
