using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace meHttpServer
{
    /// <summary>
    /// simple HTTP Class that passes incoming GET or POST requests to a
    /// handler and sends the handler's result back to the client
    ///
    /// set the Request handler and use the Start() method to begin listening
    /// </summary>
    public class HttpServer : IDisposable
    {
        /// <summary>
        /// lambda function handler function event handler
        /// Call handler function that can contain code to handle
        /// the incoming request and create/return an output response.
        /// 
        /// The method receives an HttpRequest object as a parameter
        /// and returns an HttpResponse.
        /// 
        /// return Value
        /// null: 404 output
        /// </summary>
        public Func<HttpRequest, HttpResponse>? Request;

        /// <summary>
        /// The currently active port for the server
        /// </summary>
        public int Port { get; private set; }
        TcpListener? listener;
        Thread? serverThread;

        public bool IsRunning { get; set; }

        /// <summary>
        /// Starts the web server. Starts in its own thread and
        /// listens for incoming connections. 
        /// 
        /// Set the Request handler to process incoming requests
        /// </summary>
        public int Start(IPAddress? ipAddress = null, int port = 0)
        {
            // Start blocks on this until the thread has bound the listener or failed, so Port is
            // current on return.
            AutoResetEvent serverStartedEvent = new AutoResetEvent(false);

            // A repeated call while the thread exists only returns the current Port.
            if (serverThread == null ) 
            {
                serverThread = new Thread(new ThreadStart(() =>
                {
                    IsRunning = true;

                    // create and start listener
                    try
                    {
                        // Port 0 lets the OS choose a free port; the bound port is read back
                        // below.
                        listener = new TcpListener(ipAddress ?? IPAddress.Loopback, port);
                        listener.Start();
                    }
                    catch (SocketException ex)
                    {
                        Trace.TraceWarning("HttpServer failed to start: " + ex.Message);
                        IsRunning = false;
                        listener = null;
                        serverThread = null;
                        // Signalled on failure too, otherwise Start would wait forever; Port keeps
                        // its previous value.
                        serverStartedEvent.Set();
                        return;
                    }
                    Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    serverStartedEvent.Set();

                    while (IsRunning)
                    {
                        TcpClient clientSocket;

                        try
                        {
                            // wait for new incoming connection and return the TCP Client
                            clientSocket = listener.AcceptTcpClient();
                        }
                        catch (SocketException)
                        {
                            // Stop() closes the listener, which makes AcceptTcpClient throw and
                            // ends this loop.
                            IsRunning = false;
                            continue;
                        }

                        // Each connection runs on the thread pool so accepting continues
                        // meanwhile.
                        ThreadPool.QueueUserWorkItem((clientObj) =>
                        {
                            var client = (TcpClient)clientObj;
                            HttpRequest? context = null;
                            try
                            {
                                using var stream = new BufferedStream(client.GetStream());
                                // Reader and writer buffer the same network stream separately;
                                // writes to BaseStream need a Flush first to keep order.
                                using var writer = new StreamWriter(new BufferedStream(client.GetStream()));

                                // read HTTP Request stream
                                context = ParseRequest(stream);
                                // No response is written; the finally block just closes the
                                // connection.
                                if (context.Url == null)
                                    return; // empty or malformed request line


                                // send to handler
                                var result = Request?.Invoke(context);

                                if (result != null)
                                {
                                    var result_code = result.ResultCode ?? "200 OK";
                                    // HTTP/1.0 with Connection: close and no Content-Length, so
                                    // the client reads the body until the socket closes.
                                    writer.WriteLine($"HTTP/1.0 {result_code}");

                                    if (result.ContentType != null)
                                        writer.WriteLine($"Content-Type: {result.ContentType}");

                                    writer.WriteLine("Connection: close");
                                    writer.WriteLine(string.Empty);

                                    if (result.StreamHandler != null)
                                    {
                                        // Without this, buffered header text would reach the
                                        // client after the streamed bytes.
                                        writer.Flush(); // flush headers before streaming
                                        result.StreamHandler?.Invoke(writer.BaseStream);
                                    }
                                    else
                                    {
                                        // If both Text and Bytes are set, both are sent, Text
                                        // first.
                                        if (result.Text != null)
                                            writer.Write(result.Text);

                                        if (result.Bytes != null)
                                        {
                                            writer.Flush();
                                            writer.BaseStream.Write(result.Bytes, 0, result.Bytes.Length);
                                        }
                                    }
                                }
                                else
                                {
                                    writer.WriteLine("HTTP/1.0 404 File not found");
                                    writer.WriteLine("Connection: close");
                                    writer.WriteLine(string.Empty);
                                }
                            }
                            catch (IOException ex)
                            {
                                // Only reset or aborted connections count as an ordinary
                                // disconnect.
                                if (IsExpectedClientDisconnect(ex))
                                {
                                    Trace.TraceInformation("HTTP client disconnected: " + ex.Message);
                                }
                                else
                                {
                                    Trace.TraceWarning("HTTP client I/O error: " + ex.Message);
                                    Trace.TraceInformation(ex.ToString());
                                }

                                if (context != null)
                                    context.IsCanceled = true;
                            }
                            catch (UriFormatException ex)
                            {
                                // Raised when the request target does not form a valid URI; the
                                // connection closes without a response.
                                Trace.TraceWarning("HTTP request target not supported: " + ex.Message);
                            }
                            finally
                            {
                                client.Close();
                            }
                        }, clientSocket);
                    }

                    // Reached once IsRunning is false; clearing serverThread lets Start run again.
                    listener.Stop();
                    Trace.TraceInformation( "HttpServer stopped" );
                    serverThread = null;
                }))
                {
                    Name = "meHttpServer"
                };

                // A background thread does not keep the process alive.
                serverThread.IsBackground = true;
                serverThread.Start();
            }
            else
                serverStartedEvent.Set();

            serverStartedEvent.WaitOne();
            serverStartedEvent.Close();

            return Port;
        }

        /// <summary>
        /// Stops the listener and ends the server loop
        /// </summary>
        public void Stop()
        {
            // Stopping the listener unblocks the pending AcceptTcpClient.
            if (listener != null)
                listener.Stop();      

            IsRunning = false;
        }

        /// <summary>
        /// Parses an HTTP request into object values
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        HttpRequest ParseRequest(Stream stream)
        {
            // start processing the request
            string line = StreamReadLine(stream);
            string[] tokens = line.Split(null); // split on any whitespace
            
            HttpRequest context = new HttpRequest();
            
            // Url stays null, which tells the caller to drop the request.
            if (tokens.Length < 2)
            {
                return context;
            }
            
            // http Request
            context.Method = tokens[0].ToUpper(); //GET/POST    
            // strip off query string segments
            context.Url = tokens[1]; // http://localhost/default.htm?sessionid=0123456789
            // Built before the query is stripped, so Uri still contains the query string.
            context.Uri = new Uri($"http://localhost:{Port}{context.Url}");

            ParseRequestQuery(context); // strip off query parameters

            var headerContentLen = 0;
            // read headers and discard
            do
            {
                line = StreamReadLine(stream);

                // A blank line ends the headers; end of stream also returns an empty line.
                if (string.IsNullOrEmpty(line))
                    break;

                int pos = line.IndexOf(':');
                // Lines without a name before the colon are ignored.
                if (pos > 0)
                {
                    string key = line.Substring(0, pos).Trim();
                    string val = line.Substring(pos + 1).Trim();


                    if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    { }
                    else if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(val, out headerContentLen);
                }
            }
            while (true);

            // read content - if any
            if (headerContentLen > 0)
            {
                // read in chunks so memory grows only with the data actually received
                using var body = new MemoryStream();
                // At most 8192 bytes; a Content-Length of 100 gives a 100-byte buffer.
                var buffer = new byte[Math.Min(headerContentLen, 8192)];
                var remaining = headerContentLen;

                while (remaining > 0)
                {
                    int bytesRead = stream.Read(buffer, 0, Math.Min(buffer.Length, remaining));

                    // A body shorter than Content-Length is kept as far as it arrived.
                    if (bytesRead == 0)
                        break; // client closed or stream ended

                    body.Write(buffer, 0, bytesRead);
                    remaining -= bytesRead;
                }

                // GetBuffer can be longer than the data, so the length bounds the decode.
                context.Body = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
            }

            return context;
        }

        /// <summary>
        /// Parses a URL's query string portion into a key/value collection
        /// Mutates the URL to strip off the query string values
        /// </summary>
        /// <param name="request"></param>
        static void ParseRequestQuery(HttpRequest request)
        {   
            // Url is non-null here because ParseRequest sets it before calling.
            int segments = request.Url.IndexOf('?');
            var query = new HttpQueryParams();

            if (segments != -1)
            {
                // deal with query string on URL
                var strs = request.Url.Substring(segments + 1).Split('&', StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < strs.Length; i++)
                {
                    // Splits on the first '=' only: "a=b=c" gives name "a", value "b=c". Without
                    // '=' the value is null; for repeated names the last one wins.
                    var pair = strs[i].Split('=', 2);
                    string name = Uri.UnescapeDataString(pair[0]);
                    // '+' becomes a space only in values, not in names.
                    string value =  pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : null;
                    query[name] = value;
                }
                // strip off query string for url
                request.Url = request.Url.Substring(0, segments);
            }

            request.Query = query;
        }

        /// <summary>
        /// Reads byte by byte: LF ends the line and CR is dropped. Each byte maps to one char, so
        /// multi-byte UTF-8 is not decoded.
        /// </summary>
        static string StreamReadLine(Stream inputStream)
        {
            int data;
            var sb = "";
            do
            {
                data = inputStream.ReadByte();

                if (data == 10)
                    break;

                if (data == 13)
                    continue;

                if (data == -1)
                    break; // end of stream, client closed the connection

                sb += Convert.ToChar(data);
            } while (true);

            return sb;
        }

        private static bool IsExpectedClientDisconnect(IOException ex)
        {
            var socketEx = ex.InnerException as SocketException;

            return socketEx != null &&
                (socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
                 socketEx.SocketErrorCode == SocketError.ConnectionReset);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Ends the loop and unblocks the accept call, even from a finalizer path.
            if (serverThread != null)
            {
                IsRunning = false;
                if (listener != null)
                {
                    listener.Stop();
                }
            }
            if (disposing)
            {
                try
                {
                    // Waits up to 5 seconds for the loop to finish; any exception here is
                    // swallowed.
                    serverThread?.Join(5000);
                    listener?.Stop();
                    listener = null;
                    serverThread = null;
                }
                catch { }
            }
        }
    }
}
