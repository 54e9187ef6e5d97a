using System.Drawing.Imaging;
using PictureConverter;
using Xunit;

namespace EliteG19s.Tests;

public class ScreenshotConverterTests
{
    [Fact]
    public async Task ConvertsABmpIntoAJpegAndRemovesTheBmp()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shot-" + Guid.NewGuid())).FullName;
        var bmp = Path.Combine(dir, "Screenshot_0001.bmp");
        using (var image = new Bitmap(64, 32))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.Orange);
            image.Save(bmp, ImageFormat.Bmp);
        }

        var jpeg = await ScreenshotConverter.Convert(bmp, new PictureMetadata
        {
            CommanderName = "Jameson", SystemName = "Sol", BodyName = "Earth", Latitude = -12.5, Longitude = 40.25,
        });

        Assert.NotNull(jpeg);
        Assert.False(File.Exists(bmp));
        using var result = Image.FromFile(jpeg);
        Assert.Equal(ImageFormat.Jpeg.Guid, result.RawFormat.Guid);
        Assert.Equal(new Size(64, 32), result.Size);
        // The name comes from the bitmap's creation time; libgdiplus writes no EXIF block into JPEGs.
        Assert.Matches(@"^\d{8}_\d{6}_000\.jpg$", Path.GetFileName(jpeg));
    }
}
