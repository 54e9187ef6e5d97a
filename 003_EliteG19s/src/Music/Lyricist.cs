/*
 * Data shapes for reading an Open Library search reply: a list of work documents, each with a
 * title and the JSON "author_name" list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;

namespace EliteG19s.Music
{
    internal sealed class OpenLibrarySearchResponse
    {
        public List<OpenLibraryWorkDocument> Docs { get; set; }
    }

    internal sealed class OpenLibraryWorkDocument
    {
        public string Title { get; set; }
        [JsonProperty("author_name")]
        public List<string> Author_Name { get; set; }
    }
}
