using System;

namespace EliteG19s.Radio
{
    /// <summary>
    /// Represents a radio (internet stream).
    /// </summary>
    public class RadioStation
    {
        /// <summary>
        /// The station name, as seen on the menu.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The URL of the radio station.
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// Keep track of the original URL that we got loaded with in the dictionary
        /// </summary>
        public Uri OriginalUrl { get; set; }
    }

    /// <summary>
    /// Event arguments for when a radio station starts or stops playing.
    /// </summary>
    public class StationPlayingEventArgs : EventArgs
    {
        /// <summary>
        /// Null in the event raised by StopPlayback, meaning playback has stopped.
        /// </summary>
        public RadioStation Station { get; set; }
    }
}
