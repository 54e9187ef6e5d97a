using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace EliteG19s;

/// <summary>
/// Represents an icon.
/// </summary>
public struct IconBitmap : IEquatable<IconBitmap>
{
    /// <summary>
    /// An icon instance that represents a null icon.
    /// </summary>
    public static readonly IconBitmap NULL = new() { Bitmap = null, Size = Size2F.Zero };
    /// <summary>
    /// The icon bitmap.
    /// </summary>
    public Bitmap Bitmap;
    /// <summary>
    /// The size of the bitmap.
    /// </summary>
    public Size2F Size;

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj is IconBitmap that)
        {
            return Equals(that);
        }

        return false;
    }

    /// <inheritdoc />
    public bool Equals(IconBitmap that)
    {
        // Two icons are equal only when they share the same Bitmap and the same size, so NULL
        // equals any icon with no bitmap and zero size.
        return that.Bitmap == Bitmap && that.Size == Size;
    }
    /// <inheritdoc />
    public override int GetHashCode()
    {
        int result = 23;
        // A missing bitmap contributes 0, so NULL always hashes to the same value.
        result *= 31 + (Bitmap == null ? 0 : Bitmap.GetHashCode());
        result *= 31 + Size.GetHashCode();
        return result;
    }

    /// <summary>
    /// Indicates whether a specified IconBitmap instance is logically
    /// equal to another IconBitmap instance.
    /// </summary>
    /// <param name="left">The left operand.</param>
    /// <param name="right">The right operand.</param>
    /// <returns>
    /// true if <paramref name="left"/> and <paramref name="right"/> are logically
    /// equal; otherwise false.
    /// </returns>
    public static bool operator ==(IconBitmap left, IconBitmap right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Indicates whether a specified IconBitmap instance is logically
    /// not equal to another IconBitmap instance.
    /// </summary>
    /// <param name="left">The left operand.</param>
    /// <param name="right">The right operand.</param>
    /// <returns>
    /// true if <paramref name="left"/> and <paramref name="right"/> are logically
    /// not equal; otherwise false.
    /// </returns>
    public static bool operator !=(IconBitmap left, IconBitmap right)
    {
        return !(left == right);
    }
}
/// <summary>
/// An icon object that provides access to a PNG asset
/// embedded in the assembly resources.
/// </summary>
public class Icon : IDisposable
{
    // Resources.
    private static readonly int[] availableSizes = [12, 16, 24, 32, 640]; // Reference all sizes for the enums in this array.
    /// <summary>
    /// The enum values are cast straight to indexes into these arrays, so the enum order and the
    /// array order must stay in step.
    /// </summary>
    private static readonly string[] availableColors = ["blue", "orange", "yellow", "black"]; // Reference colors in IconColor enum to this array.
    /// <summary>
    /// Static, so one lock serializes loading, lookup and disposal across every Icon instance, not
    /// just this one.
    /// </summary>
    private static readonly object bitmapsLock = new();
    private const string resourceTemplate = "EliteG19s.Images.{0}-{1}-{2}.png";

    // Instance variables. 
    private readonly string name;
    private readonly Display display;
    /// <summary>
    /// Cache keyed by size, then colour; inner dictionaries are created on the first load for that
    /// size.
    /// </summary>
    private readonly Dictionary<IconSize, Dictionary<IconColor, IconBitmap>> bitmaps = [];
    private bool disposedValue;

    /// <summary>
    /// Creates an instance of this class and makes it accessible for the instance
    /// created for the given name.
    /// </summary>
    /// <param name="baseName">The file base name.</param>
    /// <param name="display">The display manager to use.</param>
    public Icon(string baseName, Display display)
    {
        name = baseName;
        this.display = display;
    }

    /// <summary>
    /// Loads an icon from the embedded resources.
    /// </summary>
    /// <param name="size">The size of the icon.</param>
    /// <param name="color">The color of the icon.</param>
    private IconBitmap LoadIcon(IconSize size, IconColor color)
    {
        // Cheap early exit; the check is repeated under the lock because Dispose may run while
        // this call waits for it.
        if (this.disposedValue)
        {
            return IconBitmap.NULL;
        }

        try
        {
            lock (bitmapsLock)
            {
                if (this.disposedValue)
                {
                    return IconBitmap.NULL;
                }

                // Slashes become dots to match embedded resource naming. For example, base name
                // "ui/ship" with index 1 in both arrays gives
                // "EliteG19s.Images.ui.ship-16-orange.png".
                var basePath = name.Replace('/', '.');
                var resourcePath = string.Format(CultureInfo.InvariantCulture, resourceTemplate, basePath, availableSizes[(int)size], availableColors[(int)color]);
                var bitmap = display.LoadBitmap(resourcePath, true);
                // A null result counts as a missing resource and goes to the catch below, so the
                // caller gets NULL.
                if (bitmap is null)
                {
                    throw new FileNotFoundException(resourcePath);
                }

                if (!bitmaps.TryGetValue(size, out Dictionary<IconColor, IconBitmap> sizeDict))
                {
                    bitmaps[size] = sizeDict = [];
                }

                var newBitmap = new IconBitmap() { Bitmap = bitmap, Size = bitmap.Size };
                sizeDict[color] = newBitmap;

                return newBitmap;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Error while loading icon ({name}, " +
                $"size {size} / {availableSizes[(int)size]}, " +
                $"color {color} / {availableColors[(int)color]}): {ex.Message}.");
            Trace.TraceInformation(ex.StackTrace);
        }

        // Failures are not cached, so a later request for the same size and colour tries the load
        // again.
        return IconBitmap.NULL;
    }

    /// <summary>
    /// Gets the bitmap for the given color and size. Note that the resulting
    /// object is owned by this instance; do not dispose or deallocate it.
    /// </summary>
    /// <param name="size">The size of the icon.</param>
    /// <param name="color">The color of the icon.</param>
    public IconBitmap GetBitmap(IconSize size, IconColor color)
    {
        // The lock is released before LoadIcon, which takes it again and repeats the disposal
        // check.
        lock (bitmapsLock)
        {
            if (this.disposedValue)
            {
                // Return null if disposed.
                return IconBitmap.NULL;
            }
            if (bitmaps.TryGetValue(size, out Dictionary<IconColor, IconBitmap> sizeDict) && sizeDict.TryGetValue(color, out IconBitmap colorBitmap))
            {
                return colorBitmap;
            }
        }

        // Load from embedded resources.
        return LoadIcon(size, color);
    }

    /// <summary>
    /// Disposes this object.
    /// </summary>
    /// <param name="disposing">Dispose state.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposedValue)
        {
            lock (bitmapsLock)
            {
                // Check again if disposed while waiting for lock
                if (this.disposedValue)
                {
                    return;
                }

                // Set before any bitmap is disposed, so calls waiting on the lock return NULL
                // instead of a disposed bitmap.
                this.disposedValue = true;

                if (disposing)
                {
                    // Dispose managed state (managed objects).
                    if (bitmaps != null)
                    {
                        // Iterate over the dictionary of dictionaries, disposing and clearing each one
                        foreach (var sizeDict in bitmaps.Values)
                        {
                            if (sizeDict != null)
                            {
                                foreach (var iconBitmap in sizeDict.Values)
                                {
                                    if (iconBitmap.Bitmap != null)
                                    {
                                        // Bitmaps already returned by GetBitmap are owned here and
                                        // become unusable after this point.
                                        iconBitmap.Bitmap.Dispose();
                                    }
                                }
                                sizeDict.Clear();
                            }
                        }
                        // Clear the dictionary itself after disposing its contents
                        bitmaps.Clear();
                    }
                }
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
