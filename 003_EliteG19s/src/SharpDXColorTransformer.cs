/*
 * Applies a GDI+ style color matrix to a single color or to a whole image by running it through a
 * Direct2D ColorMatrix effect drawn into a WIC bitmap. Both Transform overloads follow the same
 * path: they build a premultiplied BGRA WIC render target, get its DeviceContext, create the
 * effect from the matrix, feed it a Direct2D bitmap, draw, and read the target back. The color
 * overload reads back one pixel, and the stream overload encodes the whole target as PNG. The WIC
 * and Direct2D factories come from the SharpDXManager given to the constructor. On any exception,
 * each overload logs through Trace and returns its input unchanged.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct2D1.Effects;
using SharpDX.DXGI;
using SharpDX.WIC;
using System.Diagnostics;

namespace EliteG19s
{
    internal class SharpDXColorTransformer
    {
        /// <summary>
        /// Both Transform overloads take this lock, so only one transform runs at a time on an
        /// instance.
        /// </summary>
        private readonly object locker = new();

        public SharpDXColorTransformer(SharpDXManager dXManager)
        {

            DXManager = dXManager;
        }

        public SharpDXManager DXManager { get; }

        /// <summary>
        /// Copies the first four rows of the GDI+ matrix into the Direct2D matrix, so GDI+ entry
        /// MatrixRC lands in M(R+1)(C+1). For example, Matrix12 goes to M23. The fifth row is not
        /// copied, so M51 to M54 keep their default zero and only the 4x4 part is applied. The
        /// caller owns the returned effect and disposes it.
        /// </summary>
        private ColorMatrix CreateColorMatrixEffect(DeviceContext deviceContext, System.Drawing.Imaging.ColorMatrix colorMatrix)
        {
            var colorMatrixEffect = new ColorMatrix(deviceContext);
            var rawMatrix = new SharpDX.Mathematics.Interop.RawMatrix5x4
            {
                M11 = colorMatrix.Matrix00,M12 = colorMatrix.Matrix01,M13 = colorMatrix.Matrix02,M14 = colorMatrix.Matrix03,
                M21 = colorMatrix.Matrix10,M22 = colorMatrix.Matrix11,M23 = colorMatrix.Matrix12,M24 = colorMatrix.Matrix13,
                M31 = colorMatrix.Matrix20,M32 = colorMatrix.Matrix21,M33 = colorMatrix.Matrix22,M34 = colorMatrix.Matrix23,
                M41 = colorMatrix.Matrix30,M42 = colorMatrix.Matrix31,M43 = colorMatrix.Matrix32,M44 = colorMatrix.Matrix33
            };
            colorMatrixEffect.Matrix = rawMatrix;
            return colorMatrixEffect;
        }

        /// <summary>
        /// Paints the color into a 1x1 bitmap and uses that bitmap as the effect's input. The
        /// effect is drawn at the origin of a 640x640 target, and only pixel (0,0) is copied back
        /// and rebuilt as a Color.
        /// </summary>
        internal SharpDX.Color Transform(SharpDX.Vector4 color, System.Drawing.Imaging.ColorMatrix colorMatrix)
        {
            lock (locker)
            {
                try
                {

                    // The WIC format is premultiplied BGRA to match the B8G8R8A8_UNorm
                    // premultiplied format of the Direct2D render target.
                    var pixelFormat = SharpDX.WIC.PixelFormat.Format32bppPBGRA;

                    using (var initBitmap = new SharpDX.WIC.Bitmap(DXManager.WICFactory, 640, 640, pixelFormat, BitmapCreateCacheOption.CacheOnLoad))
                    {
                        // create wic render target
                        var renderTargetProperties = new RenderTargetProperties
                        {
                            PixelFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
                            Type = RenderTargetType.Default,
                            Usage = RenderTargetUsage.None,
                            DpiX = 96,
                            DpiY = 96
                        };

                        using (var wicRenderTarget = new WicRenderTarget(DXManager.D2DFactory, initBitmap, renderTargetProperties)
                        {
                            TextAntialiasMode = TextAntialiasMode.Cleartype
                        })
                        {
                            // The effect and DrawImage need the DeviceContext interface of the
                            // render target. Drawing through it writes into initBitmap.
                            var deviceContext = wicRenderTarget.QueryInterface<DeviceContext>();
                            using (var colorMatrixEffect = CreateColorMatrixEffect(deviceContext, colorMatrix))
                            {
                                var inputColor = color.ToSharpDXColor();

                                // This one-pixel bitmap is the source image. Clearing its render
                                // target fills that single pixel with the input color.
                                using (var wicBitmap = new SharpDX.WIC.Bitmap(DXManager.WICFactory, 1, 1, SharpDX.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad))
                                {
                                    renderTargetProperties = new RenderTargetProperties
                                    {
                                        PixelFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
                                        Type = RenderTargetType.Default,
                                        Usage = RenderTargetUsage.None,
                                        DpiX = 96,
                                        DpiY = 96
                                    };

                                    using (var wicRenderTarget2 = new WicRenderTarget(DXManager.D2DFactory, wicBitmap, renderTargetProperties)
                                    {
                                        TextAntialiasMode = TextAntialiasMode.Cleartype,
                                        DotsPerInch = new Size2F(96, 96)
                                    })
                                    {
                                        wicRenderTarget2.BeginDraw();
                                        wicRenderTarget2.Clear(inputColor);
                                        wicRenderTarget2.EndDraw();
                                        // The bitmap is created only after EndDraw has written the
                                        // cleared pixel into wicBitmap. Creating it before EndDraw
                                        // would capture an unpainted pixel.
                                        using (var imageInput = SharpDX.Direct2D1.Bitmap.FromWicBitmap(wicRenderTarget2, wicBitmap))
                                        {
                                            // Input 0 is the only input of the color matrix
                                            // effect.
                                            colorMatrixEffect.SetInput(0, imageInput, true);

                                            wicRenderTarget.BeginDraw();

                                            // With no offset, the effect output is drawn at (0,0).
                                            // The transformed pixel therefore sits at the top-left
                                            // of initBitmap.
                                            deviceContext.DrawImage(colorMatrixEffect, InterpolationMode.Linear);

                                            wicRenderTarget.EndDraw();

                                            byte[] resultData = new byte[4];
                                            // The stride is 4 because one BGRA pixel is four
                                            // bytes. The bytes come back as blue, green, red,
                                            // alpha and are premultiplied. For example, [0, 0,
                                            // 128, 128] becomes Color(R=128, G=0, B=0, A=128).
                                            initBitmap.CopyPixels(new SharpDX.Mathematics.Interop.RawRectangle(0, 0, 1, 1), resultData, 4);

                                            // Create and return the result color
                                            return new SharpDX.Color(resultData[2], resultData[1], resultData[0], resultData[3]);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error transforming color: " + e.Message);
                    Trace.TraceInformation(e.StackTrace);
                    // On failure the untransformed input color is returned, so callers always
                    // receive a color.
                    return color.ToSharpDXColor();
                }
            }
        }


        /// <summary>
        /// Decodes the first frame of the stream and draws it through the effect into a bitmap of
        /// the same size. The result is encoded as premultiplied BGRA PNG into a new MemoryStream,
        /// rewound to position 0.
        /// </summary>
        internal System.IO.Stream Transform(System.IO.Stream inputStream, System.Drawing.Imaging.ColorMatrix colorMatrix, SharpDX.Vector4 backgroundColor)
        {
            lock (locker)
            {
                try
                {
                    var pixelFormat = SharpDX.WIC.PixelFormat.Format32bppPBGRA;
                    // CacheOnLoad decodes the image when it is loaded. Only frame 0 is used, so
                    // any later frames are ignored.
                    using (var wicDecoder = new BitmapDecoder(DXManager.WICFactory, inputStream, DecodeOptions.CacheOnLoad))
                    using (var wicFrame = wicDecoder.GetFrame(0))
                    using (var initBitmap = new SharpDX.WIC.Bitmap(DXManager.WICFactory, wicFrame.Size.Width, wicFrame.Size.Height, pixelFormat, BitmapCreateCacheOption.CacheOnLoad))
                    {
                        var renderTargetProperties = new RenderTargetProperties
                        {
                            PixelFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
                            Type = RenderTargetType.Default,
                            Usage = RenderTargetUsage.None,
                            DpiX = 96,
                            DpiY = 96
                        };

                        using (var wicRenderTarget = new WicRenderTarget(DXManager.D2DFactory, initBitmap, renderTargetProperties)
                        {
                            TextAntialiasMode = TextAntialiasMode.Cleartype
                        })
                        {
                            var deviceContext = wicRenderTarget.QueryInterface<DeviceContext>();
                            using (var colorMatrixEffect = CreateColorMatrixEffect(deviceContext, colorMatrix))
                            using (var wicFormatConverter = new FormatConverter(DXManager.WICFactory))
                            {
                                // Converts the frame from its native format to premultiplied BGRA.
                                // FromWicBitmap then gets a source whose format matches the render
                                // target.
                                wicFormatConverter.Initialize(wicFrame, SharpDX.WIC.PixelFormat.Format32bppPBGRA);
                                using (var source = SharpDX.Direct2D1.Bitmap.FromWicBitmap(wicRenderTarget, wicFormatConverter))
                                {
                                    // The decoded image is the effect's only input. The effect's
                                    // output covers the same pixel size as initBitmap.
                                    colorMatrixEffect.SetInput(0, source, true);

                                    wicRenderTarget.BeginDraw();

                                    deviceContext.DrawImage(colorMatrixEffect, InterpolationMode.Linear);

                                    wicRenderTarget.EndDraw();

                                    // This stream is not disposed here. It is returned, so the
                                    // caller owns it.
                                    var outputStream = new System.IO.MemoryStream();
                                    using (var wicStream = new SharpDX.WIC.WICStream(DXManager.WICFactory, outputStream))
                                    using (var encoder = new PngBitmapEncoder(DXManager.WICFactory, wicStream))
                                    using (var bitmapFrameEncode = new BitmapFrameEncode(encoder))
                                    {
                                        // WIC expects this order: initialize the frame, set its
                                        // size and pixel format, write the pixels, commit the
                                        // frame, then commit the encoder. The PNG is complete only
                                        // after encoder.Commit.
                                        bitmapFrameEncode.Initialize();
                                        bitmapFrameEncode.SetSize(wicFrame.Size.Width, wicFrame.Size.Height);
                                        // SetPixelFormat takes the GUID by reference, and WIC may
                                        // replace it with the closest format the PNG encoder
                                        // supports. A local copy is passed for that reason.
                                        var pixelFormatGuid = new System.Guid(SharpDX.WIC.PixelFormat.Format32bppPBGRA.ToByteArray());
                                        bitmapFrameEncode.SetPixelFormat(ref pixelFormatGuid);
                                        // Writes the rendered result in initBitmap, not the
                                        // original frame.
                                        bitmapFrameEncode.WriteSource(initBitmap);
                                        bitmapFrameEncode.Commit();
                                        encoder.Commit();
                                        // Rewinding lets the caller read the PNG from its first
                                        // byte.
                                        outputStream.Position = 0;
                                        return outputStream;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError($"Error transforming colors of bitmap stream: {e.Message}");
                    Trace.TraceInformation(e.StackTrace);
                    // On failure the caller gets back the original input stream instead of a
                    // transformed copy.
                    return inputStream;
                }
            }
        }


    }


}
