/*
 * Rebuilds the orrery view whenever a pending system is handed over, and drives the camera from
 * mouse drags. InitializeOrrery takes the pending newSystem and newOrrerySystem fields under the
 * lock. It tears down the previous scene, rebuilds or reuses the render session, and recreates the
 * title, labels, skybox and camera pose. Its finally block always clears the pending fields and
 * isSwitchingSystem. The mouse handlers share the cameraDrag* fields: HandleMouseDown arms a drag
 * mode, HandleMouseMove turns it into pan or orbit poses once ShouldActivateCameraDrag agrees, and
 * HandleMouseUp or leaving the display resets it. Name labels, descriptions and the no-data
 * message are built as DirectWrite layouts with per-range fonts.
 */
using EDDBInfo.Models.Spansh;
using EliteG19s.Menus;
using EliteG19s.Orreries;
using EliteG19s.Screens.Buttons;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DirectWrite = SharpDX.DirectWrite;
using Point = System.Drawing.Point;

namespace EliteG19s.Screens
{
    public partial class OrreryScreen : RegularScreen<OrreryScreenSettings>
    {
        private void InitializeOrrery(long ticks)
        {
            // Everything below runs under locker, so the scene fields are never seen half-swapped
            // by other code that takes the same lock.
            lock (locker)
            {
                ClearBodyTooltip();
                // Both of these run before the try, so an exception thrown here skips the catch
                // cleanup, although the finally still clears the pending fields.
                CancelCameraViewTransition(ticks);

                try
                {
                    // The pending values are copied to locals because the finally block nulls
                    // newSystem and newOrrerySystem once this method finishes.
                    var systemData = newSystem;
                    var system = newOrrerySystem;
                    isSwitchingSystem = true;
                    drawOrder.Clear();
                    ClearFlightMarkerPresentation();
                    ClearAnimations();
                    highlightLabel?.Dispose();
                    highlightLabel = null;
                    highlightDescription?.Dispose();
                    highlightDescription = null;
                    title?.Dispose();
                    title = null;
                    noDataText?.Dispose();
                    noDataText = null;

                    // Orbital phases are carried over only when a new body was found in the same
                    // view and the speed does not use absolute real-time phase. In that case each
                    // body keeps its angle instead of jumping.
                    var preserveTime = newBodyFound && !ShouldUseAbsoluteRealtimePhase(Options.Speed);
                    Dictionary<string, double> lastValues = null;
                    // The old angles must be captured before MainStarDrawBody is nulled below;
                    // after that the previous tree is no longer reachable from here.
                    if (preserveTime && MainStarDrawBody is not null)
                    {
                        var oldBodies = GetBodies(MainStarDrawBody);
                        lastValues = new Dictionary<string, double>();
                        foreach (var body in oldBodies)
                        {
                            if (body is not null && body.Body?.Name is not null)
                            {
                                // The map is keyed by body name, so if two old bodies share a
                                // name, the later one in parent-before-child order overwrites the
                                // earlier one.
                                lastValues[body.Body.Name] = body.Theta;
                            }
                        }
                    }

                    CurrentPosition = null;
                    MainStarDrawBody = null;
                    camera = null;
                    PrimaryFocus = null;
                    CameraFocus = null;

                    if (system is null)
                    {
                        // A null system is replaced by the EMPTY instance, so orrerySystem is
                        // never null after this point.
                        system = OrrerySystem.EMPTY;
                    }
                    orrerySystem = system;
                    var renderStyle = GetRenderStyle();

                    // An existing session is rebuilt in place rather than replaced; a new one is
                    // created only when none exists or the old one was disposed.
                    if (renderSession is null || renderSession.IsDisposed)
                    {
                        renderSession = new OrreryRenderSession(
                            orrerySystem,
                            orreryGraphicsProvider,
                            SystemOrreryClock.Instance,
                            8f,
                            renderStyle,
                            false,
                            1f,
                            CurrentFramingPreset);
                    }
                    else
                    {
                        renderSession.Rebuild(orrerySystem, orreryGraphicsProvider, SystemOrreryClock.Instance, renderStyle);
                    }
                    // Radius scale and framing are reset to the full-system preset on every
                    // rebuild, so framing from a previous system does not carry over.
                    renderSession.ReconcileBodyRadiusScale(OrreryFramingPreset.FullSystem, refitCamera: true);
                    renderSession.SetFraming(
                        OrreryFramingMode.FullSystem, null, null, null,
                        CurrentFramingPreset);
                    MainStarDrawBody = renderSession.Root;
                    camera = renderSession.Camera;
                    if (MainStarDrawBody == null)
                    {
                        Trace.TraceWarning("OrreryScreen got empty orrery for " + (systemData?.Name ?? "UNKNOWN system"));
                        // This early return still goes through the finally block, so the pending
                        // fields and isSwitchingSystem are cleared even though no bodies were set
                        // up.
                        return;
                    }

                    var bodies = GetBodies(MainStarDrawBody);
                    // The session is advanced to the current ticks before sorting, so
                    // TotalDistanceVector reflects present positions rather than those at build
                    // time.
                    renderSession.AdvanceTo(ticks);
                    scratchBodies.Clear();
                    scratchBodies.AddRange(bodies);
                    // Bodies are ordered left to right by X position, which gives the linked list
                    // used by HighlightNextBody its stepping order. For example, bodies at X = 3,
                    // -1 and 0 are stepped -1, 0, 3.
                    scratchBodies.Sort((a, b) => a.TotalDistanceVector.X.CompareTo(b.TotalDistanceVector.X));
                    bodiesLinkedList = new LinkedList<OrreryDrawBody>(scratchBodies);
                    currentHighlightedBody = null;
                    // currentHighlightedBody is cleared first, so HighlightNextBody(0) starts from
                    // the new list instead of a body from the old tree.
                    HighlightNextBody(0);

                    bodiesDictionary = new Dictionary<string, OrreryDrawBody>(scratchBodies.Count);
                    for (int bodyIndex = 0; bodyIndex < scratchBodies.Count; bodyIndex++)
                    {
                        OrreryDrawBody bodyInfo = scratchBodies[bodyIndex];
                        // When names are duplicated, the first body in X order wins the lookup
                        // entry; later bodies with the same name are skipped.
                        if (bodyInfo is not null && bodyInfo.Body?.Name is not null && !bodiesDictionary.ContainsKey(bodyInfo.Body.Name))
                        {
                            bodiesDictionary[bodyInfo.Body.Name] = bodyInfo;
                        }
                    }

                    SetSpeed(Options.Speed);

                    PrimaryFocus = MainStarDrawBody.Search(b => b.Body == orrerySystem.MainStar);
                    // The main star is replaced by the root as focus when it sits within 0.5 units
                    // of its parent or orbits faster than 15 seconds' worth of ticks. For example,
                    // a star with a 10-second orbit would make the camera wobble, so the root is
                    // used instead.
                    if (PrimaryFocus is not null && (PrimaryFocus.DistanceVector.Length() < 5e-1f || PrimaryFocus.OrbitTicks < 15 * OrreryDrawBody.TicksPerSecond))
                    {
                        PrimaryFocus = MainStarDrawBody;
                    }
                    CameraFocus = PrimaryFocus;

                    // Displays narrower than 640 pixels get a smaller font here and in
                    // CreateNoDataPresentation.
                    var narrow = Display.Width < 640;
                    if (systemData != null)
                    {
                        currentSystemName = systemData.Name;

                        title = Display.CreateText(
                            EliteFont.Orbitron,
                            narrow ? FontSize.Medium : FontSize.Large,
                            systemData.Name,
                            Display.Width - 30,
                            float.MaxValue,
                            TextAlignment.Leading);

                        title.Layout.TextAlignment = TextAlignment.Center;

                        // The zoom and speed message rows sit below the title. For example, with
                        // HeaderHeight 40 and a title 20 high, zoomMessageY is 40 + 25 = 65 and
                        // speedMessageY is 65 plus infoLineHeight. Without a systemData, both keep
                        // their previous values.
                        zoomMessageY = HeaderHeight + title.Metrics.Height * 1.25f;
                        speedMessageY = zoomMessageY + infoLineHeight;
                    }

                    skybox?.Dispose();
                    // The skybox is disposed and nulled before the branch, so the ConvertBitmap
                    // call below always receives null as its reuse target.
                    skybox = null;

                    if (!system.IsDataAvailable)
                    {
                        CreateNoDataPresentation(systemData);
                    }
                    else
                    {
                        if (ScreenManager.Options.OrreryOptions.ShowBackground)
                        {
                            // The background is built only for systems with data and only when the
                            // ShowBackground option is on.
                            skybox = Display.DXManager.ConvertBitmap(Skybox.GetSkybox(Display, system), Display.RenderTarget, skybox);
                        }

                        // Saved angles are reapplied by name; bodies that are new to this system
                        // have no entry and keep the phase the session gave them.
                        if (preserveTime && lastValues != null)
                        {
                            foreach (var body in bodies)
                            {
                                if (body is not null && body.Body?.Name is not null && lastValues.TryGetValue(body.Body.Name, out var lastTheta))
                                {
                                    body.UpdatePosition(lastTheta, ticks);
                                }
                            }
                        }
                        foreach (var body in bodies)
                        {
                            // CreateSign skips bodies that already carry an OrrerySign, so a
                            // reused body never gets a second sign.
                            CreateSign(body);
                        }
                    }
                    EnsureCameraViewController();
                    // The initial pose is resolved from the session's pose and the world pose. It
                    // is then pushed into the interactive camera fields before the view
                    // controller, so both start from the same pose.
                    var targetPose = ResolveInitialCameraPose(
                        renderSession.CameraPose,
                        GetWorldCameraPose());
                    SynchronizeInteractivePose(targetPose, CameraFocus);
                    cameraViewController.SetPose(targetPose);
                    RefreshFlightMarkers(Stopwatch.GetTimestamp(), ticks, force: true);
                    // The jump camera sequence plays only after a real jump, not when a body was
                    // merely discovered, and only when a focus exists.
                    if (newSystemJumped && !newBodyFound && PrimaryFocus != null)
                    {
                        BeginSystemJumpCameraSequence(ticks);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in OrreryScreen.InitializeOrrery: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                    // Any failure tears down all scene state and disposes the session and texts.
                    // The next rebuild therefore creates a fresh session rather than reusing a
                    // broken one.
                    CancelCameraViewTransition();
                    renderSession?.Dispose();
                    renderSession = null;
                    MainStarDrawBody = null;
                    camera = null;
                    PrimaryFocus = null;
                    CameraFocus = null;
                    CurrentPosition = null;
                    bodiesLinkedList = null;
                    currentHighlightedBody = null;
                    bodiesDictionary = null;
                    highlightLabel?.Dispose();
                    highlightLabel = null;
                    highlightDescription?.Dispose();
                    highlightDescription = null;
                    title?.Dispose();
                    title = null;
                    noDataText?.Dispose();
                    noDataText = null;
                    skybox?.Dispose();
                    skybox = null;
                    // The shared skybox cache for this display is also cleared, so a cached image
                    // is not reused after a failure.
                    Skybox.ClearCache(Display);
                    orrerySystem = orrerySystem ?? OrrerySystem.EMPTY;
                    // newSystem is still set here because the finally block runs after the catch,
                    // so the no-data message can still name the system that failed.
                    CreateNoDataPresentation(newSystem);
                    return;
                }
                finally
                {
                    // Cleared on every exit path: normal, the early return and the exception. This
                    // means a flag set by ShowSystem or by this method cannot stay set after a
                    // rebuild.
                    isSwitchingSystem = false;

                    newBodyFound = false;
                    newSystemJumped = false;
                    newSystem = null;
                    newOrrerySystem = null;
                }
            }
        }

        private void CreateNoDataPresentation(StarSystem system)
        {
            string message;
            int specialtextstart;

            // Without a name the message is a single line, and specialtextstart stays 0, so the
            // font override below is skipped.
            if (string.IsNullOrEmpty(system?.Name))
            {
                message = "No orrery data available";
                specialtextstart = 0;
            }
            else
            {
                message = "No orrery data available for " + system.Name;

                // The split point is the length of the first sentence. For "Sol", "No orrery data
                // available for Sol" is 32 characters, so the hint from index 32 onward gets the
                // smaller Sintony styling.
                specialtextstart = message.Length;
                message += "\r\neither perform a discovery scan or scan an available nav beacon";
            }

            var narrow = Display.Width < 640;
            noDataText = Display.CreateText(EliteFont.Orbitron, narrow ? FontSize.Medium : FontSize.XXLarge, message, Display.Width - 20, Display.Height - 20, TextAlignment.Leading);
            noDataText.Layout.TextAlignment = TextAlignment.Center;
            noDataText.Layout.WordWrapping = WordWrapping.Wrap;
            if (specialtextstart > 0)
            {
                var range = new DirectWrite.TextRange(specialtextstart, message.Length - specialtextstart);
                noDataText.Layout.SetFontFamilyName("Sintony", range);
                // The smaller font size is looked up in the Sintony size table by the FontSize
                // enum value, so that table must contain the Medium and Large entries.
                noDataText.Layout.SetFontSize(narrow ? SharpDXManager.FontSizes[EliteFont.Sintony][(int)FontSize.Medium] : SharpDXManager.FontSizes[EliteFont.Sintony][(int)FontSize.Large], range);
            }
            // The box is centred horizontally and, vertically, within Display.Height minus
            // HeaderHeight. It adds 5 pixels of padding on each side, hence the -5 offset and the
            // +10 size.
            var rectF = new RectangleF((Display.Width - noDataText.Metrics.Width) / 2 - 5, (Display.Height - HeaderHeight - noDataText.Metrics.Height) / 2 - 5, noDataText.Metrics.Width + 10, noDataText.Metrics.Height + 10);
            noDataRect = new RoundedRectangle()
            {
                Rect = rectF,
                RadiusX = 5,
                RadiusY = 5,
            };
        }
        private IReadOnlyList<OrreryDrawBody> GetBodies(OrreryDrawBody body)
        {
            // Parents come before their children in the returned list; InitializeOrrery relies on
            // this list for angle capture, restore and sign creation.
            return OrreryDrawTraversal.FlattenParentBeforeChild(body);
        }

        private void CreateSign(OrreryDrawBody body)
        {
            if (body is null || body.AdditionalDrawObjects is null) { return; }

            foreach (var drawObject in body.AdditionalDrawObjects)
            {
                // Returns as soon as any existing OrrerySign is found, so each body holds at most
                // one sign.
                if (drawObject is OrrerySign) { return; }
            }
            body.AdditionalDrawObjects.Add(new OrrerySign(body, this));
        }

        private DisplayText CreateNameLabel(OrreryBody body)
        {
            if (body is null) { return null; }

            // The type is compared case-insensitively and picks one glyph character. Any type
            // other than stars, compact stars and belts, including a null type, gets the default
            // glyph.
            char type = body.CelestialBody.Type?.ToUpperInvariant() switch
            {
                "STAR" or "COMPACT STAR" => '\uF185',
                "BELT" => '\uF10C',
                _ => '\uF0AC',
            };
            var symbols = string.Empty;
            // Flag glyphs are added in a fixed order: scoopable, then materials, then landable. A
            // leading space is added only when at least one flag is set.
            if (body.CelestialBody.IsScoopable) symbols += '\uF043';
            if (body.CelestialBody.HasMaterials) symbols += '\uF219';
            if (body.CelestialBody.IsLandable) symbols += '\uF197';
            if (symbols.Length > 0) { symbols = " " + symbols; }
            // For self-discovered bodies the given distance is preferred, falling back to the
            // total distance to arrival when it is null. The distance template is used only when
            // the result is positive.
            var d = body.CelestialBody.IsSelfDiscovered ? body.CelestialBody.GivenDistance ?? body.TotalDistanceToArrival : body.TotalDistanceToArrival;
            var s = d > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, titleTemplateLs, body.Name, d, type, symbols) : string.Format(System.Globalization.CultureInfo.InvariantCulture, titleTemplate, body.Name, type, symbols);
            // The position of this marker character in the formatted text decides where the
            // trailing glyph and its styled text begin; an index of 0 or -1 skips that styling.
            var specialTextStart = s.IndexOf('\uF124');

            var disp = Display.CreateText(EliteFont.Sintony, FontSize.Small, s, Display.Width - 10, float.MaxValue, TextAlignment.Leading);
            var symbolSize = 12;
            if (specialTextStart > 0)
            {
                disp.Layout.SetFontFamilyName("FontAwesome", new DirectWrite.TextRange(specialTextStart, 1));
                // The marker gets the glyph font, and everything from two characters after it to
                // the end uses the other family. The size of 12 covers the marker and everything
                // after it.
                disp.Layout.SetFontFamilyName("Telegrama Render", new DirectWrite.TextRange(specialTextStart + 2, s.Length - specialTextStart - 2));
                disp.Layout.SetFontSize(symbolSize, new DirectWrite.TextRange(specialTextStart, s.Length - specialTextStart));
            }
            // The first character is always switched to the glyph font, so both templates are
            // expected to put the type glyph first.
            disp.Layout.SetFontFamilyName("FontAwesome", new DirectWrite.TextRange(0, 1));
            if (symbols.Length > 0)
            {
                // The flag glyphs are assumed to start three characters after the end of the name,
                // which must match where titleTemplate and titleTemplateLs place the symbols
                // argument.
                var r = new DirectWrite.TextRange(body.Name.Length + 3, symbols.Length);
                disp.Layout.SetFontFamilyName("FontAwesome", r);
                disp.Layout.SetFontSize(symbolSize, r);
            }
            disp.CalcMetrics();
            return disp;
        }

