using System.Net;
using System.Net.Http.Headers;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Transport;

namespace OBRANOR.Launcher.Updates;

/// <summary>
/// Reads a signed release and its files over HTTP, below the client's base address. Network
/// faults surface as <see cref="UpdateTransportException"/>.
/// </summary>
public sealed class HttpUpdateSource : IClientUpdateSource
{
    private readonly HttpClient _httpClient;
    private readonly string _manifestFileName;
    private readonly SignedReleaseEnvelope _verifier;
    private readonly TimeSpan _timeout;

    /// <summary>Initializes a source.</summary>
    /// <param name="httpClient">A client whose base address is the folder the release is published in.</param>
    /// <param name="manifestFileName">The signed envelope's name below the base address.</param>
    /// <param name="verifier">Verifies the envelope.</param>
    /// <param name="timeout">
    /// The limit for reading the envelope, for a file's response to start, and for each read of a
    /// file's bytes.
    /// </param>
    public HttpUpdateSource(HttpClient httpClient, string manifestFileName, SignedReleaseEnvelope verifier,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestFileName);
        ArgumentNullException.ThrowIfNull(verifier);
        if (timeout <= TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "The timeout must be positive.");
        HttpTransportSecurity.ValidateBaseAddress(httpClient.BaseAddress, "Update source");
        _httpClient = httpClient;
        _manifestFileName = manifestFileName;
        _verifier = verifier;
        _timeout = timeout;
    }

    /// <inheritdoc />
    /// <exception cref="UpdateTransportException">The envelope could not be fetched in time.</exception>
    /// <exception cref="InvalidDataException">The envelope does not verify.</exception>
    public async Task<SignedUpdateRelease> ReadReleaseAsync(CancellationToken cancellationToken)
    {
        string envelopeJson;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(_timeout);
            try
            {
                using HttpResponseMessage response = await _httpClient
                    .GetAsync(_manifestFileName, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
                RequireStatus(response, HttpStatusCode.OK, _manifestFileName);
                envelopeJson = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsNetworkFault(exception, cancellationToken))
            {
                throw new UpdateTransportException($"The release '{_manifestFileName}' could not be fetched.", exception);
            }
        }

        return _verifier.Verify(envelopeJson);
    }

    /// <inheritdoc />
    /// <exception cref="UpdateTransportException">
    /// The file could not be fetched, or the server ignored the byte offset.
    /// </exception>
    public async Task<Stream> OpenFileAsync(string releaseId, string relativePath, long offset,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseId);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        string path = ClientFileChecksum.NormalizeRelativePath(relativePath);
        string address = string.Join('/', path.Split('/').Prepend(releaseId).Select(Uri.EscapeDataString));
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        if (offset > 0)
            request.Headers.Range = new RangeHeaderValue(offset, null);

        HttpResponseMessage? response = null;
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(_timeout);
                response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
                // A server that ignores the range answers 200 with the whole file, which must not
                // be appended to the bytes already held.
                RequireStatus(response, offset > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK, path);
                if (offset > 0 && response.Content.Headers.ContentRange?.From != offset)
                    throw new UpdateTransportException($"The update server answered '{path}' from another byte offset.");
                Stream body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                return new ResponseStream(response, body, _timeout, path);
            }
        }
        catch (Exception exception)
        {
            response?.Dispose();
            if (IsNetworkFault(exception, cancellationToken))
                throw new UpdateTransportException($"'{path}' could not be fetched.", exception);
            throw;
        }
    }

    private static void RequireStatus(HttpResponseMessage response, HttpStatusCode expected, string path)
    {
        if (response.StatusCode != expected)
        {
            throw new UpdateTransportException(
                $"The update server answered '{path}' with HTTP {(int)response.StatusCode} instead of {(int)expected}.");
        }
    }

    /// <summary>A timeout counts as a network fault; the caller's own cancel does not.</summary>
    private static bool IsNetworkFault(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or HttpIOException
        || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// A file's bytes, read within the timeout each; disposing it ends the response.
    /// </summary>
    private sealed class ResponseStream(HttpResponseMessage response, Stream body, TimeSpan timeout, string path)
        : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readTimeout.CancelAfter(timeout);
            try
            {
                return await body.ReadAsync(buffer, readTimeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsNetworkFault(exception, cancellationToken))
            {
                throw new UpdateTransportException($"'{path}' broke off while downloading.", exception);
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                body.Dispose();
                response.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
