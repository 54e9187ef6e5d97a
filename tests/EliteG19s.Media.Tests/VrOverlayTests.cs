using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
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

    // A second writer of the same process takes the block over but keeps the connected consumer's part of it.
    [Fact]
    public void ASecondWriterKeepsTheConnectedConsumer()
    {
        var id = Guid.NewGuid().ToString("N");
        var names = new OverlaySharedMemoryNames("EliteG19s_Overlay_" + id, "EliteG19s_Overlay_Mutex_" + id, "EliteG19s_Overlay_Reverse_Mutex_" + id);
        using var first = new OverlaySharedMemoryWriter(names);
        Assert.True(first.HasControlBlockOwnership);

        using (var map = MemoryMappedFile.OpenExisting(names.MmfName))
        using (var view = map.CreateViewAccessor(0, 568))
            view.Write((long)Marshal.OffsetOf<OverlayMetadata>(nameof(OverlayMetadata.ConsumerConnected)), 1u);

        using var second = new OverlaySharedMemoryWriter(names);
        Assert.True(second.HasControlBlockOwnership);
        Assert.True(second.ReadInput(out var input));
        Assert.Equal(1u, input.ConsumerConnected);
    }
}
