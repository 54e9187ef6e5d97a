/*
 * Carries one parsed request's fields; the internal setters mean code outside this assembly can
 * only read them.
 */
using System;

namespace meHttpServer
{
    public class HttpRequest
    {
	    public string? Method { get; internal set; }
	    public HttpQueryParams Query { get; internal set; }
	    public string? Url { get; internal set; }
	    public Uri? Uri { get; internal set; }
	    public string? Body { get; internal set; }
	    public bool IsCanceled { get; internal set; }
    }
}
