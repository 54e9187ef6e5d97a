/*
 * Exposes one float ContentOpacity for overlay drawing code to read.
 */
using DrawingPath = System.IO.Path;
using EliteG19s.Options;
using System.IO;
using System.Text.Json;
using SystemPath = System.IO.Path;
using EdgeTTS;

namespace EliteG19s.OpenXR;

internal interface IOverlayContentOpacityProvider
{
    float ContentOpacity { get; }
}
