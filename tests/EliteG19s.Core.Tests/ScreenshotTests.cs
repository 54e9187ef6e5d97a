using System.Drawing.Imaging;
using Xunit;

namespace EliteG19s.Core.Tests;

// A screenshot the game saves as a bitmap in its pictures folder becomes a JPEG there, tagged with where the commander is.
[Collection(ProgramCollection.Name)]
public class ScreenshotTests(ProgramFixture program)
{
    [Fact]
    public void BitmapInPicturesFolderBecomesJpegOfCurrentSystem()
    {
        // Sol from the fixture's journal, or wherever an earlier test took the commander.
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.Location?.SystemName != null));
        string system = program.Sm.StatusManager.Location.SystemName;

        string bmp = Path.Combine(program.ScreenshotFolder, "Screenshot_0000.bmp");
        using (var image = new Bitmap(64, 32))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.Orange);
            image.Save(bmp, ImageFormat.Bmp);
        }

        Assert.True(ProgramFixture.Eventually(() => !File.Exists(bmp) && Directory.GetFiles(program.ScreenshotFolder, "*.jpg").Length == 1, 20000),
            string.Join(", ", Directory.GetFiles(program.ScreenshotFolder).Select(Path.GetFileName)));
        string jpeg = Directory.GetFiles(program.ScreenshotFolder, "*.jpg").Single();
        Assert.Matches(@"^\d{8}_\d{6}_000\.jpg$", Path.GetFileName(jpeg));
        using (var result = Image.FromFile(jpeg)) Assert.Equal(ImageFormat.Jpeg.Guid, result.RawFormat.Guid);
        // libgdiplus writes no EXIF block into JPEGs, so the location is read where the converter takes it from.
        Assert.Equal(system, program.Sm.PictureFolderWatcher.GetMetadata().SystemName);
    }
}
