// Stand-in for the ASP.NET Core HTTP abstractions (Microsoft.AspNetCore.Http has no net48 form with minimal hosting):
// an HttpContext over System.Net.HttpListener with the request/response members the LAN API calls.
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Microsoft.AspNetCore.Http
{
    public delegate Task RequestDelegate(HttpContext context);

    public sealed class HttpContext : IDisposable
    {
        private readonly CancellationTokenSource _aborted;

        internal HttpContext(HttpListenerContext context, CancellationToken stopping)
        {
            _aborted = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            Request = new HttpRequest(context.Request);
            Response = new HttpResponse(context, _aborted);
        }

        public HttpRequest Request { get; }
        public HttpResponse Response { get; }
        public CancellationToken RequestAborted => _aborted.Token;

        public void Dispose() => _aborted.Dispose();
    }

    public sealed class HttpRequest
    {
        internal HttpRequest(HttpListenerRequest request)
        {
            Method = request.HttpMethod;
            Path = request.Url.AbsolutePath;
            Headers = new HeaderDictionary(request.Headers);
            Query = new QueryCollection(request.QueryString);
            Body = request.InputStream;
        }

        public string Method { get; }
        public string Path { get; }
        public HeaderDictionary Headers { get; }
        public QueryCollection Query { get; }
        public Stream Body { get; }
    }

    /// <summary>Header access by name; a missing header reads as an empty string.</summary>
    public sealed class HeaderDictionary
    {
        internal HeaderDictionary(NameValueCollection values) => Values = values;
        internal NameValueCollection Values { get; }

        public string this[string name]
        {
            get => Values[name] ?? string.Empty;
            set => Values[name] = value;
        }

        public string AccessControlAllowOrigin { get => this["Access-Control-Allow-Origin"]; set => this["Access-Control-Allow-Origin"] = value; }
        public string AccessControlAllowMethods { get => this["Access-Control-Allow-Methods"]; set => this["Access-Control-Allow-Methods"] = value; }
        public string AccessControlAllowHeaders { get => this["Access-Control-Allow-Headers"]; set => this["Access-Control-Allow-Headers"] = value; }
        public string CacheControl { get => this["Cache-Control"]; set => this["Cache-Control"] = value; }
        public string Connection { get => this["Connection"]; set => this["Connection"] = value; }
    }

    public sealed class QueryCollection
    {
        private readonly NameValueCollection _values;
        internal QueryCollection(NameValueCollection values) => _values = values;
        public string this[string key] => _values[key] ?? string.Empty;
    }

    /// <summary>
    /// The body is buffered and sent with its length when the handler ends; a flush sends the headers at once and
    /// streams the rest chunked (server-sent events). A failed write cancels RequestAborted and throws IOException.
    /// </summary>
    public sealed class HttpResponse
    {
        private readonly HttpListenerContext _context;
        private readonly CancellationTokenSource _aborted;
        private readonly MemoryStream _buffer = new();

        internal HttpResponse(HttpListenerContext context, CancellationTokenSource aborted)
        {
            _context = context;
            _aborted = aborted;
            Body = new ResponseStream(this);
        }

        public int StatusCode { get; set; } = 200;
        public string? ContentType { get; set; }
        public HeaderDictionary Headers { get; } = new(new NameValueCollection());
        public Stream Body { get; }
        public bool HasStarted { get; private set; }

        public Task WriteAsync(string text, CancellationToken cancellationToken = default)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }

        private void SendHeaders(bool chunked)
        {
            var response = _context.Response;
            response.StatusCode = StatusCode;
            if (ContentType != null) response.ContentType = ContentType;
            foreach (string name in Headers.Values)
            {
                if (string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase))
                    response.KeepAlive = !string.Equals(Headers[name], "close", StringComparison.OrdinalIgnoreCase);
                else
                    response.Headers[name] = Headers[name];
            }

            if (chunked && _context.Request.ProtocolVersion >= HttpVersion.Version11) response.SendChunked = true;
            else if (!chunked) response.ContentLength64 = _buffer.Length;
            HasStarted = true;
        }

        private void Send(Action<Stream> write)
        {
            try
            {
                write(_context.Response.OutputStream);
            }
            catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
            {
                _aborted.Cancel();
                throw new IOException("The client closed the connection.", ex);
            }
            catch (IOException)
            {
                _aborted.Cancel();
                throw;
            }
        }

        internal void Write(byte[] data, int offset, int count)
        {
            if (HasStarted) Send(s => s.Write(data, offset, count));
            else _buffer.Write(data, offset, count);
        }

        internal void Flush()
        {
            if (!HasStarted)
            {
                SendHeaders(chunked: true);
                Send(s => _buffer.WriteTo(s));
            }
            Send(s => s.Flush());
        }

        /// <summary>Ends the response once the pipeline has run.</summary>
        internal void Complete()
        {
            try
            {
                if (!HasStarted)
                {
                    SendHeaders(chunked: false);
                    Send(s => _buffer.WriteTo(s));
                }
                _context.Response.Close();
            }
            catch (Exception)
            {
                _context.Response.Abort();
            }
        }

        private sealed class ResponseStream(HttpResponse response) : Stream
        {
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => response.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => response.Write(buffer, offset, count);
        }
    }
}
