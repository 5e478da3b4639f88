/*
 * Shows a fixed-size dialog telling the user, in Russian, that the WebView2 Runtime is missing.
 * One button opens the Microsoft download page in the default browser and another closes the
 * dialog. RuntimeInstalled makes the check that decides whether the launcher UI can be hosted, and
 * treats an empty version string or a runtime-not-found exception as not installed.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace OBRANOR.Launcher.Windows;

/// <summary>
/// Shown when the Evergreen WebView2 Runtime is not installed, instead of a
/// silent do-nothing exit.
/// </summary>
internal sealed class WebViewRuntimeMissingForm : Form
{
    public static readonly Uri RuntimeDownload =
        new("https://go.microsoft.com/fwlink/p/?LinkId=2124703");

    public WebViewRuntimeMissingForm()
    {
        Text = "Портал Аврора";
        Icon = LauncherIcon.Load();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Layout is given in 96 DPI units and scaled by DPI, so the pixel bounds below grow on
        // high-DPI screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 200);
        Font = new Font("Segoe UI", 10F);

        Label message = new()
        {
            AutoSize = false,
            Bounds = new Rectangle(20, 20, 480, 110),
            Text = "Для окна лаунчера нужен компонент Microsoft Edge WebView2 Runtime, "
                + "а на этом компьютере его нет.\n\n"
                + "Установите его с сайта Microsoft (это бесплатно и займёт пару минут), "
                + "затем запустите NordeDor.exe снова.",
        };
        Button download = new()
        {
            Bounds = new Rectangle(250, 145, 160, 34),
            Text = "Открыть страницу",
        };
        download.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the address in the default browser, and the
            // dialog then closes.
            Process.Start(new ProcessStartInfo(RuntimeDownload.AbsoluteUri) { UseShellExecute = true });
            Close();
        };
        Button close = new()
        {
            Bounds = new Rectangle(420, 145, 80, 34),
            Text = "Закрыть",
            DialogResult = DialogResult.Cancel,
        };
        // Escape triggers the close button, whose Cancel result closes the dialog, and Enter
        // triggers the download button.
        CancelButton = close;
        AcceptButton = download;

        Controls.AddRange([message, download, close]);
    }

    /// <summary>True when a WebView2 Runtime can host the launcher UI on this machine.</summary>
    public static bool RuntimeInstalled()
    {
        try
        {
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }
}
