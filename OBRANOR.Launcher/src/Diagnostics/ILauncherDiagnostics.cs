namespace OBRANOR.Launcher.Diagnostics;

/// <summary>The stages of a launch that are recorded and shown.</summary>
public enum LauncherDiagnosticStage
{
    /// <summary>The client folder is being prepared for the launch.</summary>
    Preparing,

    /// <summary>The running client is being watched for a crash.</summary>
    Watching,

    /// <summary>The client folder is being checked.</summary>
    Verifying,

    /// <summary>The client process is being started.</summary>
    Starting,

    /// <summary>The client process runs.</summary>
    Running
}

/// <summary>Where the launcher records what it does.</summary>
public interface ILauncherDiagnostics
{
    /// <summary>Records one line.</summary>
    /// <param name="message">The line, free of secrets.</param>
    void Write(string message);

    /// <summary>Records that a launch reached a stage.</summary>
    /// <param name="stage">The stage reached.</param>
    void ReportStage(LauncherDiagnosticStage stage);
}
