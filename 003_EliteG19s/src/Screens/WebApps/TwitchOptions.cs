/*
 * Describes one Twitch channel choice with its display text and thumbnail address, and downloads
 * the thumbnail as a bitmap on first request and keeps it. Equality and hashing use ChannelId
 * alone, so two instances for the same channel count as the same option.
 */
using System;
using System.Drawing;
using System.Net;

namespace EliteG19s.Screens.WebApps
{
    public class TwitchOptions : IDisposable
    {
        public string Name { get; set; }
        public string ChannelId { get; set; }
        public string Artist { get; set; }
        public string Thumbnail { get; set; }

        private Bitmap thumbnailImage;

        internal Bitmap GetThumbnailImage()
        {
            if (thumbnailImage == null && Thumbnail != null)
            {
                try
                {
                    // Copying the decoded image into a new Bitmap lets the memory stream close; a
                    // failed download or decode is logged and leaves the field null, so the next
                    // call tries again.
                    using (WebClient client = new WebClient())
                    using (System.IO.MemoryStream data = new System.IO.MemoryStream(client.DownloadData(Thumbnail)))
                        thumbnailImage = new Bitmap(Image.FromStream(data));
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.TraceError("Exception loading Youtube thumbnail image: " + exc.Message);
                }
            }

            return thumbnailImage;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            thumbnailImage?.Dispose();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TwitchOptions);
        }

        public bool Equals(TwitchOptions that)
        {
            return that != null &&
                (ChannelId == that.ChannelId);
        }

        /// <summary>
        /// Must agree with Equals, so only ChannelId is hashed, and it has to be set before this is
        /// called.
        /// </summary>
        public override int GetHashCode()
        {
            return ChannelId.GetHashCode();
        }
    }
}
