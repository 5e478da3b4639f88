namespace OBRANOR.Launcher.Windows.Shell;

/// <summary>The outcome of parsing one inbound message.</summary>
/// <param name="Intent">The typed user intent when the message decoded; null for a rejected message.</param>
/// <param name="Rejection">The stable rejection reason for a rejected message; null for an accepted one.</param>
/// <param name="Type">The declared message type when the message carried a known one; null otherwise.</param>
internal sealed record LauncherUiInboundResult(
    LauncherUiIntent? Intent,
    LauncherUiRejection? Rejection,
    string? Type)
{
    /// <summary>Wraps an accepted user intent.</summary>
    public static LauncherUiInboundResult Accepted(LauncherUiIntent intent)
    {
        // Type is left null on acceptance; it is reported only for rejections.
        return new LauncherUiInboundResult(Intent: intent, Rejection: null, Type: null);
    }

    /// <summary>Wraps a rejection, carrying the message type when one was decodable.</summary>
    public static LauncherUiInboundResult Rejected(LauncherUiRejection rejection, string? type = null)
    {
        // Type is passed only once a known schema was matched, so foreign, malformed and
        // unknown-type rejections carry null.
        return new LauncherUiInboundResult(Intent: null, Rejection: rejection, Type: type);
    }
}
