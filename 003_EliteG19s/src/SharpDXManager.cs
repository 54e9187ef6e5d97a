/*
 * Sets up and owns the Direct2D, DirectWrite and WIC factories, plus two font collections built
 * from embedded TTF resources: a DirectWrite collection and a GDI+ private collection. It also
 * builds, once, a table of TextFormat objects for every known font and size slot. The colour
 * matrix passed to the constructor decides whether a SharpDXColorTransformer is created. When it
 * is, colours and loaded images pass through it and single colour results are cached; otherwise
 * they come back unchanged. Images reach Direct2D bitmaps from asset paths, URLs, streams or GDI+
 * bitmaps, with pixel-format fallbacks. Static helpers convert between RGB, HLS and HSV and blend
 * colours, and Dispose unpins the font data only after the GDI+ collection has been released.
 */
using Microsoft.Win32;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using SharpDX.WIC;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using Color = SharpDX.Color;
using Font = System.Drawing.Font;
using FontStyle = SharpDX.DirectWrite.FontStyle;
using Image = System.Drawing.Image;
using Matrix = SharpDX.Matrix;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using EliteG19s.Utilities;

namespace EliteG19s
{
    /// <summary>
    /// Every TextFormat and the logo it hands out belong to this object and are disposed with it.
    /// </summary>
    public class SharpDXManager : IDisposable
    {
        /// <summary>
        /// Null when the constructor chose the no-transform branch; the transforming methods then
        /// pass their input through unchanged, except ForceTransformColor, which needs this set.
        /// </summary>
        private readonly SharpDXColorTransformer? colorTransformer;
        internal const string PixeloidSansFamilyName = "Pixeloid Sans";
        internal const string PixeloidMonoFamilyName = "Pixeloid Mono";
        /// <summary>
        /// Built once in the constructor, recoloured when a transformer exists; GetTransformedLogo
        /// hands out this same instance and Dispose disposes it, so callers must not.
        /// </summary>
        private readonly Image? _transformedLogo;

        /// <summary>
        /// Custom-font TextFormats resolve their family names against this collection.
        /// </summary>
        public SharpDX.DirectWrite.FontCollection Fonts { get; private set; }
        /// <summary>
        /// Replacing the matrix does not clear transformedColors, so colours already cached keep
        /// the result from the matrix in force when they were first transformed.
        /// </summary>
        public ColorMatrix ColorMatrix { get; set; }
        /// <summary>
        /// Captures the matrix set during construction, before any caller can replace ColorMatrix.
        /// </summary>
        internal ColorMatrix DefaultColorMatrix { get; }
        internal ImagingFactory WICFactory { get; private set; }
        internal SharpDX.Direct2D1.Factory1 D2DFactory { get; private set; }
        public SharpDX.DirectWrite.Factory DwFactory { get; private set; }
        /// <summary>
        /// GDI+ counterpart of Fonts, filled by LoadPrivateFonts from byte arrays that stay pinned
        /// in fontDataHandles.
        /// </summary>
        public PrivateFontCollection Pfc { get; private set; }
        /// <summary>
        /// Keyed first by font, then by size slot; these formats are shared by every caller, so
        /// only Dispose releases them.
        /// </summary>
        private Dictionary<EliteFont, Dictionary<FontSize, TextFormat>> textFormats = new();
        /// <summary>
        /// Keyed by the input colour alone; a concurrent dictionary so lookups and inserts need no
        /// extra lock.
        /// </summary>
        private readonly ConcurrentDictionary<Vector4, Vector4> transformedColors = new();
        /// <summary>
        /// One reusable copy buffer per distinct byte count seen; entries are never removed.
        /// </summary>
        private readonly Dictionary<int, byte[]> bufferCache = new();
        private readonly object bufferLock = new object();
        /// <summary>
        /// Freed in Dispose, after Pfc itself has been disposed.
        /// </summary>
        private readonly List<GCHandle> fontDataHandles = new();

