namespace OBRANOR.Launcher.Display;

/// <summary>What the provisioner did, named rather than returned as a bare tuple.</summary>
/// <param name="UiScalePercent">The UI scale applied, in percent.</param>
/// <param name="Converted">Whether the text conversion was applied.</param>
/// <param name="ExecutableSha256">SHA-256 of the resulting executable.</param>
public sealed record ClientDisplayProvisionResult(
    int UiScalePercent,
    bool Converted,
    string ExecutableSha256);
