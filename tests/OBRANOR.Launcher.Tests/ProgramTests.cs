using System.Diagnostics;

namespace OBRANOR.Launcher.Tests;

/// <summary>Runs the built R2.Launcher as a child process, so its console output is its own.</summary>
[Collection(ChildProcesses.Name)]
public sealed class ProgramTests
{
    [Theory]
    [InlineData("--client-directory client", "The R2 launcher requires Windows.")]
    [InlineData("", "Usage: R2.Launcher --client-directory PATH")]
    [InlineData("manifest --directory release", "Usage: R2.Launcher manifest --directory PATH")]
    public async Task LauncherRunEndsWithItsMessageAndExitCodeOne(string arguments, string expectedError)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Directory.CreateTempSubdirectory("r2-program-").FullName
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "R2.Launcher.dll"));
        foreach (string argument in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            start.ArgumentList.Add(argument);

        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        string error = await process.StandardError.ReadToEndAsync();
        await output;
        await process.WaitForExitAsync();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains(expectedError, error);
    }
}

/// <summary>Tests that start processes run one at a time, so no fork holds a freshly written script open.</summary>
[CollectionDefinition(Name)]
public sealed class ChildProcesses
{
    public const string Name = "child processes";
}
