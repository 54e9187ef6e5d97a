using System.Text;

namespace EliteG19s.Music
{
    /// <summary>
    /// Reads the chapter list atom (moov/udta/chpl) of an MP4 audio file (m4a/m4b). Start times
    /// there are in 100 ns units; each chapter ends where the next one starts.
    /// </summary>
    internal static class Mp4ChapterReader
    {
        public static IEnumerable<AudioChapter> TryRead(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            var chpl = FindBox(stream, stream.Length, "moov", "udta", "chpl");
            if (chpl == null)
                return null;
            var data = chpl;
            int pos = 4 + (data[0] == 1 ? 4 : 0);
            int count = pos < data.Length ? data[pos++] : 0;
            var chapters = new List<AudioChapter>();
            for (int i = 0; i < count && pos + 9 <= data.Length; i++)
            {
                long start = 0;
                for (int b = 0; b < 8; b++)
                    start = (start << 8) | data[pos++];
                int length = Math.Min(data[pos++], data.Length - pos);
                string title = Encoding.UTF8.GetString(data, pos, length);
                pos += length;
                chapters.Add(new AudioChapter { Id = "ch" + i, Title = title, StartMilliseconds = start / 10000 });
            }
            for (int i = 0; i + 1 < chapters.Count; i++)
                chapters[i].EndMilliseconds = chapters[i + 1].StartMilliseconds;
            return chapters.Count > 0 ? chapters : null;
        }

        /// <summary>Walks nested boxes by type and returns the payload of the last one.</summary>
        private static byte[] FindBox(Stream stream, long end, params string[] types)
        {
            var header = new byte[16];
            for (int level = 0; level < types.Length; level++)
            {
                bool found = false;
                while (stream.Position + 8 <= end)
                {
                    long start = stream.Position;
                    if (stream.Read(header, 0, 8) < 8)
                        return null;
                    long size = ((long)header[0] << 24) | ((long)header[1] << 16) | ((long)header[2] << 8) | header[3];
                    string type = Encoding.ASCII.GetString(header, 4, 4);
                    int headerSize = 8;
                    if (size == 1)
                    {
                        if (stream.Read(header, 8, 8) < 8)
                            return null;
                        size = 0;
                        for (int b = 8; b < 16; b++)
                            size = (size << 8) | header[b];
                        headerSize = 16;
                    }
                    else if (size == 0)
                        size = end - start;
                    if (size < headerSize || start + size > end)
                        return null;
                    if (type == types[level])
                    {
                        end = start + size;
                        found = true;
                        break;
                    }
                    stream.Position = start + size;
                }
                if (!found)
                    return null;
            }
            var payload = new byte[end - stream.Position];
            int read = 0;
            while (read < payload.Length)
            {
                int n = stream.Read(payload, read, payload.Length - read);
                if (n <= 0) break;
                read += n;
            }
            return payload;
        }
    }
}