        private DisplayText CreateDescription(OrreryBody body)
        {
            // No description is built on displays under 300 pixels tall or for bodies without a
            // BodyId; callers get null in both cases.
            if (Display.Height < 300 || body.BodyId is not { } bodyId) { return null; }

            var description = body.CelestialBody.SubType + ".";
            if (body.CelestialBody.HasMaterials && body.CelestialBody.Materials is not null)
            {
                description += " Materials: ";
                var first = true;
                foreach (var material in body.CelestialBody.Materials)
                {
                    if (!first) { description += ", "; }
                    // Material percentages are rounded to whole numbers with the invariant
                    // culture, so 19.6 becomes "20%".
                    description += material.Key + ": " + material.Value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%";
                    first = false;
                }
                description += ".";
            }
            if (body.OrrerySystem.StarSystem is not null)
            {
                // Surface-scan signals take priority over the earlier FSS signals. Only the
                // surface scan lists genus names, while the FSS path can give only a biological
                // count.
                if (ScreenManager.MemoryManager.GetSAASignalsFoundEvent(body.OrrerySystem.StarSystem.Id64, bodyId) is SAASignalsFoundEvent.SAASignalsFoundEventArgs saaSignals)
                {
                    if (saaSignals.Genuses != null && saaSignals.Genuses.Length > 0)
                    {
                        description += " Biological signs: ";
                        for (int i = 0; i < saaSignals.Genuses.Length; i++)
                        {
                            if (i > 0) { description += ", "; }
                            description += saaSignals.Genuses[i].Genus_Localised;
                        }
                        description += ".";
                    }

                    SAASignal geo = null, human = null;
                    if (saaSignals.Signals != null)
                    {
                        foreach (var signal in saaSignals.Signals)
                        {
                            // Only the first signal of each type is kept, and the loop stops once
                            // both types have been found.
                            if (geo is null && signal.Type == "$SAA_SignalType_Geological;") geo = signal;
                            if (human is null && signal.Type == "$SAA_SignalType_Human;") human = signal;
                            if (geo != null && human != null) break;
                        }
                    }
                    if (geo != null)
                    {
                        description += $" Geological signs: {geo.Count}.";
                    }
                    if (human != null)
                    {
                        description += $" Human signs: {human.Count}.";
                    }
                }
                else if (ScreenManager.MemoryManager.GetFSSBodySignalsEvent(body.OrrerySystem.StarSystem.Id64, bodyId) is FSSBodySignalsEvent.FSSBodySignalsEventArgs fssSignals)
                {
                    Signal bio = null, geo = null, human = null;
                    if (fssSignals.Signals != null)
                    {
                        foreach (var signal in fssSignals.Signals)
                        {
                            if (bio is null && signal.Type == "$SAA_SignalType_Biological;") bio = signal;
                            if (geo is null && signal.Type == "$SAA_SignalType_Geological;") geo = signal;
                            if (human is null && signal.Type == "$SAA_SignalType_Human;") human = signal;
                            if (bio != null && geo != null && human != null) break;
                        }
                    }
                    if (bio != null)
                    {
                        description += $" Biological signs: {bio.Count}.";
                    }
                    if (geo != null)
                    {
                        description += $" Geological signs: {geo.Count}.";
                    }
                    if (human != null)
                    {
                        description += $" Human signs: {human.Count}.";
                    }
                }
            }
            // The width is unbounded, so the description is laid out as a single line unless it
            // contains line breaks.
            var disp = Display.CreateText(EliteFont.Sintony, FontSize.Small, description, float.MaxValue, float.MaxValue, TextAlignment.Leading);
            disp.CalcMetrics();

            return disp;
        }

