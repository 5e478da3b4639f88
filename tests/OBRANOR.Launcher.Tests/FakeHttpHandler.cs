namespace OBRANOR.Launcher.Tests;

/// <summary>Answers every request of an HttpClient with the test's own function.</summary>
internal sealed class FakeHttpHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken) => answer(request);
}
