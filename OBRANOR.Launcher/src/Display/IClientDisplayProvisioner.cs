namespace OBRANOR.Launcher.Display;

/// <summary>Prepares a client's interface for a ui-scale before it starts.</summary>
public interface IClientDisplayProvisioner
{
    /// <summary>Puts the scale's layout into the client, unless it is there already.</summary>
    /// <param name="clientDirectory">The client folder.</param>
    /// <param name="uiScalePercent">The ui-scale in percent.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task<ClientDisplayProvisionResult> ProvisionAsync(string clientDirectory, int uiScalePercent,
        CancellationToken cancellationToken);
}
