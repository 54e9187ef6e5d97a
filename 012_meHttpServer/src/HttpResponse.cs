/*
 * Describes a reply; if StreamHandler is set, the server streams through it and ignores Text and
 * Bytes.
 */
using System;
using System.IO;

namespace meHttpServer
{
    public class HttpResponse
    {
        public string? ResultCode { get; set; }
        public string? ContentType { get; set; }
        public string? Text { get; set; }
        public byte[]? Bytes { get; set; }
        public Action<Stream>? StreamHandler { get; set; }
    }
}
