// Stand-in for the Windows shell property store wrapper (file metadata and thumbnails through the Windows shell).
// There is no Windows shell here: ShellFile.FromFilePath reports "not available", which the callers catch; their
// tag-library path supplies the metadata instead.
using System.Drawing;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption { Default, ThumbnailOnly, IconOnly }

    public sealed class ShellFile
    {
        private ShellFile()
        {
        }

        public static ShellFile FromFilePath(string path) =>
            throw new PlatformNotSupportedException("The Windows shell property store is not available on this system");

        public ShellProperties Properties { get; } = new();
        public ShellThumbnail Thumbnail { get; } = new();
    }

    public sealed class ShellProperties
    {
        internal ShellProperties()
        {
        }

        public SystemProperties System { get; } = new();
    }

    public sealed class SystemProperties
    {
        internal SystemProperties()
        {
        }

        public ShellProperty<string?> Title { get; } = new();
        public MusicProperties Music { get; } = new();
        public MediaProperties Media { get; } = new();
    }

    public sealed class MusicProperties
    {
        internal MusicProperties()
        {
        }

        public ShellProperty<string?> DisplayArtist { get; } = new();
        public ShellProperty<string?> AlbumArtist { get; } = new();
        public ShellProperty<string?> AlbumTitle { get; } = new();
    }

    public sealed class MediaProperties
    {
        internal MediaProperties()
        {
        }

        /// <summary>In 100-nanosecond units.</summary>
        public ShellProperty<ulong?> Duration { get; } = new();
    }

    public sealed class ShellThumbnail
    {
        internal ShellThumbnail()
        {
        }

        public ShellThumbnailFormatOption FormatOption { get; set; }
        public Bitmap? LargeBitmap => null;
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public sealed class ShellProperty<T>
    {
        internal ShellProperty()
        {
        }

        public T Value => default!;
    }
}
