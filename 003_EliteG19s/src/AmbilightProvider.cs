/*
 * Samples the primary screen on a background loop as a 4 by 3 grid of average colours, raises them
 * through the Update event each tick and, when asked, spreads them over a 21 by 6 BGRA pixel
 * buffer. Callers share one loop by reference count: Request starts or joins it, Release drops a
 * client and stops the loop with the last one, and Stop ends it for all. Request, Release and Stop
 * change the count, task and cancellation source only under one lock, and KillTask cancels and
 * waits for the old loop before a new one starts. The loop owns the sample bitmap, creating it on
 * entry and disposing it on exit. Static helpers also capture a window or the desktop through GDI
 * into a Bitmap or a file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Utilities;

namespace EliteG19s
{

    /// <summary>
    /// Wraps the colour array passed to the constructor; GetValues returns that same array, not a
    /// copy.
    /// </summary>
    public class AmbilightUpdateEventArgs : EventArgs
    {
        private readonly Color[] values;

        public Color[] GetValues() => values;

        public AmbilightUpdateEventArgs(Color[] values)
        {
            this.values = values;
        }
    }

    public class AmbilightProvider : IDisposable
    {
        /// <summary>
        /// Size of the output buffer held in bitmap: 21 by 6 pixels at 4 bytes each gives 21*6*4 =
        /// 504 bytes.
        /// </summary>
        private const int BITMAP_WIDTH = 21;
        private const int BITMAP_HEIGHT = 6;
        /// <summary>
        /// The screen is cut into SAMPLE_COLS by SAMPLE_ROWS cells, 12 in all, and each cell is
        /// averaged to one entry of samples.
        /// </summary>
        private const int SAMPLE_COLS = 4;  // Number of columns to sample
        private const int SAMPLE_ROWS = 3;  // Number of rows to sample
        /// <summary>
        /// Guards clientCount, ambiTask and ambiCancellation; Request, Release and Stop take it
        /// around every change to them.
        /// </summary>
        private readonly object clientCountLock = new object();
        private readonly byte[] bitmap = new byte[BITMAP_WIDTH * BITMAP_HEIGHT * 4];
        /// <summary>
        /// Reused every tick: Sample fills it in row-major order at index y*4+x and returns this
        /// same array.
        /// </summary>
        private readonly Color[] samples = new Color[SAMPLE_COLS * SAMPLE_ROWS];
        /// <summary>
        /// Latest loop task; KillTask keeps it while the loop is still running, so Request can
        /// chain the next loop after it.
        /// </summary>
        private Task ambiTask = null;
        private CancellationTokenSource ambiCancellation = null;
        /// <summary>
        /// Number of callers that have requested the loop and not released it; Stop and the last
        /// Release reset it to 0.
        /// </summary>
        private int clientCount = 0;
        // Screen capture fields
        private int sampleWidth;
        /// <summary>
        /// Size of one screen cell in pixels, set by PrepareSample from the primary screen;
        /// CopyFromScreen copies this much for each cell.
        /// </summary>
        private int sampleHeight;
        /// <summary>
        /// Scratch image of one cell, created when a loop starts and disposed when it ends; only
        /// the loop thread draws into it.
        /// </summary>
        private Bitmap sampleBitmap;
        /// <summary>
        /// GetAverageColor reads a 9 by 9 grid of pixels from each cell, 81 reads, and divides the
        /// channel sums by that count.
        /// </summary>
        private const int HORIZONTAL_PIXELS_TO_SAMPLE = 9;
        private const int VERTICAL_PIXELS_TO_SAMPLE = 9;
        private const int TOTAL_PIXELS_TO_SAMPLE = HORIZONTAL_PIXELS_TO_SAMPLE * VERTICAL_PIXELS_TO_SAMPLE;
        /// <summary>
        /// Raised on the loop thread once per tick, after the buffer has been updated.
        /// </summary>
        public event EventHandler<AmbilightUpdateEventArgs> Update;

        /// <summary>
        /// Set true when a loop starts and false when it ends or is killed; the loop checks it too,
        /// so clearing it ends the loop at its next pass.
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// When true, each tick also rewrites the 21 by 6 buffer returned by GetBitmap.
        /// </summary>
        public bool IsUpdateBitmap { get; set; }
        /// <summary>
        /// Delay between ticks in milliseconds, read on every tick, so a change takes effect at the
        /// next wait.
        /// </summary>
        public int AmbilightUpdateInterval { get; set; } = 250;

        public AmbilightProvider(int frequency)
        {
            // The given frequency is the tick delay in milliseconds and replaces the default of
            // 250.
            AmbilightUpdateInterval = frequency;
        }


        /// <summary>
        /// Joins a running loop by raising the client count, or starts a fresh one. If the count
        /// goes above 1 but the task has finished or never started, the count is reset to 1 and a
        /// new loop starts, so a loop that ended on its own leaves no stale clients. Example: two
        /// calls on an idle provider give count 1 and a new loop, then count 2 and an early return.
        /// </summary>
        public void Request()
        {
            CancellationToken token;
            lock (clientCountLock)
            {
                if (++clientCount > 1)
                {
                    if (ambiTask != null && !ambiTask.IsCompleted)
                        return;
                    clientCount = 1;
                }
                // KillTask cancels and waits for any earlier loop and drops the old cancellation
                // source before the new one is made.
                KillTask();
                // Create a new cancellation token for the new task
                ambiCancellation = new CancellationTokenSource();
                // The token is copied out so the loop sees this source's cancel even after the
                // field is replaced; passing it to ContinueWith with LazyCancellation cancels the
                // continuation only after the earlier task has finished, so two loops never
                // overlap.
                token = ambiCancellation.Token;

                // LongRunning gives the loop its own thread, since it blocks between ticks. A loop
                // that outlived KillTask's wait shares the sample bitmap and IsRunning, so the new
                // loop starts only once it has ended.
                ambiTask = (ambiTask ?? Task.CompletedTask).ContinueWith(_ => AmbiLoop(token), token, TaskContinuationOptions.LongRunning | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Drops one client. The loop is stopped when this was the last client, or when no loop is
        /// running, in which case the count is simply cleared, so an extra Release on an idle
        /// provider leaves the count at 0 rather than negative.
        /// </summary>
        public void Release()
        {
            lock (clientCountLock)
            {
                // Only stop if this is the last client and task is actually running
                if (clientCount > 1 && ambiTask != null && !ambiTask.IsCompleted)
                {
                    clientCount--;
                }
                else
                {
                    clientCount = 0;
                    KillTask();
                }
            }
        }

        /// <summary>
        /// Ends the loop for every client, whatever the count. Cancellation exceptions from the
        /// wait are expected and swallowed; any other fault is rethrown into the outer catch and
        /// traced, and the finally block still clears all state.
        /// </summary>
        public void Stop()
        {
            lock (clientCountLock)
            {
                try
                {
                    ambiCancellation?.Cancel();

                    // Wait for task to complete gracefully before forcing stop
                    if (ambiTask != null && !ambiTask.IsCompleted)
                    {
                        try
                        {
                            // Waits at most one second; with the further wait inside KillTask in
                            // finally, Stop can block for about two seconds before it drops the
                            // task reference and clears IsRunning.
                            ambiTask.Wait(1000);
                        }
                        catch (AggregateException ae)
                        {
                            if (!ae.InnerExceptions.All(e => e is TaskCanceledException || e is OperationCanceledException))
                                throw;
                        }
                        catch (OperationCanceledException) { }
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceInformation(e.ToString());
                }
                finally
                {
                    clientCount = 0;
                    KillTask();
                    // Clean up current cancellation source
                    ambiCancellation?.Dispose();
                    ambiCancellation = null;
                    ambiTask = null;
                    IsRunning = false;
                }
            }
        }

        /// <summary>
        /// Runs on the task's thread until cancelled or until IsRunning is cleared: each tick
        /// samples the 12 screen cells, optionally refreshes the buffer, raises Update and then
        /// waits the interval. The delay observes the token, so a cancel ends the wait early
        /// instead of waiting out a full interval.
        /// </summary>
        private void AmbiLoop(CancellationToken token)
        {
            IsRunning = true;

            try
            {
                PrepareSample();

                while (IsRunning && !token.IsCancellationRequested)
                {
                    // Returns the reused samples array; cells whose capture failed this tick keep
                    // the previous tick's colour.
                    var colors = Sample();

                    if (IsUpdateBitmap)
                    {
                        // Every one of the 126 buffer pixels is recomputed from the 12 samples on
                        // each tick.
                        for (int y = 0; y < BITMAP_HEIGHT; y++)
                        {
                            for (int x = 0; x < BITMAP_WIDTH; x++)
                            {
                                SetPixel(x, y, colors);
                            }
                        }

                    }

                    // Subscribers receive the samples array itself, which the next tick
                    // overwrites, so a handler that keeps the colours has to copy them.
                    Update?.Invoke(this, new AmbilightUpdateEventArgs(colors));

                    // Use cancellable delay instead of Thread.Sleep
                    Task.Delay(AmbilightUpdateInterval, token).Wait();
                }
            }
            catch (AggregateException ae)
            {
                // Waiting on Task.Delay reports a cancel as an AggregateException holding a
                // TaskCanceledException, which ends the loop quietly; any other inner exception is
                // rethrown, and because a throw from a catch block skips the sibling catch below,
                // it faults the task after finally has run.
                if (!ae.InnerExceptions.All(e => e is TaskCanceledException || e is OperationCanceledException))
                    throw;
            }
            catch (OperationCanceledException) { /* Expected when cancelled */ }
            catch (Exception e)
            {
                // Other failures, such as an error while creating the sample bitmap, are traced
                // and end the loop without faulting the task.
                Trace.TraceError("Error sampling screen for Ambilight: " + e.GetErrorMessage());
                Trace.TraceInformation(e.StackTrace);
            }
            finally
            {
                // Runs on every exit path, so the sample bitmap is disposed and IsRunning cleared
                // even after an error.
                CleanupSample();
                IsRunning = false;
            }
        }

        /// <summary>
        /// Stops the current loop without touching clientCount: clearing IsRunning and cancelling
        /// the token both make the loop exit, then it waits up to one second for it. Errors from
        /// cancel, wait and dispose are all swallowed, so it can run from Dispose and from the
        /// finally block in Stop.
        /// </summary>
        private void KillTask()
        {
            IsRunning = false;
            if (ambiCancellation != null)
            {
                try { ambiCancellation.Cancel(); } catch { }
            }

            // Wait for task to complete gracefully before forcing stop
            if (ambiTask != null && !ambiTask.IsCompleted)
            {
                try { ambiTask.Wait(1000); } catch { }
            }

            // Clean up cancellation source. A loop still running after the wait is kept, so
            // Request starts the next loop after it.
            try { ambiCancellation?.Dispose(); } catch { }
            ambiCancellation = null;
            if (ambiTask?.IsCompleted == true)
                ambiTask = null;
        }

        /// <summary>
        /// Captures the whole desktop window through CaptureWindow; the caller owns and disposes
        /// the returned Bitmap.
        /// </summary>
        public static Bitmap CaptureScreen()
        {
            return CaptureWindow(NativeMethods.User32.GetDesktopWindow());
        }

        /// <summary>
        /// Copies a window's on-screen pixels into a new Bitmap through GDI: the window's device
        /// context is blitted into a memory bitmap of the window rectangle's size, which is then
        /// converted. Example: a rect with left 100, right 740, top 50 and bottom 530 gives a 640
        /// by 480 capture.
        /// </summary>
        public static Bitmap CaptureWindow(IntPtr handle)
        {
            // Get the device context for the window or desktop
            var windowDC = NativeMethods.User32.GetWindowDC(handle);

            // Get the window's rectangle
            NativeMethods.User32.RECT rect = new NativeMethods.User32.RECT();
            NativeMethods.User32.GetWindowRect(handle, ref rect);

            // Calculate the width and height
            var width = rect.right - rect.left;
            var height = rect.bottom - rect.top;

            // Create a compatible DC and bitmap
            var memDC = NativeMethods.GDI32.CreateCompatibleDC(windowDC);
            var bmp = NativeMethods.GDI32.CreateCompatibleBitmap(windowDC, width, height);
            // The memory DC's original bitmap is kept so it can be selected back before the DC is
            // deleted.
            var oldBitmap = NativeMethods.GDI32.SelectObject(memDC, bmp);

            // Copy the on-screen image from the DC to the bitmap
            NativeMethods.GDI32.BitBlt(memDC, 0, 0, width, height, windowDC, 0, 0, NativeMethods.GDI32.SRCCOPY);

            // Cleanup
            NativeMethods.GDI32.SelectObject(memDC, oldBitmap);
            // The memory DC is deleted only after its original bitmap is selected back, and the DC
            // from GetWindowDC is returned with ReleaseDC.
            NativeMethods.GDI32.DeleteDC(memDC);
            NativeMethods.User32.ReleaseDC(handle, windowDC);

            // Convert to C# Bitmap
            var result = Image.FromHbitmap(bmp);
            // FromHbitmap makes its own copy of the pixels, so the GDI bitmap can be deleted
            // straight after and the result stays valid.
            NativeMethods.GDI32.DeleteObject(bmp);

            return result;
        }

        private void PrepareSample()
        {
            // The primary screen's size, as the rest of the program takes it (user32 is Windows only).
            PrepareSample(Screen.PrimaryScreen.Bounds.Size);
        }

        /// <summary>
        /// Splits the screen size into the cell size by integer division, dropping any remainder at
        /// the right and bottom edges. Example: 1920 by 1080 gives 480 by 360 cells; 1366 by 768
        /// gives 341 by 256, so the rightmost 2 pixel columns are never sampled.
        /// </summary>
        private void PrepareSample(Size size)
        {
            var width = size.Width;
            var height = size.Height;

            sampleWidth = width / SAMPLE_COLS;
            sampleHeight = height / SAMPLE_ROWS;
            // Created once per loop and reused for every cell of every tick; CleanupSample
            // disposes it when the loop ends.
            sampleBitmap = new Bitmap(sampleWidth, sampleHeight); // Pre-create bitmap
        }

        /// <summary>
        /// Errors while disposing are swallowed so the loop's finally block always goes on to clear
        /// IsRunning.
        /// </summary>
        private void CleanupSample()
        {
            try
            {
                sampleBitmap?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Fills the 12 cells one at a time: each copies its screen rectangle into the top left of
        /// the scratch bitmap, locks it for reading and averages a grid of its pixels. Cell (x, y)
        /// starts at screen point (x*sampleWidth, y*sampleHeight), so with 480 by 360 cells the
        /// cell x=2, y=1 is read from (960, 360) into samples[6].
        /// </summary>
        private Color[] Sample()
        {
            using (Graphics g = Graphics.FromImage(sampleBitmap))
            {
                BitmapData bitmapData = null;
                var rect = new Rectangle(0, 0, sampleBitmap.Width, sampleBitmap.Height);
                var size = new Size(sampleBitmap.Width, sampleBitmap.Height);

                try
                {

                    for (int y = 0; y < SAMPLE_ROWS; y++)
                    {
                        for (int x = 0; x < SAMPLE_COLS; x++)
                        {
                            var sampleX = sampleWidth * x;
                            var sampleY = sampleHeight * y;
                            // Screen capture first
                            g.CopyFromScreen(sampleX, sampleY, 0, 0, size); // Copy image from desktop to own image

                            // Locking as 32bpp PArgb gives 4 bytes per pixel with blue first, the
                            // layout GetAverageColor reads.
                            bitmapData = sampleBitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);

                            samples[y * SAMPLE_COLS + x] = GetAverageColor(bitmapData, sampleWidth, sampleHeight);

                            sampleBitmap.UnlockBits(bitmapData);
                            // Cleared after each unlock so the catch block unlocks only a lock
                            // that is still held.
                            bitmapData = null; // Reset to prevent double-unlock
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure skips the remaining cells for this tick; they keep the previous
                    // tick's colours and the array is still returned.
                    Trace.TraceError("Exception in ScreenCapture.Sample: " + e.GetErrorMessage());
                    // Safely unlock bitmap if still locked
                    if (bitmapData != null)
                    {
                        sampleBitmap.UnlockBits(bitmapData);
                    }
                }
            }
            return samples;
        }


        /// <summary>
        /// Averages the blue, green and red bytes of an evenly spaced grid inside one cell, using a
        /// step of the cell size divided by 10, so the 9 samples per axis sit 1 to 9 steps in from
        /// the edge. Example: a width of 480 gives a step of 48 and columns 48, 96 up to 432. Each
        /// sum stays at most 81*255 = 20655, and dividing it by 81 with the three-argument FromArgb
        /// gives a fully opaque colour.
        /// </summary>
        private static Color GetAverageColor(BitmapData bitmapData, int width, int height)
        {
            int xSkip = width / (HORIZONTAL_PIXELS_TO_SAMPLE + 1);
            int ySkip = height / (VERTICAL_PIXELS_TO_SAMPLE + 1);
            // Stride is the byte length of one locked row, which can include padding, so rows are
            // stepped by it rather than by width*4.
            int stride = bitmapData.Stride;

            int totalRed = 0, totalGreen = 0, totalBlue = 0;

            // Sample pixels in a grid pattern
            for (int sampleY = 0; sampleY < VERTICAL_PIXELS_TO_SAMPLE; sampleY++)
            {
                for (int sampleX = 0; sampleX < HORIZONTAL_PIXELS_TO_SAMPLE; sampleX++)
                {
                    // With a cell narrower than 10 pixels the step is 0 and every sample on that
                    // axis reads pixel 0.
                    int pixelX = sampleX * xSkip + xSkip;
                    int pixelY = sampleY * ySkip + ySkip;

                    // Calculate pixel index once, then read all channels
                    int pixelIndex = pixelY * stride + pixelX * 4;
                    byte blue = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, pixelIndex);
                    byte green = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, pixelIndex + 1);
                    byte red = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, pixelIndex + 2);
                    // Accumulate totals
                    totalRed += red;
                    totalGreen += green;
                    totalBlue += blue;

                }
            }

            // Calculate averages
            return Color.FromArgb(
                totalRed / TOTAL_PIXELS_TO_SAMPLE,
                totalGreen / TOTAL_PIXELS_TO_SAMPLE,
                totalBlue / TOTAL_PIXELS_TO_SAMPLE
            );
        }

        /// <summary>
        /// Maps a buffer pixel to a position in [0, 1) on each axis and asks
        /// PhilipsHueManager.CalculateAmbilightColor for its colour from the 12 samples. Example:
        /// pixel (10, 3) gives x = 10/21 ≈ 0.476 and y = 3/6 = 0.5.
        /// </summary>
        private void SetPixel(int xCoord, int yCoord, Color[] colors)
        {
            double x = (double)xCoord / BITMAP_WIDTH;
            double y = (double)yCoord / BITMAP_HEIGHT;

            Color color = PhilipsHueManager.CalculateAmbilightColor(x, y, colors);
            SetPixel(xCoord, yCoord, color);
        }

        /// <summary>
        /// Writes one pixel row-major at 4 bytes per pixel. Example: x=2, y=1 gives offset
        /// (21*1+2)*4 = 92.
        /// </summary>
        private void SetPixel(int x, int y, Color color)
        {
            var offset = ((BITMAP_WIDTH * y) + x) * 4;
            bitmap[offset + 0] = color.B; // Blue
            bitmap[offset + 1] = color.G; // Green
            bitmap[offset + 2] = color.R; // Red
            bitmap[offset + 3] = color.A; // Alpha
        }

        /// <summary>
        /// Saves a window capture to a file; the captured image is disposed once saved.
        /// </summary>
        public static void CaptureWindowToFile(IntPtr handle, String filename, ImageFormat format)
        {
            using (Image image = CaptureWindow(handle))
            {
                image.Save(filename, format);
            }
        }

        /// <summary>
        /// Does the same as CaptureWindowToFile for the whole desktop.
        /// </summary>
        public static void CaptureScreenToFile(String filename, ImageFormat format)
        {
            using (Image image = CaptureScreen())
            {
                image.Save(filename, format);
            }
        }

        /// <summary>
        /// Returns the live buffer itself, so its contents change while a loop runs with
        /// IsUpdateBitmap set.
        /// </summary>
        public byte[] GetBitmap() => bitmap;


        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ends the loop through KillTask and disposes the sample bitmap, each in its own try so a
        /// failure in one does not skip the other.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop and cleanup the task
                try { KillTask(); } catch { }
                // Clean up bitmap resources
                try { sampleBitmap?.Dispose(); } catch { }
                sampleBitmap = null;
            }
        }

        #endregion


        /// <summary>
        /// Win32 imports for the GDI capture helpers.
        /// </summary>
        private class NativeMethods
        {
            private class Shlwapi
            {
                [System.Runtime.InteropServices.DllImport("shlwapi.dll")]
                public static extern void ColorRGBToHLS(int RGB, ref int H, ref int L, ref int S);

                [System.Runtime.InteropServices.DllImport("shlwapi.dll")]
                public static extern int ColorHLSToRGB(short H, short L, short S);
            }

            internal class GDI32
            {
                /// <summary>
                /// Raster operation code that makes BitBlt copy source pixels unchanged to the
                /// destination.
                /// </summary>
                public const int SRCCOPY = 0x00CC0020;

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern bool BitBlt(IntPtr hObject, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hObjectSource, int nXSrc, int nYSrc, int dwRop);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern bool StretchBlt(IntPtr hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int nHeightDest, IntPtr hdcSrc, int nXOriginSrc,
                    int nYOriginSrc, int nWidthSrc, int nHeightSrc, int dwRop);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern uint GetPixel(IntPtr hdc, int nXPos, int nYPos);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern bool DeleteDC(IntPtr hDC);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern bool DeleteObject(IntPtr hObject);

                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
            }

            internal class User32
            {
                /// <summary>
                /// Fields follow the Win32 RECT order of left, top, right and bottom, so
                /// GetWindowRect fills them directly through the ref.
                /// </summary>
                public struct RECT
                {
                    public int left;
                    public int top;
                    public int right;
                    public int bottom;
                }

                [System.Runtime.InteropServices.DllImport("user32.dll")]
                public static extern IntPtr GetDesktopWindow();

                [System.Runtime.InteropServices.DllImport("user32.dll")]
                public static extern IntPtr GetWindowDC(IntPtr hWnd);

                [System.Runtime.InteropServices.DllImport("user32.dll")]
                public static extern bool ReleaseDC(IntPtr hWnd, IntPtr hDC);

                [System.Runtime.InteropServices.DllImport("user32.dll")]
                public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);
            }
        }
    }
}
