namespace OBRANOR.Launcher.Application;

/// <summary>Where a game run stands, as the launcher window shows it.</summary>
public enum LauncherStage
{
    /// <summary>No game run has started yet.</summary>
    Ready,

    /// <summary>The client folder is being checked.</summary>
    CheckingClient,

    /// <summary>The client's configuration is being prepared for the launch.</summary>
    PreparingConfiguration,

    /// <summary>The client process is being started.</summary>
    StartingClient,

    /// <summary>The game runs.</summary>
    GameRunning,

    /// <summary>The game has ended, its crash reported if it crashed.</summary>
    GameExited,

    /// <summary>The game crashed and its crash is being reported.</summary>
    ReportingCrash,

    /// <summary>The run was cancelled.</summary>
    Cancelled,

    /// <summary>The run failed.</summary>
    Failed
}
