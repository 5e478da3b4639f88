using System.Globalization;
using OBRANOR.Launcher.Updates;

namespace OBRANOR.Launcher.Windows.Session;

/// <summary>
/// The four lines shown beside the progress bar during a transfer, for example "Загрузка
/// обновления", "12,3 из 45,6 МБ", "2,1 МБ/с" and "осталось 0:15". Rate and Remaining are null
/// while nothing has come over the network yet.
/// </summary>
internal sealed record LauncherTransferLine(string Caption, string Amount, string? Rate, string? Remaining)
{
    private const double BytesPerMegabyte = 1024 * 1024;

    /// <summary>Russian number format: one decimal after a comma.</summary>
    private static readonly NumberFormatInfo Numbers = new() { NumberDecimalSeparator = "," };

    /// <summary>Builds the line from the updater's progress and the time since the transfer began.</summary>
    /// <param name="progress">The latest progress of the transfer.</param>
    /// <param name="elapsed">The time since the transfer began.</param>
    public static LauncherTransferLine Of(ClientUpdateProgress progress, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var amount = $"{Megabytes(progress.CompletedByteLength)} из {Megabytes(progress.TotalByteLength)} МБ";
        // The rate counts only bytes that came over the network, so files resumed from staging do
        // not make the transfer look faster than it is.
        if (progress.DownloadedByteLength <= 0 || elapsed <= TimeSpan.Zero)
        {
            return new LauncherTransferLine("Загрузка обновления", amount, null, null);
        }

        var bytesPerSecond = progress.DownloadedByteLength / elapsed.TotalSeconds;
        var left = TimeSpan.FromSeconds(
            Math.Ceiling(Math.Max(0, progress.TotalByteLength - progress.CompletedByteLength) / bytesPerSecond));
        var remaining = left.TotalHours >= 1
            ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
            : $"{left.Minutes}:{left.Seconds:00}";
        return new LauncherTransferLine(
            "Загрузка обновления",
            amount,
            $"{Megabytes(bytesPerSecond)} МБ/с",
            "осталось " + remaining);
    }

    private static string Megabytes(double bytes) => (bytes / BytesPerMegabyte).ToString("0.0", Numbers);
}
