/*
 * Builds a 256-pixel pin-shaped marker texture and a world-space pose that places it around the
 * head in the direction of the next waypoint. Update smooths the GPS heading and bearing, then
 * computes the position and a rotation that faces the head. TryEnsureResources creates a
 * cross-process shared texture on the given Direct3D device and draws the pin into it once, but
 * only while the layer is visible. ApplyMetadata then copies the shared handle, pose and quad size
 * into OverlayMetadata, or zeroes those fields when there is nothing to show.
 */
using System;
using System.Numerics;
using EliteG19s.GPS;
using EliteG19s.Options;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using DXFactory1 = SharpDX.Direct2D1.Factory1;
using Resource = SharpDX.Direct2D1.Resource;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace EliteG19s.OpenXR;

/// <summary>
/// Renders a world-space waypoint marker in the VR overlay that points toward
/// the next navigation waypoint. The marker is placed at the user's head height
/// and turned to face the head.
/// </summary>
internal sealed class OpenXRWaypointLayer : IDisposable
{
	private const int TextureSize = 256;
	private const float QuadSizeMeters = 2f; // Waypoint marker quad dimensions
	private const float MaxVisibleDistanceMeters = 50f; // Maximum distance before clamping to max distance
	/// <summary>
	/// Each update moves the smoothed angles 15% of the shortest angular gap toward the new
	/// reading.
	/// </summary>
	private const double DampingFactor = 0.15; // Smoothing factor for position updates

	private readonly RawColor4 transparentColor = new(0, 0, 0, 0);
	private readonly RawColor4 iconColor;
	private readonly RawColor4 whiteColor = SharpDXExtensions.ToSharpDXColor(EliteColors.White);
	private Quaternion rotation = Quaternion.Identity;

	private DXFactory1? d2dFactory;
	private Texture2D? sharedTexture;
	private RenderTarget? renderTarget;
	/// <summary>
	/// NT handle that lets another process open sharedTexture; it is closed in DisposeResources.
	/// </summary>
	private nint sharedHandle;
	/// <summary>
	/// Native pointer of the device that owns sharedTexture, so a different device forces the
	/// resources to be rebuilt.
	/// </summary>
	private nint devicePointer;
	private bool disposed;
	private bool isVisible;
	private Vector3 position;
	/// <summary>
	/// Hide sets this again, so the next Update seeds the smoothed angles from the raw reading
	/// instead of blending from stale values.
	/// </summary>
	private bool isFirstUpdate = true;
	private double smoothedHeading;
	private double smoothedBearing;

	/// <summary>
	/// Constructs the waypoint layer using colors from RaceOverlayOptions.
	/// </summary>
	public OpenXRWaypointLayer(RaceOverlayOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		// If the configured color cannot be parsed, orange is used.
		try { iconColor = Display.ParseHexColor(options.IconColor); }
		catch (Exception) { iconColor = SharpDXExtensions.ToSharpDXColor(EliteColors.Orange); }
	}

	public bool IsVisible => !disposed && isVisible;