        private void ToggleMenu()
        {
            // Button 0 is never toggled and stays visible. Buttons 1 and up are flipped, and
            // isMenuVisible follows button 1, so this assumes those buttons share one visibility
            // state.
            if (Buttons != null && Buttons.Count > 1)
            {
                for (int i = 1; i < Buttons.Count; i++)
                {
                    Buttons[i].IsVisible = !Buttons[i].IsVisible;
                }
                isMenuVisible = Buttons[1].IsVisible;
            }
        }

        public static void ShowSystemSelectionMenu(Display display, Action<string> showSystemAction)
        {
            var menuItems = new List<MenuNode>();
            var menu = new Menu()
            {
                Items = menuItems,
                IsLeaveOnClose = true
            };

            // Passing null to showSystemAction means going back to the current location;
            // ShowSystem treats null or empty as a restore.
            menuItems.Add(new MenuItem() { Name = "Restore to current location", Action = () => { showSystemAction(null); display.IsShowMenu = false; } });
            foreach (var faveName in display.ScreenManager.Options.FavoriteStarSystems)
            {
                // Each favourite gets its own closure over its name, because foreach gives a fresh
                // variable on each iteration.
                menuItems.Add(new MenuItem() { Name = faveName, Action = () => { showSystemAction(faveName); display.IsShowMenu = false; } });
            }
            menuItems.Add(new MenuItem() { Name = "Type in manually", Action = () =>
                {// Typing is blocking, so needs to not be on the UI thread
                    // The menu is hidden only after the input completes. An empty or null answer
                    // still goes to showSystemAction, which ShowSystem treats as a restore.
                    Task.Run(async () => { var name = await display.ScreenManager.GetUserInput("Please enter the name of the star system:", "View Orrery"); showSystemAction(name); display.IsShowMenu = false; });
                }
            });

            display.IsShowMenu = true;
            // The new menu is parented to the active menu before switching, so leaving it returns
            // to that menu, as set by IsLeaveOnClose.
            menu.UpdateParent(display.MenuScreen.ActiveMenu);
            display.SwitchMenuScreen(menu, 0);
        }

