/*
 * Embeds every .ttf manifest resource of the assembly as an in-memory font and serves them all to
 * DirectWrite as one custom collection. The constructor copies each resource into a stream, writes
 * a key of int indices in the same order, and registers itself as both the file loader and the
 * collection loader. DirectWrite then calls CreateEnumeratorFromKey with the collection key, and
 * CreateStreamFromKey with each four-byte slot the enumerator hands out.
 */
using System.Reflection;
using SharpDX;
using SharpDX.DirectWrite;
using DW = SharpDX.DirectWrite;

namespace EliteG19s.Fonts
{
    public class ResourceFontLoader : CallbackBase, FontCollectionLoader, FontFileLoader
    {
        private readonly DataStream _keyStream;
        private readonly Factory _factory;
        private readonly List<ResourceFontFileStream> _fontStreams = new();
        private readonly List<ResourceFontFileEnumerator> _enumerators = new();

        public ResourceFontLoader(Factory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));

            // Locate all .ttf resources in this assembly
            foreach (var name in typeof(ResourceFontLoader).Assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] raw = SharpDX.Utilities.ReadStream(typeof(ResourceFontLoader).Assembly.GetManifestResourceStream(name));
                    DataStream data = new DataStream(raw.Length, canRead: true, canWrite: true);  // ← both CanRead & CanWrite
                    data.Write(raw, 0, raw.Length);
                    data.Position = 0;

                    _fontStreams.Add(new ResourceFontFileStream(data));
                }
            }

            // Build a simple key buffer of indices in registration order
            _keyStream = new DataStream(sizeof(int) * _fontStreams.Count, canRead: true, canWrite: true);
            // With two fonts the key is eight bytes holding 0 then 1, so slot i maps to
            // _fontStreams[i].
            for (int i = 0; i < _fontStreams.Count; i++)
                _keyStream.Write(i);
            _keyStream.Position = 0;

            // Register loaders
            _factory.RegisterFontFileLoader(this);
            _factory.RegisterFontCollectionLoader(this);
        }

        public DataStream Key => _keyStream;

        public FontFileEnumerator CreateEnumeratorFromKey(Factory factory, DataPointer collectionKey)
        {
            var en = new ResourceFontFileEnumerator(factory, this, collectionKey);
            // Each enumerator is added to a list, so the loader keeps a reference to it after
            // handing it to DirectWrite.
            _enumerators.Add(en);
            return en;
        }

        public FontFileStream CreateStreamFromKey(DataPointer fontFileReferenceKey)
        {
            // Convert the first 4 bytes back into our stream index
            int index = SharpDX.Utilities.Read<int>(fontFileReferenceKey.Pointer);
            // The index must be below the registered font count, since it comes from the key built
            // in the constructor.
            return _fontStreams[index];
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _keyStream.Dispose();
        }
    }
}
