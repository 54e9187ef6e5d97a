/*
 * Holds a body's solid composition as three optional numbers read from the capitalized JSON keys
 * Ice, Metal and Rock.
 */
using Newtonsoft.Json;
using System;

namespace EDDBInfo.Models.Spansh
{
    public class SolidComposition
    {
        [JsonProperty( "Ice" )]
        public double? Ice { get; set; }

        [JsonProperty( "Metal" )]
        public double? Metal { get; set; }

        [JsonProperty( "Rock" )]
        public double? Rock { get; set; }

        public override int GetHashCode()
        {
            return HashCode.Combine( Ice, Metal, Rock );
        }

        public override string ToString()
        {
            // Each missing value prints as "?", so an empty object gives "SolidComposition: Ice=?,
            // Metal=?, Rock=?".
            return $"SolidComposition: Ice={Ice?.ToString() ?? "?"}, Metal={Metal?.ToString() ?? "?"}, Rock={Rock?.ToString() ?? "?"}";
        }
    }
}
