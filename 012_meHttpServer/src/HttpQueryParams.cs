/*
 * Holds query parameters in a map whose keys match ignoring case, so "ID" and "id" share one
 * entry.
 */
using System;
using System.Collections.Generic;

namespace meHttpServer
{
    public class HttpQueryParams
    {
        private readonly Dictionary<string, string> _dictionary = new(StringComparer.OrdinalIgnoreCase);

        public void Clear()
        {
            _dictionary.Clear();
        }

        public string? this[string key]
        {
            get
            {
                // A missing key reads as null rather than throwing, and setting an existing key
                // overwrites it.
                _dictionary.TryGetValue(key, out var r);
                return r;
            }
            set
            {
                _dictionary[key] = value;
            }
        }
    }
}
