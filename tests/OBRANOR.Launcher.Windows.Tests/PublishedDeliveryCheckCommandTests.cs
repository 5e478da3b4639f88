/*
 * Checks the argument parser for the published delivery check. A full command line yields both
 * expected releases and the evidence path. Empty, wrongly cased, incomplete, repeated, unknown or
 * malformed arguments must throw ArgumentException.
 */
namespace OBRANOR.Launcher.Windows.Tests;

public sealed class PublishedDeliveryCheckCommandTests
{
    private const string Valid = "published-delivery-check --expected-client-release-id c-4 --expected-client-revision 4 "
        + "--expected-launcher-release-id l-2 --expected-launcher-revision 2 --evidence out/evidence.json";

    [Fact]
    public void TheGateNamesBothReleasesAndTheEvidenceFile()
    {
        var command = PublishedDeliveryCheckCommand.Parse(Valid.Split(' '));

        // The evidence path comes back as a full path resolved against the current directory, so
        // the expected value is built with Path.GetFullPath too.
        Assert.Equal(new PublishedDeliveryCheckCommand("c-4", 4, "l-2", 2, Path.GetFullPath("out/evidence.json")), command);
    }

    /// <summary>
    /// Refused cases: no arguments, the command name in other letter case, an evidence option with
    /// no value, a repeated evidence option, an unknown option, a missing evidence option, revision
    /// 0, a revision with a plus sign, and a revision that is not a number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Published-Delivery-Check")]
    [InlineData(Valid + " --evidence")]
    [InlineData(Valid + " --evidence again.json")]
    [InlineData(Valid + " --verbose yes")]
    [InlineData("published-delivery-check --expected-client-release-id c-4 --expected-client-revision 4 --expected-launcher-release-id l-2 --expected-launcher-revision 2")]
    [InlineData("published-delivery-check --expected-client-release-id c-4 --expected-client-revision 0 --expected-launcher-release-id l-2 --expected-launcher-revision 2 --evidence e.json")]
    [InlineData("published-delivery-check --expected-client-release-id c-4 --expected-client-revision +4 --expected-launcher-release-id l-2 --expected-launcher-revision 2 --evidence e.json")]
    [InlineData("published-delivery-check --expected-client-release-id c-4 --expected-client-revision 4 --expected-launcher-release-id l-2 --expected-launcher-revision two --evidence e.json")]
    public void AnIncompleteOrUnknownGateIsRefused(string arguments)
    {
        // Splitting an empty string yields one empty argument, so the empty case passes an empty
        // array instead.
        string[] split = arguments.Length == 0 ? [] : arguments.Split(' ');

        Assert.Throws<ArgumentException>(() => PublishedDeliveryCheckCommand.Parse(split));
    }
}