        private void ShowSystemSelector()
        {
            ShowSystemSelectionMenu(Display, ShowSystem);
        }
        private void ShowSystem(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
            {
                isShowingCustomOrrery = false;
                RestoreView();
            }
            else
            {
                // Set before the lookup starts, so the screen is marked as switching while the
                // system is fetched on a background task.
                isSwitchingSystem = true;

                Task.Run(async () =>
                {
                    var system = await ScreenManager.StatusManager.RetrieveSystem(null, systemName);
                    if (system != null)
                    {
                        // The flags passed as false prevent the theta-preserving and jump-camera
                        // paths in InitializeOrrery for manually chosen systems.
                        var orrerySystem = ScreenManager.StatusManager.GetOrrerySystem(system, true);
                        UpdateSystem(system, orrerySystem, newSystemJumped: false, newBodyFound: false);
                        isShowingCustomOrrery = true;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(systemName))
                        {
                            Trace.TraceInformation("Could not show system " + systemName + " - not found");
                        }
                        isShowingCustomOrrery = false;
                        // A name that was not found falls back to the current location, just like
                        // an empty name.
                        RestoreView();
                    }
                });
            }
        }

        public override bool HandleMouseMove(Point location, MouseButtons buttons)
        {
            var handled = base.HandleMouseMove(location, buttons);
            // Leaving the display bounds cancels any pending or active drag, but hover handling
            // below still runs.
            if (location.X < 0 || location.Y < 0 || location.X > Display.Width || location.Y > Display.Height)
            {
                ResetCameraDragState();
            }
            else if (TryApplyCameraDrag(location))
            {
                ClearBodyTooltip();
                return true;
            }
            // When the base screen, for example a button, handles the move, both flight hover and
            // body tooltip are cleared.
            if (handled)
            {
                UpdateHoveredFlight(null);
                ClearBodyTooltip();
                return true;
            }
            // Flight markers are tested before bodies, so a marker under the cursor wins over a
            // body tooltip.
            if (TryHandleFlightHover(location.X, location.Y))
            {
                ClearBodyTooltip();
                return true;
            }
            if (TryHandleBodyTooltip(location.X, location.Y))
            {
                return true;
            }
            ClearBodyTooltip();
            return false;
        }

