/*
 * Provides the Direct3D 11 and Direct2D setup for a display drawn off-screen for VR. Direct2D
 * draws into a square local texture, and a second shareable texture exposes its native handle
 * through sharedHandle. A derived class must set d3dDevice and d2d1Device, call CreateTextures and
 * set isInitialized; until then CreateRenderTarget returns null. Dispose releases the Direct2D
 * objects and textures before the Direct3D device they were created on.
 */
using System;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace EliteG19s;

public abstract class VRDisplay : LargeDisplay
{
    private SharpDX.Direct3D11.Device? d3dDeviceOwned;
    protected SharpDX.Direct3D11.Device? d3dDevice
    {
        get => d3dDeviceOwned;
        set => d3dDeviceOwned = value;
    }
    protected Texture2D? localTexture, sharedTexture;

    protected nint sharedHandle = IntPtr.Zero;

    // Direct2D rendering objects
    private SharpDX.Direct2D1.Device? d2d1DeviceOwned;
    protected SharpDX.Direct2D1.Device? d2d1Device
    {
        get => d2d1DeviceOwned;
        set => d2d1DeviceOwned = value;
    }
    protected Bitmap1? renderBitmap;
    protected bool isInitialized;
    public EliteG19s.Options.OverlayTransform CurrentTransform { get; set; }

    /// <summary>
    /// A display counts as presenting only when it is available and its transform is enabled; a
    /// null transform counts as disabled.
    /// </summary>
    internal virtual bool IsActivelyPresenting => IsAvailable && (CurrentTransform?.IsEnabled ?? false);

    protected VRDisplay(ScreenManager screenManager,
        EliteG19s.Options.SteamVRDisplayOptions options,
        EliteG19s.Options.OverlayTransform initialTransform)
        : base(screenManager, new Size2(options.Width, options.Height), true, options)
    {
        // A null initial transform falls back to the options' default transform.
        CurrentTransform = initialTransform ?? options.DefaultTransform;
    }

    /// <summary>
    /// Requires d3dDevice to be set first. Both textures have the same size and BGRA format; only
    /// the second carries the Shared flag, and its DXGI handle is stored in sharedHandle.
    /// </summary>
    protected virtual void CreateTextures(int width, int height)
    {
        // Square textures: both sides take the larger of width and height.
        var side = Math.Max(width, height);

        // Example: width 1024 and height 512 give two 1024x1024 textures. The local one is a plain
        // render target and shader resource with no sharing flag.
        var localDesc = new Texture2DDescription
        {
            Width = side,
            Height = side,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None
        };

        var sharedDesc = new Texture2DDescription
        {
            Width = side,
            Height = side,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.Shared
        };

        localTexture = new Texture2D(d3dDevice, localDesc);
        sharedTexture = new Texture2D(d3dDevice!, sharedDesc);

        // The handle is read through the DXGI resource interface; the using block releases only
        // that temporary interface, while the texture stays alive in sharedTexture.
        using (var resource = sharedTexture!.QueryInterface<SharpDX.DXGI.Resource>())
        {
            sharedHandle = resource.SharedHandle;
        }
    }

    protected override RenderTarget? CreateRenderTarget()
    {
        // Before the subclass marks setup complete, the devices and local texture may not exist
        // yet, so no target is produced.
        if (!isInitialized)
        {
            return null;
        }

        // Dispose old render bitmap
        renderBitmap?.Dispose();
        renderBitmap = null;

        // Create Direct2D device context
        var context = new SharpDX.Direct2D1.DeviceContext(d2d1Device, DeviceContextOptions.None);

        // Drawing reaches localTexture through its DXGI surface; CannotDraw makes the bitmap
        // usable only as a target, and its pixel format matches the texture's B8G8R8A8 format.
        using (var surface = localTexture!.QueryInterface<Surface>())
        {
            // Create 1.1 render target bitmap for our local texture
            var bitmapProperties = new BitmapProperties1(
                new PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
                96.0f, // DPI X
                96.0f, // DPI Y
                BitmapOptions.Target | BitmapOptions.CannotDraw
            );

            renderBitmap = new Bitmap1(context, surface, bitmapProperties);
            context.Target = renderBitmap;
        }

        // No reference to the new context is kept here, so releasing it falls to the caller; only
        // renderBitmap is replaced on the next call.
        return context;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // Resources are released dependents first: the bitmap and Direct2D device before the
        // textures, and the Direct3D device last. Each field is nulled, so a repeated call
        // releases nothing twice.
        if (disposing)
        {
            // Dispose textures
            renderBitmap?.Dispose();
            renderBitmap = null;

            d2d1DeviceOwned?.Dispose();
            d2d1DeviceOwned = null;

            localTexture?.Dispose();
            localTexture = null;
            sharedTexture?.Dispose();
            sharedTexture = null;
            sharedHandle = IntPtr.Zero;

            d3dDeviceOwned?.Dispose();
            d3dDeviceOwned = null;
        }
    }

    public abstract void SetTransform(EliteG19s.Options.OverlayTransform transform);
}
