using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public class ProgressMessageHandler : DelegatingHandler
{
    public event EventHandler<HttpProgressEventArgs> HttpSendProgress;

    public ProgressMessageHandler(HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (HttpSendProgress != null && request.Content != null)
        {
            // Only wraps a body when someone is subscribed, so requests with no listeners or no
            // body are sent unchanged. The handler list is captured at this moment; subscribers
            // added later are not called for this request.
            request.Content = new ProgressContent(request.Content, HttpSendProgress);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}

public class HttpProgressEventArgs : EventArgs
{
    public long BytesTransferred { get; set; }
    public long? TotalBytes { get; set; }
}

public class ProgressContent : HttpContent
{
    private readonly HttpContent _originalContent;
    private readonly EventHandler<HttpProgressEventArgs> _progressHandler;

    public ProgressContent(HttpContent content, EventHandler<HttpProgressEventArgs> progressHandler)
    {
        _originalContent = content ?? throw new ArgumentNullException(nameof(content));
        _progressHandler = progressHandler ?? throw new ArgumentNullException(nameof(progressHandler));

        // Headers are copied so the wrapper still sends the original Content-Type, Content-Length
        // and other content headers.
        foreach (var header in _originalContent.Headers)
        {
            Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        const int bufferSize = 4096;
        byte[] buffer = new byte[bufferSize];
        long uploaded = 0;

        using (var originalStream = await _originalContent.ReadAsStreamAsync())
        {
            // A stream that can't seek can't tell its length: the total is then left unknown.
            long? size = originalStream.CanSeek ? originalStream.Length : (long?)null;

            while (true)
            {
                var read = await originalStream.ReadAsync(buffer, 0, buffer.Length);
                if (read <= 0) break;

                uploaded += read;
                await stream.WriteAsync(buffer, 0, read);

                // Raised after each write, so BytesTransferred counts bytes already handed on;
                // with a 10000-byte body it reports 4096, 8192, then 10000.
                _progressHandler(this, new HttpProgressEventArgs { BytesTransferred = uploaded, TotalBytes = size });
            }
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // With no Content-Length, -1 returns false and the length is left unknown.
        length = _originalContent.Headers.ContentLength ?? -1;
        return length != -1;
    }
}
