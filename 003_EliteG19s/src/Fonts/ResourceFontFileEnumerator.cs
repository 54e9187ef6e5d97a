/*
 * Walks a DirectWrite font-collection key four bytes at a time and turns each slot into a FontFile
 * that points back to the same loader, so DirectWrite can enumerate every font in the collection.
 */
using SharpDX;
using SharpDX.DirectWrite;

namespace EliteG19s.Fonts
{
    public class ResourceFontFileEnumerator : CallbackBase, SharpDX.DirectWrite.FontFileEnumerator
    {
        private readonly Factory _factory;
        private readonly FontFileLoader _loader;
        private DataStream keyStream;
        private FontFile _currentFontFile;

        public ResourceFontFileEnumerator(Factory factory, FontFileLoader loader, DataPointer key)
        {
            _factory = factory;
            _loader = loader;

            this.KeyStream = new DataStream(key.Pointer, key.Size, true, false);
        }

        public bool MoveNext()
        {
            bool moveNext = this.KeyStream.RemainingLength != 0;

            if (moveNext)
            {
                if (_currentFontFile != null)
                    _currentFontFile.Dispose();

                // The new file's reference key is the current four-byte slot, which the loader
                // later reads back as a stream index.
                _currentFontFile = new FontFile(_factory, this.KeyStream.PositionPointer, sizeof(int), _loader);

                this.KeyStream.Position += sizeof(int);
            }

            return moveNext;
        }

        public FontFile CurrentFontFile
        {
            get
            {
                // Adds a reference for the caller, because the enumerator disposes its own copy on
                // the next MoveNext or on Dispose. This is valid only after MoveNext has returned
                // true.
                _currentFontFile.AddReference();
                return _currentFontFile;
            }
        }

        public DataStream KeyStream { get { return keyStream; } set { keyStream = value; } }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _currentFontFile?.Dispose();
        }
    }
}
