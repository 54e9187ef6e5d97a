using System.Threading;

namespace EliteG19s.CameraFeed
{
    /// <summary>
    /// One decoded camera frame as 32-bit premultiplied BGRA rows. The stream manager hands out a
    /// reference per reader; each reader gives it back with ReleaseReference.
    /// </summary>
    public sealed class CameraFrame
    {
        private int references = 1;

        internal CameraFrame(int width, int height, int stride, byte[] pixels, long sequence)
        {
            Width = width;
            Height = height;
            Stride = stride;
            Pixels = pixels;
            Sequence = sequence;
        }

        public int Width { get; }
        public int Height { get; }
        public int Stride { get; }
        public byte[] Pixels { get; }
        public long Sequence { get; }

        internal CameraFrame AddReference()
        {
            Interlocked.Increment(ref references);
            return this;
        }

        public void ReleaseReference() => Interlocked.Decrement(ref references);
    }
}
