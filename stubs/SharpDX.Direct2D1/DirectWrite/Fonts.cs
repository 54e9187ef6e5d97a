// Stand-in for the native Windows renderer (DirectWrite fonts): factory, text formats, the custom font collection
// read through the program's loaders into a System.Drawing PrivateFontCollection, and font lookup for GDI+.
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace SharpDX.DirectWrite
{
    public enum FactoryType { Shared = 0, Isolated = 1 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Normal = 400, Medium = 500, SemiBold = 600, Bold = 700, ExtraBold = 800, Black = 900, Heavy = 900 }
    public enum FontStyle { Normal = 0, Oblique = 1, Italic = 2 }
    public enum FontStretch { Undefined = 0, Condensed = 3, Normal = 5, Expanded = 7 }
    public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2, Justified = 3 }
    public enum WordWrapping { Wrap = 0, NoWrap = 1 }

    public class Factory : StandInObject
    {
        public Factory(FactoryType factoryType) { }
        public void RegisterFontFileLoader(FontFileLoader fontFileLoader) { }
        public void RegisterFontCollectionLoader(FontCollectionLoader fontCollectionLoader) { }

        // The GDI+ fonts its text formats and layouts draw with, disposed with the factory: libgdiplus can crash when the
        // finalizer deletes fonts at exit.
        internal readonly Dictionary<(string, float, System.Drawing.FontStyle), (System.Drawing.Font Font, float Ascent, float LineHeight)> Fonts = new();

        internal void DisposeFonts()
        {
            lock (Gdi.Sync)
            {
                foreach (var entry in Fonts.Values) entry.Font.Dispose();
                Fonts.Clear();
            }
        }

        protected override void Dispose(bool disposing) { if (disposing) DisposeFonts(); }
    }

    public interface FontCollectionLoader
    {
        FontFileEnumerator CreateEnumeratorFromKey(Factory factory, DataPointer collectionKey);
    }

    public interface FontFileLoader
    {
        FontFileStream CreateStreamFromKey(DataPointer fontFileReferenceKey);
    }

    public interface FontFileEnumerator
    {
        bool MoveNext();
        FontFile CurrentFontFile { get; }
    }

    public interface FontFileStream
    {
        void ReadFileFragment(out IntPtr fragmentStart, long fileOffset, long fragmentSize, out IntPtr fragmentContext);
        void ReleaseFileFragment(IntPtr fragmentContext);
        long GetFileSize();
    }

    public class FontFile : StandInObject, IUnknown
    {
        private int references = 1;

        public FontFile(Factory factory, IntPtr referenceKey, int referenceKeySize, FontFileLoader loader)
        {
            Key = new DataPointer(referenceKey, referenceKeySize);
            Loader = loader;
        }

        internal DataPointer Key { get; }
        internal FontFileLoader Loader { get; }

        public Result QueryInterface(ref Guid guid, out IntPtr comObject) { comObject = IntPtr.Zero; return Result.NoInterface; }
        public int AddReference() => Interlocked.Increment(ref references);
        public int Release() => Interlocked.Decrement(ref references);
    }

    public class Font : StandInObject { }

    public class LocalizedStrings : StandInObject
    {
        private readonly string name;
        internal LocalizedStrings(string name) { this.name = name; }
        public string GetString(int index) => name;
    }

    public class FontFamily : StandInObject
    {
        internal FontFamily(string name) { FamilyNames = new LocalizedStrings(name); }
        public LocalizedStrings FamilyNames { get; }
    }

    /// <summary>
    /// The fonts the collection loader serves. libgdiplus cannot measure fonts of a private collection, so each
    /// font is written to a temporary file and added to fontconfig's application fonts, where GDI+ finds it by name.
    /// </summary>
    public class FontCollection : StandInObject
    {
        [DllImport("libfontconfig.so.1")]
        private static extern int FcConfigAppFontAddFile(IntPtr config, string file);

        private readonly PrivateFontCollection names = new();

        public FontCollection(Factory factory, FontCollectionLoader collectionLoader, DataPointer collectionKey)
        {
            var folder = Path.Combine(Path.GetTempPath(), "sharpdx-standin-fonts");
            Directory.CreateDirectory(folder);
            var enumerator = collectionLoader.CreateEnumeratorFromKey(factory, collectionKey);
            while (enumerator.MoveNext())
            {
                var file = enumerator.CurrentFontFile;
                var stream = file.Loader.CreateStreamFromKey(file.Key);
                long size = stream.GetFileSize();
                stream.ReadFileFragment(out var start, 0, size, out var context);
                try
                {
                    var bytes = new byte[size];
                    Marshal.Copy(start, bytes, 0, bytes.Length);
                    using var sha = System.Security.Cryptography.SHA1.Create();
                    var path = Path.Combine(folder, BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") + ".ttf");
                    if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
                    lock (Gdi.Sync)
                    {
                        names.AddFontFile(path);
                        FcConfigAppFontAddFile(IntPtr.Zero, path);
                    }
                }
                finally { stream.ReleaseFileFragment(context); file.Release(); }
            }
        }

        public int FontFamilyCount => names.Families.Length;
        public FontFamily GetFontFamily(int index) => new(names.Families[index].Name);

        // The family of that name (installed or loaded here), else the one fontconfig substitutes.
        internal static System.Drawing.FontFamily Resolve(string name)
        {
            try { return new System.Drawing.FontFamily(name); }
            catch (ArgumentException) { return System.Drawing.FontFamily.GenericSansSerif; }
        }

        protected override void Dispose(bool disposing) { if (disposing) names.Dispose(); }
    }

    public class TextFormat : StandInObject
    {
        private TextAlignment textAlignment;
        private WordWrapping wordWrapping;

        public TextFormat(Factory factory, string fontFamilyName, float fontSize)
            : this(factory, fontFamilyName, null, FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, fontSize) { }

        public TextFormat(Factory factory, string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize)
            : this(factory, fontFamilyName, null, fontWeight, fontStyle, fontStretch, fontSize) { }

        public TextFormat(Factory factory, string fontFamilyName, FontCollection fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize)
        {
            Factory = factory; FontFamilyName = fontFamilyName; FontCollection = fontCollection; FontWeight = fontWeight;
            FontStyle = fontStyle; FontStretch = fontStretch; FontSize = fontSize;
        }

        internal Factory Factory { get; }
        public string FontFamilyName { get; }
        public FontCollection FontCollection { get; }
        public FontWeight FontWeight { get; }
        public FontStyle FontStyle { get; }
        public FontStretch FontStretch { get; }
        public float FontSize { get; }
        public TextAlignment TextAlignment { get => textAlignment; set { textAlignment = value; Changed(); } }
        public WordWrapping WordWrapping { get => wordWrapping; set { wordWrapping = value; Changed(); } }

        private protected virtual void Changed() { }
    }
}
