/*
 * Checks LauncherUiInbound.Parse, which takes a page message and its source address and yields
 * either an intent or a rejection reason. One table lists every accepted message type with the
 * exact intent record it must produce. The other table lists refused messages with the reason and,
 * where parsing got as far as a known type, that type's name. Intents are compared with
 * Assert.Equal, so the intent types need value equality for these checks to pass.
 */
using OBRANOR.Launcher.Windows.Shell;

namespace OBRANOR.Launcher.Windows.Tests;

public sealed class LauncherUiInboundTests
{
    /// <summary>
    /// Every accepted message is parsed as if sent from the start page. The refusals show that a
    /// different scheme or host is rejected before the message is read.
    /// </summary>
    private static readonly string Page = LauncherUiOrigin.StartPage.AbsoluteUri;

    /// <summary>
    /// Twenty entries, one per message type. Messages without data carry an empty payload object
    /// and map to a Command of their kind.
    /// </summary>
    public static TheoryData<string, object> EveryMessageType => new()
    {
        { """{"type":"ui-ready","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.UiReady) },
        { """{"type":"sign-in","payload":{"login":"nord","password":"pw","remember":true}}""", new LauncherUiIntent.SignIn("nord", "pw", true) },
        { """{"type":"remember-changed","payload":{"remember":false}}""", new LauncherUiIntent.RememberChanged(false) },
        { """{"type":"sign-out","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.SignOut) },
        { """{"type":"play","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.Play) },
        { """{"type":"verify","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.Verify) },
        { """{"type":"update","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.Update) },
        { """{"type":"report","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.Report) },
        { """{"type":"browse-client-directory","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.BrowseClientDirectory) },
        { """{"type":"open-link","payload":{"link":"wiki"}}""", new LauncherUiIntent.OpenLink(LauncherUiLink.Wiki) },
        { """{"type":"window-drag","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.WindowDrag) },
        { """{"type":"window-minimize","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.WindowMinimize) },
        { """{"type":"window-close","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.WindowClose) },
        { """{"type":"show-screen","payload":{"screen":"recovery"}}""", new LauncherUiIntent.ShowScreen(LauncherUiAccountScreen.Recovery) },
        { """{"type":"register","payload":{"login":"nord","email":"n@example.org","password":"pw"}}""", new LauncherUiIntent.Register("nord", "n@example.org", "pw") },
        { """{"type":"register-confirm","payload":{"code":"123456"}}""", new LauncherUiIntent.ConfirmRegistration("123456") },
        { """{"type":"register-resend","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.ResendRegistrationCode) },
        { """{"type":"recovery","payload":{"email":"n@example.org"}}""", new LauncherUiIntent.StartRecovery("n@example.org") },
        { """{"type":"recovery-resend","payload":{}}""", new LauncherUiIntent.Command(LauncherUiIntentKind.ResendRecoveryCode) },
        { """{"type":"recovery-confirm","payload":{"code":"654321","password":"new"}}""", new LauncherUiIntent.CompleteRecovery("654321", "new") },
    };

    /// <summary>
    /// The reason depends on how far parsing gets. First is a foreign source. Next is a malformed
    /// shape: not JSON, a missing or non-object payload, an extra top-level property, or a message
    /// over the maximum length. Then comes an unknown type, matched case-sensitively. Last is a bad
    /// payload, which also reports the type: an unexpected property, a missing field, a wrong JSON
    /// kind, a login one over its limit, an unknown link or screen, or a code containing a letter.
    /// </summary>
    public static TheoryData<string, string, string, string?> Refusals => new()
    {
        { "https://launcher.r2.invalid.example/index.html", """{"type":"play","payload":{}}""", "ForeignSource", null },
        { "http://launcher.r2.invalid/index.html", """{"type":"play","payload":{}}""", "ForeignSource", null },
        { Page, "play", "Malformed", null },
        { Page, """{"type":"play"}""", "Malformed", null },
        { Page, """{"type":"play","payload":[]}""", "Malformed", null },
        { Page, """{"type":"play","payload":{},"extra":1}""", "Malformed", null },
        { Page, $$"""{"type":"play","payload":{},"pad":"{{new string('x', LauncherUiInbound.MaximumMessageLength)}}"}""", "Malformed", null },
        { Page, """{"type":"Play","payload":{}}""", "UnknownType", null },
        { Page, """{"type":"play","payload":{"now":true}}""", "InvalidPayload", "play" },
        { Page, """{"type":"sign-in","payload":{"login":"nord","password":"pw"}}""", "InvalidPayload", "sign-in" },
        { Page, """{"type":"remember-changed","payload":{"remember":"yes"}}""", "InvalidPayload", "remember-changed" },
        { Page, $$$"""{"type":"sign-in","payload":{"login":"{{{new string('n', LauncherUiInbound.MaximumLoginLength + 1)}}}","password":"pw","remember":false}}""", "InvalidPayload", "sign-in" },
        { Page, """{"type":"open-link","payload":{"link":"shop"}}""", "InvalidPayload", "open-link" },
        { Page, """{"type":"show-screen","payload":{"screen":"main"}}""", "InvalidPayload", "show-screen" },
        { Page, """{"type":"register-confirm","payload":{"code":"12a456"}}""", "InvalidPayload", "register-confirm" },
    };

    [Theory]
    [MemberData(nameof(EveryMessageType))]
    public void EveryMessageTypeOfThePageIsAcceptedWithItsPayload(string message, object expected)
    {
        LauncherUiInboundResult result = LauncherUiInbound.Parse(Page, message);

        // Success means no rejection and an intent equal by value to the table's record.
        Assert.Null(result.Rejection);
        Assert.Equal(expected, result.Intent);
    }

    [Theory]
    [MemberData(nameof(Refusals))]
    public void AMessageOutsideTheVocabularyIsRefusedWithItsReason(string source, string message, string reason, string? type)
    {
        LauncherUiInboundResult result = LauncherUiInbound.Parse(source, message);

        Assert.Null(result.Intent);
        // The rejection is compared by name. Type stays null when parsing never reached a known
        // type.
        Assert.Equal(reason, result.Rejection.ToString());
        Assert.Equal(type, result.Type);
    }
}
