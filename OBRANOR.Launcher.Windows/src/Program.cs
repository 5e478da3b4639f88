/*
 * Starts the program. When the first argument names the delivery-check command, it runs that check
 * synchronously and returns 0, or returns 1 with a message for the listed failure types. Otherwise
 * it starts the Windows Forms launcher UI and logs the start and the stop to a diagnostics file.
 * When the WebView2 Runtime is absent, it shows a runtime-missing window instead and returns 1.
 */
using Microsoft.Web.WebView2.Core;
using OBRANOR.Launcher.Application;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Settings;
using OBRANOR.Launcher.Status;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Io;
using OBRANOR.Launcher.Transport;
using OBRANOR.Launcher.Updates;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace OBRANOR.Launcher.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] arguments)
    {
        if (arguments.Length > 0
            && string.Equals(arguments[0], PublishedDeliveryCheckCommand.Name, StringComparison.Ordinal))
        {
            try
            {
                // GetResult blocks the STA main thread and rethrows the original exception rather
                // than an AggregateException, so the filter below can match on type. Other
                // exception types escape Main.
                PublishedDeliveryCheck.RunAsync(
                        PublishedDeliveryCheckCommand.Parse(arguments),
                        CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                Console.WriteLine("Published launcher delivery check passed.");
                return 0;
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidDataException or InvalidOperationException
                    or HttpRequestException or IOException)
            {
                Console.Error.WriteLine($"Published launcher delivery check failed: {exception.Message}");
                return 1;
            }
        }

        ApplicationConfiguration.Initialize();
        var gameLaunch = new NordeDorGameLaunchService();
        var reportService = new WindowsLauncherReportService();
        var controller = new LauncherController(gameLaunch, reportService);
        // Disposed when Main returns, after the finally block writes the stop line.
        using var launcherDiagnostics = FileLauncherDiagnostics.Create(LauncherDiagnosticPaths.LogDirectory);
        launcherDiagnostics.Write("Launcher UI started.");
        if (!WebViewRuntimeMissingForm.RuntimeInstalled())
        {
            launcherDiagnostics.Write("WebView2 Runtime is not installed.");
            System.Windows.Forms.Application.Run(new WebViewRuntimeMissingForm());
            return 1;
        }

        try
        {
            // The form gets a factory rather than a client, so it can create API clients when it
            // needs them.
            System.Windows.Forms.Application.Run(new LauncherForm(
                controller,
                new LauncherSettingsStore(LauncherPaths.SettingsPath),
                DefaultClientDirectory.Find(),
                reportService,
                launcherDiagnostics,
                () => LauncherHttpTransport.CreateApiClient(TimeSpan.FromSeconds(10), 4096)));
        }
        finally
        {
            // Runs even when the form throws, so the log records the stop before the exception
            // leaves Main.
            launcherDiagnostics.Write("Launcher UI stopped.");
        }

        return 0;
    }
}
