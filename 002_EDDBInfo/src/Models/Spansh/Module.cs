/*
 * Describes one outfitting module from Spansh JSON; Outfitting keeps a list of these, and
 * CloneModule copies each field.
 */
using Newtonsoft.Json;
using System;

namespace EDDBInfo.Models.Spansh
{
    public class Module
    {
        [JsonProperty( "category" )]
        public string Category { get; set; }

        [JsonProperty( "class" )]
        public int? Class { get; set; }

        [JsonProperty( "moduleId" )]
        public long? ModuleId { get; set; }

        [JsonProperty( "name" )]
        public string Name { get; set; }

        [JsonProperty( "rating" )]
        public string Rating { get; set; }

        [JsonProperty( "symbol" )]
        public string Symbol { get; set; }

        [JsonProperty( "ship" )]
        public string Ship { get; set; }

        /// <summary>
        /// Ship is left out of the hash, so modules that differ only in that field hash alike; a
        /// null Class or ModuleId still combines without error.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine( ModuleId, Name, Category, Class, Rating, Symbol );
        }

        public override string ToString()
        {
            return $"Module: {Name ?? "<null>"} ({ModuleId?.ToString() ?? "<no-id>"})";
        }
    }
}
