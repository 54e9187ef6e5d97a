using EliteG19s.OpenXR;
using EliteG19s.Options;
using Xunit;

namespace EliteG19s.Media.Tests;

// Without a VR runtime both overlay displays take their own "not available" path.
public class VrOverlayTests
{
    [Fact]
    public void WithoutARuntimeNeitherOverlayBecomesAvailable()
    {
        var options = new SteamVRDisplayOptions { IsEnabled = true };

        using var steamVr = new SteamVRDisplay(null, options, null);
        Assert.False(steamVr.InitializeOpenVR());
        Assert.False(steamVr.IsAvailable);

        using var openXr = new OpenXRLayerDisplay(null, options, null);
        Assert.False(openXr.InitializeLayer());
        Assert.False(openXr.IsAvailable);
    }
}
