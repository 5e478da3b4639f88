using OBRANOR.Launcher.Updates;
using OBRANOR.Launcher.Windows.Session;
using OBRANOR.Launcher.Windows.Shell;

namespace OBRANOR.Launcher.Windows.Tests;

public sealed class LauncherTransferLineTests
{
    [Theory]
    // 12,3 of 43,8 MB done, 2,1 MB of it fetched per second for 5 s: 15 s left.
    [InlineData(11_010_048, 5, "2,1 МБ/с", "осталось 0:15")]
    // Everything so far came from staging: no rate and no time left to tell.
    [InlineData(0, 5, null, null)]
    public void TheTransferLineShowsAmountRateAndTimeLeft(long downloaded, int seconds, string? rate, string? remaining)
    {
        var progress = new ClientUpdateProgress("gui/gui.rfs", 12_897_485, downloaded, 45_927_629);

        // As the window draws it beside the bar.
        var view = LauncherViewProgress.Transfer(
            (double)progress.CompletedByteLength / progress.TotalByteLength,
            LauncherTransferLine.Of(progress, TimeSpan.FromSeconds(seconds)));

        Assert.Equal(new LauncherViewProgress("determinate", 28, "Загрузка обновления", "12,3 из 43,8 МБ", rate, remaining), view);
    }
}