        public override bool HandleMouseDown(MouseButtons button, Point location)
        {
            // Any previous drag is dropped first, so a second button press never continues an
            // older drag.
            ResetCameraDragState();
            if (base.HandleMouseDown(button, location))
            {
                return true;
            }
            // The drag mode is worked out from the button, whether the camera may animate, and
            // whether the press hit the header, an open menu or a button.
            cameraDragMode = ResolveCameraDragMode(button, CanAnimateCameraView, IsCameraInputBlocked(location));
            if (cameraDragMode == CameraDragMode.None)
            {
                return false;
            }
            cameraDragButton = button;
            cameraDragStartLocation = location;
            cameraDragLastLocation = location;
            // The drag is only armed here and reports false, so other press handling goes ahead;
            // it becomes active in TryApplyCameraDrag once the pointer has moved far enough.
            return false;
        }

        public override bool HandleMouseUp(MouseButtons button, Point location)
        {
            // Only releasing the button that started an active drag counts as ending it. A release
            // without movement past the threshold goes on to the base handler as a normal click.
            var wasDragging = cameraDragActive && button == cameraDragButton;
            ResetCameraDragState();
            if (wasDragging)
            {
                Display?.RequestRedraw();
                return true;
            }
            return base.HandleMouseUp(button, location);
        }