        public SharpDXManager(float[] colorMatrix)
        {
            WICFactory = new ImagingFactory();
            D2DFactory = new SharpDX.Direct2D1.Factory1(SharpDX.Direct2D1.FactoryType.MultiThreaded);
            // DwFactory has to exist before the resource loader and collection below, which are
            // built from it.
            DwFactory = new SharpDX.DirectWrite.Factory(SharpDX.DirectWrite.FactoryType.Shared);
            using (var loader = new EliteG19s.Fonts.ResourceFontLoader(DwFactory)) //loads all fonts from resource
            {
                // The loader is disposed when this using block ends, after the collection has been
                // created from it.
                Fonts = new SharpDX.DirectWrite.FontCollection(DwFactory, loader, loader.Key);
                Pfc = new PrivateFontCollection();
                LoadPrivateFonts();
                // SetColorMatrix assigns ColorMatrix and returns true unless Matrix.Identity
                // reports itself equal to it; that result alone chooses the branch below.
                var initialColorMatrixValue = SetColorMatrix(colorMatrix); ;
                DefaultColorMatrix = ColorMatrix;
                if (!initialColorMatrixValue) // no need to load transformed logo for identity color matrix
                {
                    // Without a transformer the logo is loaded untouched and colorTransformer
                    // stays null, so later colours and images pass through unchanged. A missing
                    // asset aborts construction with FileNotFoundException.
                    _transformedLogo = ImageAssetLoader.LoadBitmap("EliteG19s.Images.EliteLogo-32-orange.png")
                        ?? throw new System.IO.FileNotFoundException(
                            "Image asset not found: " + "EliteG19s.Images.EliteLogo-32-orange.png",
                            ImageAssetLoader.ResolvePath("EliteG19s.Images.EliteLogo-32-orange.png"));
                }
                else
                {
                    // The transformer must be assigned before GetTransformedColor is called below,
                    // or the background colour would come back unconverted.
                    colorTransformer = new SharpDXColorTransformer(this);
                    using var rawInternalStream = ImageAssetLoader.OpenRead("EliteG19s.Images.EliteLogo-32-orange.png")
                        ?? throw new System.IO.FileNotFoundException(
                            "Image asset not found: " + "EliteG19s.Images.EliteLogo-32-orange.png",
                            ImageAssetLoader.ResolvePath("EliteG19s.Images.EliteLogo-32-orange.png"));
                    // The logo is recoloured with the same matrix and against the transformed
                    // background colour.
                    using var transformedStream = colorTransformer.Transform(rawInternalStream, ColorMatrix,
                        GetTransformedColor(EliteColors.Background));
                    using var decodedLogo = Image.FromStream(transformedStream);
                    // Copying into a new Bitmap detaches the image from the stream: GDI+ needs a
                    // stream behind an Image.FromStream result to stay open, and the using
                    // declarations close it.
                    _transformedLogo = new System.Drawing.Bitmap(decodedLogo);
                }
                // Runs last because it reads Fonts, which must already be built.
                CreateDefaultTextFormats();

            }
        }

        private bool SetColorMatrix(float[] colorMatrix)
        {
            ColorMatrix = CreateColorMatrix(colorMatrix);
            var m = Matrix.Identity;
            return !m.Equals(ColorMatrix);
        }

        /// <summary>
        /// Reads the first 16 values as a row-major 4x4 block; for example, index 5 lands in row 1,
        /// column 1. The fifth column and fifth row are zero except the bottom-right 1, so no
        /// constant offset is added to any channel. An array shorter than 16 throws
        /// IndexOutOfRangeException, and values past index 15 are ignored.
        /// </summary>
        public static ColorMatrix CreateColorMatrix(float[] colorMatrix)
        {
            float[][] array = new float[][]
            {
                new float[5],
                new float[5],
                new float[5],
                new float[5],
                new float[5]
            };
            int i = 0;
            float originalBrightness = 0;

            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    array[row][col] = colorMatrix[i];
                    originalBrightness += array[row][col];
                    i++;
                }
                array[row][4] = 0;
            }

            array[4] = new float[5];
            array[4][0] = 0f;
            array[4][1] = 0f;
            array[4][2] = 0f;
            array[4][3] = 0f;
            array[4][4] = 1;