	/// <summary>
	/// Ensures the DXGI-shared D2D render target exists and creates its shared handle.
	/// </summary>
	public bool TryEnsureResources(SharpDX.Direct3D11.Device device)
	{
		// Resources exist only while visible, so Update must first have received a non-null
		// update.
		if (disposed || !isVisible || device == null)
			return false;

		// Existing resources are reused only when they were built on this same device.
		if (sharedTexture != null && sharedHandle != IntPtr.Zero && devicePointer == device.NativePointer)
			return true;

		DisposeResources();

		try
		{
			var textureDesc = new Texture2DDescription
			{
				Width = TextureSize,
				Height = TextureSize,
				MipLevels = 1,
				ArraySize = 1,
				Format = Format.B8G8R8A8_UNorm,
				SampleDescription = new SampleDescription(1, 0),
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
				CpuAccessFlags = CpuAccessFlags.None,
				OptionFlags = ResourceOptionFlags.Shared | ResourceOptionFlags.SharedNthandle
			};

			sharedTexture = new Texture2D(device, textureDesc);

			using (var resource1 = sharedTexture.QueryInterface<SharpDX.DXGI.Resource1>())
			{
				// ApplyMetadata publishes this handle so the overlay process can open the texture.
				sharedHandle = resource1.CreateSharedHandle(null, SharedResourceFlags.Read | SharedResourceFlags.Write, null);
			}

			using (var surface = sharedTexture.QueryInterface<Surface>())
			{
				d2dFactory = new DXFactory1();
				var properties = new RenderTargetProperties(new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied));
				// Premultiplied alpha, so the transparent clear leaves every pixel outside the pin
				// fully transparent.
				renderTarget = new RenderTarget(d2dFactory, surface, properties);
			}

			devicePointer = device.NativePointer;
			// The pin does not depend on navigation data, so it is drawn only once for each
			// texture.
			DrawLocationMarker();

			return true;
		}
		catch (Exception)
		{
			// Releases any partly built resources; sharedHandle goes back to zero, so
			// ApplyMetadata reports the marker as hidden.
			DisposeResources();
			return false;
		}
	}

	/// <summary>
	/// Update waypoint position and appearance based on navigation data.
	/// Handles smoothing and positioning relative to the head.
	/// </summary>
	public void Update(GPS.UpdateReceivedEventArgs update, Vector3 headPosition)
	{
		if (disposed)
			return;

		if (update == null)
		{
			// A null update hides the marker and resets smoothing.
			Hide();
			return;
		}

		// Active navigation route - always show.
		isVisible = true;

		// Initialize smoothing angles on first update
		if (isFirstUpdate)
		{
			smoothedHeading = update.Heading;
			smoothedBearing = update.BearingToNextWaypoint;
			isFirstUpdate = false;
		}
		else
		{
			// Smooth the heading and bearing to avoid jerky transitions
			smoothedHeading = SmoothAngle(smoothedHeading, update.Heading, DampingFactor);
			smoothedBearing = SmoothAngle(smoothedBearing, update.BearingToNextWaypoint, DampingFactor);
		}

		// Relative angle between where the user faces and where the waypoint is.
		var relativeAngle = smoothedBearing - smoothedHeading;
		// Wraps into [-π, π]; for example, a bearing of 0.1 and a heading of 6.2 give -6.1, which
		// becomes about 0.18.
		if (relativeAngle > Math.PI) relativeAngle -= 2 * Math.PI;
		else if (relativeAngle < -Math.PI) relativeAngle += 2 * Math.PI;

		// Clamps to 0–50 m, so a waypoint 1200 m away sits 50 m out, and a negative distance puts
		// the marker at the head.
		var distance = (float)Math.Min(Math.Max(0, update.DistanceToNextWaypoint), MaxVisibleDistanceMeters);
		var offsetX = (float)Math.Sin(relativeAngle) * distance;
		// An angle of 0 points along -Z; an angle of π/2 with a distance of 10 gives an offset of
		// (10, 0, ≈0).
		var offsetZ = -(float)Math.Cos(relativeAngle) * distance;

		position = new Vector3(headPosition.X + offsetX, headPosition.Y, headPosition.Z + offsetZ);

		// Billboard towards the head
		var toHead = headPosition - position;
		// When the distance is 0, toHead is zero and cannot be normalized, so the identity
		// rotation is used.
		rotation = toHead.LengthSquared() > 1e-6f
			? OpenXRTransformHelpers.LookRotation(Vector3.Normalize(toHead), Vector3.UnitY)
			: Quaternion.Identity;
	}

	public void Hide()
	{
		isVisible = false;
		isFirstUpdate = true;
	}

	public void ApplyMetadata(ref OverlayMetadata metadata)
	{
		// Hidden or without a texture, every waypoint field is zeroed, so the reader sees
		// WaypointVisible 0 and handle 0.
		if (!isVisible || sharedHandle == IntPtr.Zero)
		{
			metadata.WaypointWidth = 0;
			metadata.WaypointHeight = 0;
			metadata.WaypointHandle = 0;
			metadata.WaypointVisible = 0;
			metadata.WaypointPosX = 0;
			metadata.WaypointPosY = 0;
			metadata.WaypointPosZ = 0;
			metadata.WaypointRotX = 0;
			metadata.WaypointRotY = 0;
			metadata.WaypointRotZ = 0;
			metadata.WaypointRotW = 0;
			metadata.WaypointQuadWidth = 0;
			metadata.WaypointQuadHeight = 0;
			return;
		}

		metadata.WaypointWidth = TextureSize;
		metadata.WaypointHeight = TextureSize;
		// Casting through long keeps the handle's bit pattern in the unsigned field.
		metadata.WaypointHandle = (ulong)(long)sharedHandle;
		metadata.WaypointVisible = 1;
		metadata.WaypointPosX = position.X;
		metadata.WaypointPosY = position.Y;
		metadata.WaypointPosZ = position.Z;
		metadata.WaypointRotX = rotation.X;
		metadata.WaypointRotY = rotation.Y;
		metadata.WaypointRotZ = rotation.Z;
		metadata.WaypointRotW = rotation.W;
		// The quad is always 2 m square, whatever the distance.
		metadata.WaypointQuadWidth = QuadSizeMeters;
		metadata.WaypointQuadHeight = QuadSizeMeters;
	}

	public void Dispose()
	{
		if (disposed)
			return;

		// Set first, so IsVisible stays false and Update and TryEnsureResources return early from
		// now on.
		disposed = true;
		Hide();
		DisposeResources();
	}

	private void DrawLocationMarker()
	{
		if (renderTarget == null)
			return;

		try
		{
			float cx = TextureSize / 2f;
			float cy = TextureSize / 2f;
			// Uses the value 50 as a pixel size: with cx = cy = 128, the head radius is 25, the
			// head center is at y 113, the tip is at y 178 and the arc ends at x 113 and 143, y
			// 128.
			float size = MaxVisibleDistanceMeters;

			renderTarget.BeginDraw();
			try
			{
				renderTarget.Clear(transparentColor);

				using (var fillBrush = new SolidColorBrush(renderTarget, iconColor))
				using (var path = new PathGeometry(renderTarget.Factory))
				using (var sink = path.Open())
				{
					// Modern pin marker design
					float headRadius = size * 0.5f;
					float headCenterY = cy - size * 0.3f;
					float pointY = cy + size;

					sink.BeginFigure(new RawVector2(cx, pointY), FigureBegin.Filled);
					sink.AddLine(new RawVector2(cx - headRadius * 0.6f, headCenterY + headRadius * 0.6f));
					sink.AddArc(new ArcSegment
					{
						Point = new RawVector2(cx + headRadius * 0.6f, headCenterY + headRadius * 0.6f),
						Size = new Size2F(headRadius, headRadius),
						RotationAngle = 0f,
						SweepDirection = SweepDirection.Clockwise,
						ArcSize = ArcSize.Large
					});
					sink.AddLine(new RawVector2(cx, pointY));
					sink.EndFigure(FigureEnd.Closed);
					sink.Close();

					// Strokes a 3-pixel outline with the same brush and then fills the shape,
					// which widens the pin slightly.
					renderTarget.DrawGeometry(path, fillBrush, 3);
					renderTarget.FillGeometry(path, fillBrush);
				}

				using (var innerBrush = new SolidColorBrush(renderTarget, whiteColor))
				{
					float innerRadius = size * 0.15f;
					float innerCenterY = cy - size * 0.4f;
					var ellipse = new Ellipse(new RawVector2(cx, innerCenterY), innerRadius, innerRadius);
					renderTarget.FillEllipse(ellipse, innerBrush);
				}
			}
			finally
			{
				// The finally block pairs EndDraw with BeginDraw even when a drawing call throws.
				renderTarget.EndDraw();
			}
		}
		catch (Exception)
		{
			// Ignore drawing errors - the marker will simply not be visible
		}
	}

	private void DisposeResources()
	{
		// Each release has its own try so one failure cannot skip the rest; the render target goes
		// before its factory and the texture goes last.
		try { renderTarget?.Dispose(); } catch { } finally { renderTarget = null; }
		try { d2dFactory?.Dispose(); } catch { } finally { d2dFactory = null; }
		try { sharedTexture?.Dispose(); } catch { } finally { sharedTexture = null; }

		if (sharedHandle != IntPtr.Zero)
		{
			try { NativeMethods.CloseHandle(sharedHandle); }
			catch (Exception) { /* Ignore */ }
			finally { sharedHandle = IntPtr.Zero; }
		}

		// Clearing this makes the next TryEnsureResources rebuild everything.
		devicePointer = IntPtr.Zero;
	}

	/// <summary>
	/// Smoothly interpolates between two angles, handling wraparound.
	/// </summary>
	private static double SmoothAngle(double current, double target, double factor)
	{
		// Find shortest angular distance
		double diff = target - current;
		// Wraps diff into [-π, π); for example, current 3.0 and target -3.0 give diff -6.0, which
		// becomes about 0.283, so the result of about 3.04 crosses the short way.
		diff = diff - 2 * Math.PI * Math.Floor((diff + Math.PI) / (2 * Math.PI));

		// Smooth towards target
		double result = current + diff * factor;

		// Normalize result to [-π, π)
		result = result - 2 * Math.PI * Math.Floor((result + Math.PI) / (2 * Math.PI));

		return result;
	}
}