        private bool TryApplyCameraDrag(Point location)
        {
            if (cameraDragMode == CameraDragMode.None || !CanAnimateCameraView)
            {
                return false;
            }
            if (!cameraDragActive)
            {
                // Until the movement from the press point passes the activation test, moves are
                // not treated as drags and fall through to hover handling.
                if (!ShouldActivateCameraDrag(cameraDragMode, cameraDragStartLocation, location))
                {
                    return false;
                }
                // Starting a drag turns off highlight following and adaptive framing and cancels
                // any running camera transition, so none of them fight the manual input.
                DisableFollowHighlightForManualInput();
                SuspendAdaptiveFramingForManualInput();
                CancelCameraViewTransition(GetCameraRequestTicks());
                cameraDragActive = true;
                // Movement is measured from the press point, so the first step includes the
                // movement already made. For example, a press at (100,100) that activates at
                // (106,100) applies deltaX = 6.
                cameraDragLastLocation = cameraDragStartLocation;
            }
            var deltaX = location.X - cameraDragLastLocation.X;
            var deltaY = location.Y - cameraDragLastLocation.Y;
            if (deltaX != 0 || deltaY != 0)
            {
                // Pan scales the pixel delta by the display size, while orbit turns pixels into
                // angles at CameraOrbitRadiansPerPixel.
                var pose = cameraDragMode == CameraDragMode.Pan
                    ? CalculateCameraPanPose(cameraPosition, cameraTarget, deltaX, deltaY, Display.Width, Display.Height)
                    : CalculateCameraOrbitPose(cameraPosition, cameraTarget, deltaX, deltaY, CameraOrbitRadiansPerPixel);
                ApplyInteractiveRelativePose(pose);
            }
            // The last location is updated even when the delta was zero, so each move applies only
            // the change since the previous one.
            cameraDragLastLocation = location;
            Display?.RequestRedraw();
            return true;
        }

