/*
 * Runs a Windows console launcher with two modes. When the first argument is exactly "manifest",
 * it hashes a client directory into a JSON manifest file. Otherwise it parses launch options,
 * opens a diagnostic log, requires an elevated administrator token, starts the client and waits
 * for it to exit. Both modes return 0 on success and 1 on any failure they catch, printing the
 * message to standard error and, for argument errors, a usage line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Threading.Tasks;
using OBRANOR.Launcher.Configuration;
using OBRANOR.Launcher.Diagnostics;
using OBRANOR.Launcher.Display;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Settings;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The match is ordinal and case-sensitive. args[1..] passes the remaining arguments, which
        // is an empty array when "manifest" is the only argument.
        if (args.Length > 0 && string.Equals(args[0], "manifest", StringComparison.Ordinal))
            return await RunManifestAsync(args[1..]);

        // Declared outside the try so the catch and finally blocks can reach it. It stays null
        // when Parse throws, which is why every later use goes through ?. and parse errors reach
        // only the console.
        FileLauncherDiagnostics? diagnostics = null;
        try
        {
            LauncherCommandLine command = LauncherCommandLine.Parse(args);
            diagnostics = FileLauncherDiagnostics.Create(LauncherDiagnosticPaths.LogDirectory);
            Console.WriteLine("Diagnostic log: " + diagnostics.LogPath);
            diagnostics.Write("Launcher started.");
            // Elevation is checked after the log exists, so a refusal is recorded in the log file
            // as well as on the console.
            EnsureElevated();
            diagnostics.Write("Launcher elevation verified.");
            // The await using disposes the process lifetime when the try block ends, which happens
            // before the finally block disposes the diagnostics log.
            await using IClientProcessLifetime? process = await new NordeDorLauncher(
                    new NordeDorClientValidator(),
                    new ClientProcessStarter(diagnostics, LauncherDiagnosticPaths.DumpDirectory),
                    diagnostics,
                    new DirectoryInfo(AppContext.BaseDirectory),
                    new ClientDisplayProvisioner(AppContext.BaseDirectory),
                    command.UiScalePercent,
                    InstalledVideoCard.DetectWrappedName)
                .LaunchAsync(
                    command.ClientDirectory,
                    command.ServerHost,
                    command.LoginPort,
                    new GameDisplaySettings(
                        ClientCanvas.Choose(PrimaryDisplay.QueryCurrent()),
                        BorderlessFullscreen: true),
                    ClientSignIn.InClientDialog);

            Console.WriteLine($"R2 client started (PID {process.ProcessId}); sign in inside the game window.");
            Console.WriteLine("Keep this launcher window open while playing.");
            // The launcher stays open until the client exits. Main returns 0 once this wait
            // completes and does not use any exit status from the client.
            await process.WaitForExitAsync();
            return 0;
        }
        catch (ArgumentException exception)
        {
            // Subclasses such as ArgumentNullException and ArgumentOutOfRangeException also land
            // here, so they print the usage line too.
            diagnostics?.Write($"Launcher failed ({exception.GetType().Name}): {exception.Message}");
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine("Usage: R2.Launcher --client-directory PATH [--server-host HOST] [--login-port PORT] [--ui-scale 100|150|200|300]");
            return 1;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or
            IOException or
            InvalidDataException or
            InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            diagnostics?.Write($"Launcher failed ({exception.GetType().Name}): {exception.Message}");
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        catch (Exception exception)
        {
            // Anything not matched above, including the PlatformNotSupportedException from
            // EnsureElevated, is logged with its full ToString text and stack trace. The console
            // shows only the type and message.
            diagnostics?.Write(
                $"Unexpected launcher failure ({exception.GetType().Name}): {exception}");
            Console.Error.WriteLine(
                $"Unexpected launcher failure: {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        finally
        {
            diagnostics?.Dispose();
        }
    }

    internal static async Task<int> RunManifestAsync(string[] arguments)
    {
        try
        {
            ClientManifestCommandLine command = ClientManifestCommandLine.Parse(arguments);
            ClientManifest manifest = await ClientManifest.CreateAsync(
                command.ReleaseId,
                command.Revision,
                command.Version,
                command.Directory,
                new Progress<ClientIntegrityProgress>(progress =>
                {
                    // Prints every 500th file and the final one. With 1234 files, output appears
                    // at 500, 1000 and 1234. A report of 0 completed files also prints, because 0
                    // % 500 is 0.
                    if (progress.CompletedFiles % 500 == 0 ||
                        progress.CompletedFiles == progress.TotalFiles)
                    {
                        Console.WriteLine(string.Create(
                            CultureInfo.InvariantCulture,
                            $"Hashed {progress.CompletedFiles}/{progress.TotalFiles} files."));
                    }
                }));
            // The manifest is written only after hashing finishes. An existing file at the output
            // path is overwritten.
            await File.WriteAllTextAsync(command.OutputPath, manifest.ToJson());
            Console.WriteLine(string.Create(
                CultureInfo.InvariantCulture,
                $"Manifest {manifest.Version}: {manifest.Files.Count} files, {manifest.TotalByteLength} bytes -> {command.OutputPath}"));
            return 0;
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine("Usage: R2.Launcher manifest --directory PATH --release-id ID --revision NUMBER --version VERSION --output FILE");
            return 1;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException)
        {
            // Exceptions of other types are not caught here and propagate out of RunManifestAsync.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    internal static void EnsureElevated()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The R2 launcher requires Windows.");

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new(identity);
        // Under UAC, an administrator account running without elevation has a filtered token that
        // fails this check, so the launcher must be started elevated.
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new InvalidOperationException(
                "The launcher must run elevated. Open build/local-launcher/NordeDor.exe.");
        }
    }
}
