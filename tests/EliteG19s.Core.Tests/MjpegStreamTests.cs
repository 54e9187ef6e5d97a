using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Text;
using EliteG19s.CameraFeed;
using Xunit;

namespace EliteG19s.Core.Tests;

// The camera feed reads a network camera's MJPEG stream.
public class MjpegStreamTests
{
    private static byte[] Jpeg(int width, int height, bool white = false)
    {
        using var bitmap = new Bitmap(width, height);
        if (white)
        {
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.White);
        }
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    private static void Write(Stream s, string text) { var b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); }

    private static (MJPEGStream, BlockingCollection<Size>, BlockingCollection<string>) Start(string url)
    {
        var stream = new MJPEGStream(url);
        var frames = new BlockingCollection<Size>();
        var errors = new BlockingCollection<string>();
        stream.NewFrame += (_, e) => { frames.Add(e.Frame.Size); e.Frame.Dispose(); };
        stream.VideoSourceError += (_, e) => errors.Add(e.Description);
        stream.Start();
        return (stream, frames, errors);
    }

    [Fact]
    public void FramesOfAMultipartStreamArriveAsBitmaps()
    {
        using var server = new LoopbackHttpServer(ctx =>
        {
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=\"frame\"";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            foreach (var jpeg in new[] { Jpeg(64, 48), Jpeg(32, 24) })
            {
                Write(output, $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                output.Write(jpeg, 0, jpeg.Length);
                Write(output, "\r\n");
                output.Flush();
            }
            Write(output, "--frame--\r\n");
        });
        var (stream, frames, errors) = Start(server.BaseUrl + "video.mjpg");
        try
        {
            Assert.True(frames.TryTake(out var first, 5000));
            Assert.True(frames.TryTake(out var second, 5000));
            Assert.Equal(new Size(64, 48), first);
            Assert.Equal(new Size(32, 24), second);
            Assert.True(errors.TryTake(out var closed, 5000));
            Assert.Equal("MJPEG stream closed by server.", closed);
            Assert.Empty(errors);
        }
        finally { stream.SignalToStop(); }
    }

    [Fact]
    public void StreamWithoutBoundaryIsCutAtJpegMarkers()
    {
        using var server = new LoopbackHttpServer(ctx =>
        {
            ctx.Response.ContentType = "image/jpeg";
            ctx.Response.SendChunked = true;
            var jpeg = Jpeg(40, 30);
            ctx.Response.OutputStream.Write(new byte[] { 0, 1, 2 }, 0, 3);
            ctx.Response.OutputStream.Write(jpeg, 0, jpeg.Length);
            ctx.Response.OutputStream.Flush();
        });
        var (stream, frames, _) = Start(server.BaseUrl);
        try
        {
            Assert.True(frames.TryTake(out var frame, 5000));
            Assert.Equal(new Size(40, 30), frame);
        }
        finally { stream.SignalToStop(); }
    }

    [Fact]
    public void UndecodablePartIsReportedAndTheNextFrameStillArrives()
    {
        using var server = new LoopbackHttpServer(ctx =>
        {
            ctx.Response.ContentType = "multipart/x-mixed-replace;boundary=frame";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            Write(output, "--frame\r\nContent-Type: image/jpeg\r\n\r\nnot a picture\r\n");
            var jpeg = Jpeg(16, 16);
            Write(output, "--frame\r\nContent-Type: image/jpeg\r\n\r\n");
            output.Write(jpeg, 0, jpeg.Length);
            Write(output, "\r\n--frame--\r\n");
        });
        var (stream, frames, errors) = Start(server.BaseUrl);
        try
        {
            Assert.True(frames.TryTake(out var frame, 5000));
            Assert.Equal(new Size(16, 16), frame);
            Assert.True(errors.TryTake(out _, 1000));
        }
        finally { stream.SignalToStop(); }
    }

    [Fact]
    public void HttpErrorIsReportedOnce()
    {
        using var server = new LoopbackHttpServer(ctx => ctx.Response.StatusCode = 404);
        var (stream, frames, errors) = Start(server.BaseUrl);
        try
        {
            Assert.True(errors.TryTake(out _, 5000));
            Assert.False(errors.TryTake(out _, 300));
            Assert.Empty(frames);
        }
        finally { stream.SignalToStop(); }
    }

    [Fact]
    public void AutoShowWithMotionDetectionRunsTheCameraAndReportsMotion()
    {
        using var server = new LoopbackHttpServer(ctx =>
        {
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            for (int i = 0; i < 40; i++)
            {
                var jpeg = Jpeg(64, 48, i % 2 == 1);
                Write(output, $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                output.Write(jpeg, 0, jpeg.Length);
                Write(output, "\r\n");
                output.Flush();
                Thread.Sleep(50);
            }
        });
        using var folder = new TempFolder();
        var options = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        options.Camera.Transport = CameraTransportSelection.Mjpeg;
        options.Camera.MjpegStreamUrl = server.BaseUrl;
        options.Camera.Activity.IsAutoShowEnabled = true;
        options.Camera.Activity.Motion.IsEnabled = true;
        using var camera = new CameraStreamManager(options);
        var active = new BlockingCollection<CameraActivityChangedEventArgs>();
        camera.ActivityChanged += (_, e) => { if (e.IsActive) active.Add(e); };

        camera.RefreshActivityState();

        Assert.True(active.TryTake(out var motion, 5000));
        Assert.Equal(CameraActivitySource.Motion, motion.Sources);
        Assert.True(motion.MotionLevelPercent > options.Camera.Activity.Motion.ThresholdPercent);
    }
}