        private bool IsCameraInputBlocked(Point location)
        {
            // Presses over the header or while a menu is open never start a camera drag.
            if (Display.IsShowMenu || location.Y < HeaderHeight)
            {
                return true;
            }
            if (Buttons is not null)
            {
                foreach (var button in Buttons)
                {
                    // A press on any button hit area, visible or not, as decided by IsHit, blocks
                    // camera dragging.
                    if (button.IsHit(location.X, location.Y))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void ApplyInteractiveRelativePose(OrreryCameraPose pose)
        {
            cameraPosition = pose.Position;
            cameraTarget = pose.Target;
            // The angles are recomputed from the new position, and the view controller is then
            // synced, so later orbit or zoom steps start from the dragged pose.
            UpdateAnglesFromPosition();
            SynchronizeCameraViewController();
        }

        private void DisableFollowHighlightForManualInput()
        {
            // The true argument marks the change as coming from manual input.
            isFollowingHighlight = ResolveFollowHighlightAfterManualInput(isFollowingHighlight, true);
        }

        private void ResetCameraDragState()
        {
            cameraDragMode = CameraDragMode.None;
            // Zero is MouseButtons.None, so no later MouseUp matches cameraDragButton until a new
            // drag is armed.
            cameraDragButton = 0;
            cameraDragStartLocation = Point.Empty;
            cameraDragLastLocation = Point.Empty;
            cameraDragActive = false;
        }

        public override void ResetMouseLocationOutside()
        {
            // The drag is cleared before the base reset, so a drag cannot continue once the
            // pointer has left the screen.
            ResetCameraDragState();
            base.ResetMouseLocationOutside();
        }
    }
}
