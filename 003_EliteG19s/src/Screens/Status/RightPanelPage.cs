/*
 * Lists the six pages the right panel can show, numbered 0 to 5 from Media through GpsTrail.
 */
using EliteG19s.MonoScreens;
using EliteG19s.Orreries;
using Newtonsoft.Json;
using SharpDX;
using SharpDX.Direct2D1;
using SpaceTrafficControl.Navigation;
using System.Numerics;
using System.Windows.Forms;
using EliteJournalReader.Events;
using EliteG19s.Music;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Screens.Status;

internal enum RightPanelPage
{
    Media = 0,
    Route = 1,
    Orrery = 2,
    News = 3,
    Gps = 4,
    GpsTrail = 5
}
