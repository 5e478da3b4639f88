using OBRANOR.Launcher.NordeDor;
using OBRANOR.Launcher.Processes;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Application;

/// <summary>Prepares the client and starts it for one game run.</summary>
public interface ILauncherGameLaunchService
{
    /// <summary>Checks and prepares the client folder, then starts the client.</summary>
    /// <param name="clientDirectory">The client folder.</param>
    /// <param name="display">The display the game runs with.</param>
    /// <param name="signIn">How the client enters the game.</param>
    /// <param name="reportStage">Told each stage the launch reaches; may be called on any thread.</param>
    /// <param name="cancellationToken">Cancels the launch.</param>
    /// <returns>The started client, which the caller disposes.</returns>
    Task<IClientProcessLifetime> LaunchAsync(
        string clientDirectory,
        GameDisplaySettings display,
        ClientSignIn signIn,
        Action<LauncherStage> reportStage,
        CancellationToken cancellationToken);
}