            return new ColorMatrix(array);
        }

        /// <summary>
        /// So we don't need to create these multiple times we pre-create them at start.
        /// </summary>
        private void CreateDefaultTextFormats()
        {
            textFormats = [];
            // Only families whose first name is a key of FontNames get formats; PrepareFont
            // ignores the rest.
            for (var fontFamily = 0; fontFamily < Fonts.FontFamilyCount; fontFamily++)
            {
                var installedFQN = Fonts.GetFontFamily(fontFamily).FamilyNames.GetString(0);
                PrepareFont(installedFQN);
            }

            // These two are not embedded, so they are prepared with isCustomFont false and
            // resolved from DirectWrite's system collection.
            PrepareFont("Verdana", false);
            PrepareFont("Courier New", false);
        }

        /// <summary>
        /// Finds the EliteFont for a family name and uses Regular when FontWeights has no entry. It
        /// then creates one format per entry in the font's FontSizes array, using the array index
        /// as the FontSize value: EuroCaps index 4 gives slot (FontSize)4 at 20 points.
        /// </summary>
        private void PrepareFont(string fontName, bool isCustomFont = true)
        {
            if (FontNames.TryGetValue(fontName, out EliteFont elite))
            {
                if (!FontWeights.TryGetValue(elite, out FontWeight weight))
                {
                    weight = FontWeight.Regular;
                }
                if (FontSizes.TryGetValue(elite, out float[]? sizes))
                {
                    for (var i = 0; i < sizes.Length; i++)
                    {
                        CreateDefaultTextFormat(elite, (FontSize)i, fontName, sizes[i], weight, isCustomFont);
                    }
                }
            }
        }

        /// <summary>
        /// Reads each embedded TTF whole into a byte array, pins it and hands its address to Pfc.
        /// </summary>
        private void LoadPrivateFonts()
        {
            string[] fontNames = { "EuroCaps", "fontawesome-webfont", "Orbitron-Medium", "Sintony-Regular", "Sintony-Bold", "Telegrama-Render", "RockSalt", "PixeloidSans",
            "PixeloidMono" };
            foreach (string fontName in fontNames)
            {
                // The short name becomes a resource name; PixeloidSans, for example, becomes
                // EliteG19s.Fonts.PixeloidSans.ttf.
                string fontFileName = $"EliteG19s.Fonts.{fontName}.ttf";
                using var fontStream = typeof(SharpDXManager).Assembly.GetManifestResourceStream(fontFileName);
                var fontData = new byte[fontStream.Length];
                fontStream.Read(fontData, 0, fontData.Length);
                // GDI+ reads a memory font from this address for as long as the collection uses it,
                // so the array stays pinned until Dispose has released the collection.
                var ptr = System.Runtime.InteropServices.GCHandle.Alloc(fontData, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    IntPtr filePointer = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(fontData, 0);
                    Pfc.AddMemoryFont(filePointer, (int)fontStream.Length);
                }
                finally
                {
                    // Recording the handle in finally means Dispose frees it even when
                    // AddMemoryFont throws.
                    fontDataHandles.Add(ptr);
                }
            }
        }

        /// <summary>
        /// Creates the inner size table the first time a font is seen and overwrites any format
        /// already in the same slot. Custom fonts resolve against the embedded Fonts collection;
        /// the others use the system collection.
        /// </summary>
        private void CreateDefaultTextFormat(EliteFont fontName, FontSize size, string fontFamilyName, float fontSize, FontWeight fontWeight, bool isCustomFont)
        {
            if (!textFormats.TryGetValue(fontName, out var fontFormats))
            {
                fontFormats = new Dictionary<FontSize, TextFormat>();
                textFormats[fontName] = fontFormats;
            }
            if (isCustomFont)
            {
                fontFormats[size] = new TextFormat(DwFactory, fontFamilyName, Fonts, fontWeight, FontStyle.Normal, FontStretch.Normal, fontSize);
            }
            else
            {
                fontFormats[size] = new TextFormat(DwFactory, fontFamilyName, fontWeight, FontStyle.Normal, FontStretch.Normal, fontSize);
            }
        }
        /// <summary>
        /// Maps DirectWrite family names to EliteFont values; a family with no entry here gets no
        /// text formats.
        /// </summary>
        internal static Dictionary<string, EliteFont> FontNames = new Dictionary<string, EliteFont>()
        {
            { "FontAwesome", EliteFont.FontAwesome },
            { "Orbitron", EliteFont.Orbitron },
            { "Sintony", EliteFont.Sintony },
            { "Euro Caps", EliteFont.EuroCaps },
            { "Telegrama Render", EliteFont.Telegrama },
            { "Rock Salt", EliteFont.RockSalt },
            { "Verdana", EliteFont.Verdana },
            { "Courier New", EliteFont.CourierNew },
            { PixeloidSansFamilyName, EliteFont.PixeloidSans },
            { PixeloidMonoFamilyName, EliteFont.PixeloidMono },
        };

        /// <summary>
        /// Weight used for every format of each font; PrepareFont falls back to Regular for a
        /// missing entry.
        /// </summary>
        internal static Dictionary<EliteFont, FontWeight> FontWeights = new Dictionary<EliteFont, FontWeight>()
        {
             {EliteFont.RockSalt, FontWeight.Bold},
            { EliteFont.Sintony, FontWeight.Regular },
            { EliteFont.Orbitron, FontWeight.Medium },
            { EliteFont.FontAwesome, FontWeight.Regular },
            { EliteFont.EuroCaps, FontWeight.Regular },
            { EliteFont.Telegrama, FontWeight.Regular },
            { EliteFont.Verdana, FontWeight.Regular },
            { EliteFont.CourierNew, FontWeight.Regular },
            { EliteFont.PixeloidSans, FontWeight.Regular },
            { EliteFont.PixeloidMono, FontWeight.Regular },
        };

        /// <summary>
        /// Point sizes indexed by FontSize slot. Each array has eight entries, so slots 0 to 7
        /// exist for every font, but the points per slot differ: slot 4 is 22 for Orbitron, 20 for
        /// EuroCaps and 16 for both Pixeloid fonts.
        /// </summary>
        internal static Dictionary<EliteFont, float[]> FontSizes = new Dictionary<EliteFont, float[]>()
        {
            {EliteFont.FontAwesome, [10,12,14,16,22,24,30,36]},
            {EliteFont.Orbitron, [10,12,14,16,22,24,30,36]},
            {EliteFont.Sintony, [10,12,14,16,22,24,30,36]},
            {EliteFont.EuroCaps,  [10,12,14,16,20,24,30,36]},
            {EliteFont.Telegrama, [10,12,14,15,22,24,30,36]},
            {EliteFont.RockSalt, [10,12,14,16,22,24,30,36]},
            {EliteFont.Verdana, [11,12,14,16,22,24,30,36]},
            {EliteFont.CourierNew, [11,12,14,16,22,24,30,36]},
            {EliteFont.PixeloidSans, [9,10,11,12,16,20,24,28]},
            {EliteFont.PixeloidMono,[9,10,11,12,16,20,24,28]},
        };

        /// <summary>
        /// Static, so ConvertBitmap calls are serialized across every manager instance, not just
        /// within one.
        /// </summary>
        private static readonly object convertLock = new object();

        /// <summary>
        /// Transforms through the cache, then turns the 0-255 channel vector into a SharpDX Color.
        /// </summary>
        public Color GetColor(Vector4 color)
        {
            return GetTransformedColor(color).ToSharpDXColor();
        }

        /// <summary>
        /// Alpha is set to 255 after the conversion, so the result is opaque whatever the packed
        /// value held.
        /// </summary>
        public static Color GetColorFromHLS(short hue, short brightness, short saturation)
        {
            int rgb = NativeMethods.ColorHLSToRGB(hue, brightness, saturation);
            return new Color(rgb) { A = 255 };
        }

        /// <summary>
        /// Reads X, Y and Z as red, green and blue and W as alpha, all 0-255. Casting truncates
        /// fractions, and a channel outside 0-255 makes FromArgb throw ArgumentException. The
        /// result holds hue, lightness and saturation in X, Y and Z, with alpha kept in W.
        /// </summary>
        public static Vector4 GetHLSFromRGB(Vector4 rgba)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb((int)rgba.W, (int)rgba.X, (int)rgba.Y, (int)rgba.Z);
            int h = 0;
            int l = 0;
            int s = 0;
            NativeMethods.ColorToHLS(c, ref h, ref l, ref s);
            return new Vector4(h, l, s, rgba.W);
        }

        /// <summary>
        /// Takes separate channels and leaves alpha out; the results come back through the ref
        /// parameters.
        /// </summary>
        public static void GetHLSFromRGB(int r, int g, int b, ref int h, ref int l, ref int s)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb(r, g, b);
            NativeMethods.ColorToHLS(c, ref h, ref l, ref s);
        }

        public static Color GetRGBFromHLS(short h, short l, short s)
        {
            int rgb = NativeMethods.ColorHLSToRGB(h, l, s);
            return new Color(rgb) { A = 255 };
        }

        /// <summary>
        /// Scales hue, saturation and luminosity by the given factors, where 1 leaves a component
        /// as it is. The round trip goes through HSLColor's conversions to and from
        /// System.Drawing.Color, and the result is R, G, B, A in 0-255.
        /// </summary>
        public static Vector4 ChangeColor(Vector4 rgba, float hueAmount, float satAmount, float briAmount)
        {
            HSLColor hsl = System.Drawing.Color.FromArgb((int)rgba.W, (int)rgba.X, (int)rgba.Y, (int)rgba.Z);
            hsl.Hue *= hueAmount;
            hsl.Saturation *= satAmount;
            hsl.Luminosity *= briAmount;
            System.Drawing.Color tgt = hsl;
            return new Vector4(tgt.R, tgt.G, tgt.B, tgt.A);
        }

        /// <summary>
        /// Linear interpolation per channel: fraction 0 gives fromColor and 1 gives toColor, so a
        /// red channel going from 0 to 200 gives 50 at 0.25. Nothing clamps the fraction, so values
        /// outside 0 to 1 extrapolate.
        /// </summary>
        public static Vector4 CalculateGradientColor(Vector4 fromColor, Vector4 toColor, double fraction)
        {
            float f2 = (float)fraction;
            return new Vector4(
                (toColor.X - fromColor.X) * f2 + fromColor.X,
                (toColor.Y - fromColor.Y) * f2 + fromColor.Y,
                (toColor.Z - fromColor.Z) * f2 + fromColor.Z,
                (toColor.W - fromColor.W) * f2 + fromColor.W
            );
        }

        /// <summary>
        /// Change color based on the current color tempearture setting
        /// </summary>
        public Vector4 GetTransformedColor(Vector4 color)
        {
            return GetTransformedColor(color, ColorMatrix);
        }

        /// <summary>
        /// Transforms entries 0 to 2 in place as R, G and B, with alpha taken as 255; results are
        /// truncated to int and any entry after index 2 is left untouched. The array needs at least
        /// three elements.
        /// </summary>
        public void TransformColor(int[] color)
        {
            var tgt = GetTransformedColor(new Vector4(color[0], color[1], color[2], 255));
            color[0] = (int)tgt.X;
            color[1] = (int)tgt.Y;
            color[2] = (int)tgt.Z;
        }

        /// <summary>
        /// Same as the int version, but values are written back without truncation.
        /// </summary>
        public void TransformColor(float[] color)
        {
            var tgt = GetTransformedColor(new Vector4(color[0], color[1], color[2], 255));
            color[0] = tgt.X;
            color[1] = tgt.Y;
            color[2] = tgt.Z;
        }


        /// <summary>
        /// Bypasses the cache and always calls the transformer, so colorTransformer must exist;
        /// after the no-transform constructor branch, the null-forgiving access throws
        /// NullReferenceException.
        /// </summary>
        public Color ForceTransformColor(Vector4 color)
        {
            return colorTransformer!.Transform(color, ColorMatrix);
        }

        /// <summary>
        /// Returns the input unchanged when there is no transformer. Because the cache key is the
        /// input colour alone, a cached colour comes back the same whatever matrix is passed. If
        /// the transformer throws, the input is returned and nothing is cached, so the next call
        /// tries again. Concurrent first calls for one colour may each transform it, and TryAdd
        /// keeps whichever result lands first.
        /// </summary>
        public Vector4 GetTransformedColor(Vector4 color, ColorMatrix matrix)
        {
            if (colorTransformer == null) return color;
            if (transformedColors.TryGetValue(color, out var transformed)) return transformed;

            try
            {
                var tgt = colorTransformer.Transform(color, matrix);
                transformed = new Vector4(tgt.R, tgt.G, tgt.B, tgt.A);
                transformedColors.TryAdd(color, transformed);
                return transformed;
            }
            catch
            {
                return color;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the cached text formats before the DirectWrite factory that made them, then the
        /// WIC factory and both font collections, and sets each property to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var fontSize in textFormats.Values)
                {
                    foreach (var font in fontSize.Values)
                    {
                        font.Dispose();
                    }
                }
                DwFactory.Dispose();
                DwFactory = null;
                WICFactory.Dispose();
                WICFactory = null;
                Fonts.Dispose();
                Fonts = null;
                Pfc.Dispose();
                Pfc = null;
                // Must come after Pfc.Dispose, because GDI+ reads these arrays for as long as the
                // collection is alive.
                foreach (var handle in fontDataHandles)
                {
                    handle.Free();
                }
                fontDataHandles.Clear();
                _transformedLogo?.Dispose();
            }
        }

        /// <summary>
        /// Returns the shared cached format, or null with a logged error when that font and slot
        /// have none. Callers must not dispose it, since Dispose does.
        /// </summary>
        public TextFormat GetTextFormat(EliteFont font, FontSize fontSize)
        {
            return CreateTextFormat(font, fontSize);
        }

        private TextFormat CreateTextFormat(EliteFont font, FontSize fontSize)
        {
            if (textFormats.TryGetValue(font, out var form) && form.TryGetValue(fontSize, out var tgt))
            {
                return tgt;
            }
            // Should never happen!
            Trace.TraceError($"Asked for font {font}, with size {fontSize}, but it's not here...");
            return null;
        }

        /// <summary>
        /// Sets alignment and wrapping on the shared cached format itself, so those settings stay
        /// for every later user of that format. The float.MaxValue defaults leave width and height
        /// unbounded.
        /// </summary>
        public TextLayout CreateTextLayout(EliteFont font, FontSize fontSize, string text, TextAlignment alignment = TextAlignment.Leading, WordWrapping wrapping = WordWrapping.Wrap, float maxWidth = 3.4028235E+38f, float maxHeight = 3.4028235E+38f)
        {
            var tgt = CreateTextFormat(font, fontSize);
            tgt.TextAlignment = alignment;
            tgt.WordWrapping = wrapping;
            return CreateTextLayout(tgt, text, maxWidth, maxHeight);
        }

        public TextLayout CreateTextLayout(EliteFont font, float fontSize, string text, TextAlignment alignment = TextAlignment.Leading, WordWrapping wrapping = WordWrapping.Wrap, float maxWidth = 3.4028235E+38f, float maxHeight = 3.4028235E+38f)
        {
            // Borrows the family name and weight from the font's Medium slot and builds a
            // temporary format at the exact point size. That format always resolves against the
            // embedded Fonts collection, even for fonts prepared from the system collection, and
            // is disposed once the layout has been created.
            var baseFont = CreateTextFormat(font, FontSize.Medium);
            using (var newFormat = new TextFormat(DwFactory, baseFont.FontFamilyName, Fonts, baseFont.FontWeight, SharpDX.DirectWrite.FontStyle.Normal, FontStretch.Normal, fontSize)
            { TextAlignment = alignment, WordWrapping = wrapping })
            {
                return CreateTextLayout(newFormat, text, maxWidth, maxHeight);
            }
        }

        private TextLayout CreateTextLayout(TextFormat textFormat, string text, float maxWidth = 3.4028235E+38f, float maxHeight = 3.4028235E+38f)
        {
            // Null text gives an empty layout instead of an exception.
            return new TextLayout(DwFactory, text ?? string.Empty, textFormat, maxWidth, maxHeight);
        }

        /// <summary>
        /// j is incremented before each pass. The first attempt runs with j 1 and swallows any
        /// exception; the second runs with j 2, turns on the pixel-format fallbacks, and logs and
        /// rethrows if it fails. Since the second attempt always returns or throws, a third never
        /// starts, and a missing asset returns null without a retry.
        /// </summary>
        public Bitmap LoadBitmap(string filename, bool isTransformColors, RenderTarget renderTarget)
        {
            int j = 0;
            while (j++ < 3)
            {
                try
                {
                    var rawStream = ImageAssetLoader.OpenRead(filename);
                    if (rawStream == null)
                    {
                        return null;
                    }
                    return LoadBitmap(rawStream, isTransformColors, filename, renderTarget, j == 2);
                }
                catch (Exception ex)
                {
                    if (j == 2)
                    {
                        Trace.TraceError("Exception in SharpDXManager.LoadBitmap(" + filename + "): " + ex.Message);
                        Trace.TraceInformation(ex.StackTrace);
                        throw;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Blocks on the shared HTTP client until the response stream arrives. Any failure, whether
        /// network or decoding, is logged and returned as null rather than thrown; fallbacks are
        /// off, so only premultiplied BGRA is tried.
        /// </summary>
        public Bitmap LoadBitmap(Uri uri, bool isTransformColors, RenderTarget renderTarget)
        {
            try
            {
                var rawStream = Utilities.HttpHelper.Client.GetStreamAsync(uri).GetAwaiter().GetResult();
                return LoadBitmap(rawStream, isTransformColors, uri, renderTarget, false);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception in SharpDXManager.LoadBitmap({uri}): {ex.Message}");
                Trace.TraceInformation(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Either swaps in the transformer's recoloured stream or copies the source into memory,
        /// and in both cases stream ends up holding the data to decode, which is disposed after
        /// conversion. Only frame 0 is decoded, and name is used only in error messages.
        /// </summary>
        public Bitmap LoadBitmap(Stream stream, bool isTransformColors, object name, RenderTarget renderTarget, bool isTryDifferentFormats)
        {
            if (isTransformColors && colorTransformer != null)
            {
                stream = colorTransformer.Transform(stream, ColorMatrix, GetTransformedColor(EliteColors.Background));
            }
            else
            {
                // The untransformed stream is copied into memory, so it need not report its
                // length. The source is disposed and the decoder reads from the in-memory
                // copy.
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                stream.Dispose();
                ms.Position = 0;
                stream = ms;
            }
            var decoder = new BitmapDecoder(WICFactory, stream, DecodeOptions.CacheOnLoad);
            var bitmapFrameDecode = decoder.GetFrame(0);
            var bitmap = ConvertFormat(renderTarget, bitmapFrameDecode, SharpDX.WIC.PixelFormat.Format32bppPBGRA, name, isTryDifferentFormats);
            decoder.Dispose();
            stream.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Converts the frame to the requested pixel format and makes a Direct2D bitmap from it.
        /// With fallbacks on, each failure is logged and the next format tried, PBGRA then PRGBA
        /// then BGRA. A failure in BGRA, or any failure with fallbacks off, is rethrown, so
        /// recursion goes at most three calls deep.
        /// </summary>
        private Bitmap ConvertFormat(RenderTarget renderTarget, BitmapFrameDecode bitmapFrameDecode, Guid bitmapConverterPixelFormat, object name, bool isTryDifferentFormats)
        {
            try
            {
                using (var fconv = new FormatConverter(WICFactory))
                {
                    fconv.Initialize(bitmapFrameDecode, bitmapConverterPixelFormat);
                    return Bitmap.FromWicBitmap(renderTarget, fconv);
                }
            }
            catch (Exception ex)
            {
                if (isTryDifferentFormats)
                {
                    Trace.TraceError("Exception in SharpDXManager.LoadBitmap('" + name?.ToString() + "'): " + ex.Message);
                    if (bitmapConverterPixelFormat == SharpDX.WIC.PixelFormat.Format32bppPBGRA)
                    {
                        Trace.TraceWarning("Trying SharpDX.WIC.PixelFormat.Format32bppPRGBA");
                        return ConvertFormat(renderTarget, bitmapFrameDecode, SharpDX.WIC.PixelFormat.Format32bppPRGBA, name, isTryDifferentFormats);
                    }
                    else if (bitmapConverterPixelFormat == SharpDX.WIC.PixelFormat.Format32bppPRGBA)
                    {
                        Trace.TraceWarning("Trying SharpDX.WIC.PixelFormat.Format32bppBGRA");
                        return ConvertFormat(renderTarget, bitmapFrameDecode, SharpDX.WIC.PixelFormat.Format32bppBGRA, name, isTryDifferentFormats);
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Locks the GDI+ pixels as premultiplied 32-bit ARGB, which sits in memory as blue, green,
        /// red, alpha, matching the premultiplied B8G8R8A8 Direct2D format; the locked stride
        /// serves as the row pitch. Null input returns null.
        /// </summary>
        public Bitmap LoadBitmap(System.Drawing.Bitmap sourceBitmap, RenderTarget renderTarget)
        {
            if (sourceBitmap == null)
            {
                return null;
            }

            var sourceArea = new System.Drawing.Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height);
            var sourceData = sourceBitmap.LockBits(sourceArea, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);

            try
            {
                // Wraps the locked pixel memory read-only; it is valid only until UnlockBits in
                // finally, which runs even if bitmap creation throws.
                var stream = new DataStream(sourceData.Scan0, sourceData.Stride * sourceData.Height, true, false);
                var d2dFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied);
                return new Bitmap(renderTarget, new Size2(sourceBitmap.Width, sourceBitmap.Height), stream, sourceData.Stride, new BitmapProperties(d2dFormat));
            }
            finally
            {
                sourceBitmap.UnlockBits(sourceData);
            }
        }

        /// <summary>
        /// Recolours when a transformer exists, then copies the decoded image into a new Bitmap so
        /// it does not depend on the stream that finally closes. A missing asset returns null;
        /// other failures are logged and rethrown.
        /// </summary>
        public System.Drawing.Bitmap LoadBitmap(string filename, bool isTransformColors)
        {
            Stream stream = null;
            try
            {
                stream = ImageAssetLoader.OpenRead(filename);
                if (stream == null)
                {
                    return null;
                }
                if (isTransformColors && colorTransformer != null)
                {
                    stream = colorTransformer.Transform(stream, ColorMatrix, GetTransformedColor(EliteColors.Background));
                }
                return new System.Drawing.Bitmap(System.Drawing.Image.FromStream(stream));
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception in SharpDXManager.LoadBitmap[System.Drawing.Bitmap](" + filename + "): " + ex.Message);
                throw;
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Fills bmp from the GDI+ bitmap, or creates a new premultiplied BGRA bitmap of the
        /// source's size, which the caller then owns. A reused bmp must be the source's size, since
        /// the copy covers its whole area. A null bitmap or a null or disposed target returns null.
        /// Failures inside ConvertBitmapInternal are logged there, so the target still comes back,
        /// just without fresh pixels.
        /// </summary>
        public Bitmap ConvertBitmap(System.Drawing.Bitmap bitmap, RenderTarget renderTarget, Bitmap bmp = null)
        {
            if (renderTarget == null || renderTarget.IsDisposed || bitmap == null)
            {
                return null;
            }
            lock (convertLock)
            {
                try
                {
                    if (bmp == null)
                    {
                        var d2dFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied);
                        bmp = new Bitmap(renderTarget, new Size2(bitmap.Width, bitmap.Height), new BitmapProperties(d2dFormat));
                    }
                    // convert image before copying it in the bitmap...
                    // this is the most expencive operation but using pointers can't get any faster...
                    ConvertBitmapInternal(bitmap, bmp);
                    return bmp;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error converting bitmap: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// Locks the source as premultiplied 32-bit ARGB and copies it through a cached managed
        /// buffer into the Direct2D bitmap. With 4-byte pixels the stride equals width times 4, so
        /// drawOffsetWidth serves as the pitch: a 320 by 240 image gives a pitch of 1280 and a
        /// 307200-byte buffer.
        /// </summary>
        private void ConvertBitmapInternal(System.Drawing.Bitmap bitmap, Bitmap bmp)
        {
            var rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
            int drawOffsetWidth = bitmap.Width * 4;
            BitmapData? data = null;
            try
            {
                data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                var numbytes = data.Stride * bitmap.Height;
                // This lookup runs outside bufferLock; for calls that come through ConvertBitmap,
                // the static convertLock is what serializes them.
                if (!bufferCache.TryGetValue(numbytes, out var bytes))
                {
                    bytes = new byte[numbytes];
                    bufferCache[numbytes] = bytes;
                }
                // Keeps the shared buffer from being overwritten while its contents are copied
                // into Direct2D.
                lock (bufferLock)
                {

                    Marshal.Copy(data.Scan0, bytes, 0, numbytes);
                    bmp.CopyFromMemory(bytes, drawOffsetWidth);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown; finally still unlocks the source whenever
                // LockBits succeeded.
                Trace.TraceError("Exception in ConvertBitmap: " + e.GetErrorMessage());
            }
            finally
            {
                if (data != null)
                {
                    bitmap.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// Returns the recoloured stream when a transformer exists, otherwise the same stream
        /// unchanged.
        /// </summary>
        internal Stream TransformBitmapColors(Stream stream)
        {
            if (colorTransformer != null)
            {
                return colorTransformer.Transform(stream, ColorMatrix, GetTransformedColor(EliteColors.Background));
            }
            return stream;
        }

        internal Image GetTransformedLogo()
        {
            return _transformedLogo;
        }

        /// <summary>
        /// Copies WIC pixels, taken as 4 bytes each, into a new GDI+ bitmap locked as premultiplied
        /// ARGB. The source bytes are therefore read as blue, green, red, alpha with premultiplied
        /// colour, and GDI+ converts them into the bitmap's own 32-bit ARGB format on unlock.
        /// </summary>
        internal static Image ConvertWICBitmap(SharpDX.WIC.Bitmap wicBitmap)
        {
            var w = wicBitmap.Size.Width;
            var h = wicBitmap.Size.Height;
            var out_bitmap = new System.Drawing.Bitmap(w, h);
            // need to simulate a 32bpp buffer
            var imgData = new byte[w * h * 4];
            wicBitmap.CopyPixels(imgData, w * 4);

            var sourceArea = new System.Drawing.Rectangle(0, 0, out_bitmap.Width, out_bitmap.Height);
            var destData = out_bitmap.LockBits(sourceArea, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);

            var destPtr = destData.Scan0;
            // With 4-byte pixels the stride is w * 4, so imgSize equals the length of imgData and
            // the loop overwrites every byte read from the destination.
            var imgSize = Math.Abs(destData.Stride) * out_bitmap.Height;
            var destBytes = new byte[imgSize];

            Marshal.Copy(destPtr, destBytes, 0, imgSize);

            for (var i = 0; i < imgSize; i++)
                destBytes[i] = imgData[i];
            Marshal.Copy(destBytes, 0, destPtr, imgSize);

            out_bitmap.UnlockBits(destData);
            return out_bitmap;
        }

        /// <summary>
        /// Convert HSV to RGB
        /// h, s, and v must be a value in [0.f, 1.f]
        /// 
        /// @see https://en.wikipedia.org/wiki/HSL_and_HSV
        /// </summary>
        public static Vector4 HSVtoRGB(float hue, float saturation, float value, float alpha)
        {
            while (hue > 1)
                hue--;
            while (hue < 0)
                hue++;
            while (saturation > 1)
                saturation--;
            while (saturation < 0)
                saturation++;
            while (value > 1)
                value--;
            while (value < 0)
                value++;

            // maximum saturation values can cause errors as section boundaries map to eachother
            if (hue > .999f)
                hue = .999f;
            if (hue < .001f)
                hue = .001f;
            if (saturation > .999f)
                saturation = .999f;

            if (saturation < .001f)
                return new Vector4(value, value, value, alpha);   // Just value

            if (value > 0.999f)
                value = 0.999f;
            if (value < 0.001f)
                value = 0.001f;

            // Worked example: hue 0.5, saturation 1 and value 1, with saturation and value clamped
            // to 0.999. Then c is exactly 3, so section 3 returns about (0.001, 0.999, 0.999), a
            // cyan.
            float c = 6f * hue; // to bring hue to a number between 0 and 6
            if (c == 6) c = 0;
            int section = (int)c;

            // v1 is the lowest channel; v2 falls and v3 rises across the section according to the
            // fraction c - section.
            float v1 = value * (1f - saturation);
            float v2 = value * (1f - saturation * (c - section));
            float v3 = value * (1f - saturation * (1f - (c - section)));

            switch (section)
            {
                case 0:
                    return new Vector4(value, v3, v1, alpha);
                case 1:
                    return new Vector4(v2, value, v1, alpha);
                case 2:
                    return new Vector4(v1, value, v3, alpha);
                case 3:
                    return new Vector4(v1, v2, value, alpha);
                case 4:
                    return new Vector4(v3, v1, value, alpha);
                default:                   // case 5:
                    return new Vector4(value, v1, v2, alpha);
            }
        }

        /// <summary>
        /// Mixes colour with background by alpha, channel by channel; red 200 over 0 at alpha 0.25
        /// gives 50. The result always has alpha 255.
        /// </summary>
        public static Vector4 PremultiplyAlpha(Vector4 color, Vector4 backgroundColor, float alpha)
        {
            return new Vector4(
                color.X * alpha + (1 - alpha) * backgroundColor.X,
                color.Y * alpha + (1 - alpha) * backgroundColor.Y,
                color.Z * alpha + (1 - alpha) * backgroundColor.Z,
                255);
        }
    }

    public static class SharpDXExtensions
    {
        /// <summary>
        /// Drops Z.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static Vector2 ToVector2(this Vector3 vector) => new(vector.X, vector.Y);

        // Vector4 colours hold 0-255 channels (see EliteColors), in R, G, B, A order.
        public static Color ToSharpDXColor(this Vector4 color) => new((int)color.X, (int)color.Y, (int)color.Z, (int)color.W);
        public static Color ToSharpDXColor(this System.Drawing.Color color) => new(color.R, color.G, color.B, color.A);
        /// <summary>
        /// Moves W to the front, where FromArgb expects alpha. Each channel is truncated and must
        /// lie in 0-255, or FromArgb throws ArgumentException.
        /// </summary>
        public static System.Drawing.Color ToWindowsColor(this Vector4 color) => System.Drawing.Color.FromArgb((int)color.W, (int)color.X, (int)color.Y, (int)color.Z);
        public static System.Drawing.Color ToWindowsColor(this Color color) => System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
