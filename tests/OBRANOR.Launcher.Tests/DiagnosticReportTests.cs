/*
 * Tests the launcher's report path end to end. ReportAsync wires a fresh file log, a
 * DiagnosticReportBuilder and a CrashReportUploader over an HttpClient whose FakeHttpHandler
 * captures or answers each request, then runs LauncherReportService. Each test first puts a login,
 * token and expiry into CrashReportAuthorizationCache, so one test's cached authorization would be
 * read by another if they overlapped. The first test checks the upload's headers and zip contents;
 * the second checks that an unsent report is kept as a zip on disk.
 */
using System.IO.Compression;
using System.Net;
using OBRANOR.Launcher.Diagnostics;

namespace OBRANOR.Launcher.Tests;

/// <summary>One class, so the tests that set the process-wide authorization run one at a time.</summary>
public sealed class DiagnosticReportTests
{
    [Fact]
    public async Task CrashReportIsBundledAndUploadedWithTheCachedAuthorization()
    {
        CrashReportAuthorizationCache.Set("tester", "token-1", DateTimeOffset.UtcNow.AddHours(1));
        string dump = Path.Combine(Directory.CreateTempSubdirectory("r2-dump-").FullName, "client.dmp");
        await File.WriteAllTextAsync(dump, "dump bytes");
        string? sent = null;
        byte[] body = [];
        // Joins method, URI, bearer token, login header and content type into one line, so a
        // single equality check below covers all of them, and keeps the uploaded body so the zip
        // can be opened afterwards.
        var handler = new FakeHttpHandler(async request =>
        {
            sent = $"{request.Method} {request.RequestUri} {request.Headers.Authorization} "
                + $"{string.Join(",", request.Headers.GetValues("X-R2-Login"))} {request.Content!.Headers.ContentType}";
            body = await request.Content.ReadAsByteArrayAsync();
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        });

        (LauncherReportResult result, string logPath) = await ReportAsync(handler,
            DiagnosticReportRequest.ForCrash(new ClientCrash(3, "R2Client", dump, DateTimeOffset.UtcNow)));

        Assert.Equal(new LauncherReportResult(true, null), result);
        Assert.Equal("POST http://localhost/api/launcher/crash-reports Bearer token-1 tester application/zip", sent);
        using var archive = new ZipArchive(new MemoryStream(body));
        // The bundle holds the launcher's current log under logs/, found by the log file name that
        // ReportAsync returns.
        Assert.Contains("logs/" + Path.GetFileName(logPath), archive.Entries.Select(entry => entry.FullName));
        // The dump keeps its file name under dumps/ and its bytes unchanged.
        using (var dumpEntry = new StreamReader(archive.GetEntry("dumps/client.dmp")!.Open()))
            Assert.Equal("dump bytes", await dumpEntry.ReadToEndAsync());
        using (var description = new StreamReader(archive.GetEntry("report.txt")!.Open()))
            Assert.Contains("Kind: client crash", await description.ReadToEndAsync());
    }

    /// <summary>
    /// Two ways a report stays unsent: with an expired authorization no request is made at all (0
    /// requests), and with a valid one the server's 401 refuses it (1 request); either way
    /// KeptBundlePath names a readable zip that still holds report.txt.
    /// </summary>
    [Theory]
    [InlineData(false, HttpStatusCode.OK)]
    [InlineData(true, HttpStatusCode.Unauthorized)]
    public async Task ReportThatCannotBeSentIsKeptOnDisk(bool authorized, HttpStatusCode answer)
    {
        // An authorization past its expiry counts as none.
        CrashReportAuthorizationCache.Set("tester", "token-1",
            DateTimeOffset.UtcNow.AddMinutes(authorized ? 5 : -1));
        int requests = 0;
        var handler = new FakeHttpHandler(_ =>
        {
            requests++;
            return Task.FromResult(new HttpResponseMessage(answer));
        });

        (LauncherReportResult result, _) = await ReportAsync(handler, DiagnosticReportRequest.User);

        Assert.False(result.Uploaded);
        Assert.Equal(authorized ? 1 : 0, requests);
        using ZipArchive kept = ZipFile.OpenRead(result.KeptBundlePath!);
        Assert.NotNull(kept.GetEntry("report.txt"));
    }

    /// <summary>Reports the way the Windows launcher's report service does, into a fresh log.</summary>
    private static async Task<(LauncherReportResult Result, string LogPath)> ReportAsync(
        HttpMessageHandler handler, DiagnosticReportRequest request)
    {
        // One diagnostics object is shared by the builder, the uploader and the service, so the
        // log they write is the one the bundle carries.
        using var diagnostics = FileLauncherDiagnostics.Create(LauncherDiagnosticPaths.LogDirectory);
        // The base address ends in a slash so relative request paths are appended after /api/
        // instead of replacing its last segment.
        using var httpClient = new HttpClient(handler) { BaseAddress = new Uri("http://localhost/api/") };
        var service = new LauncherReportService(new DiagnosticReportBuilder(diagnostics),
            new CrashReportUploader(httpClient, diagnostics), diagnostics);
        return (await service.ReportAsync(request, CancellationToken.None), diagnostics.LogPath);
    }
}
