/*
 * Holds the values a conversion can embed in the JPEG; ScreenshotConverter reads the names and
 * coordinates and skips or replaces those that are null.
 */
using System;

namespace PictureConverter
{
    public class PictureMetadata
    {
        public string? CommanderName { get; set; }

        public (double X, double Y, double Z) SystemPosition { get; set; }

        public string? SystemName { get; set; }

        public string? BodyName { get; set; }

        public DateTime DateTime { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }
    }
}
