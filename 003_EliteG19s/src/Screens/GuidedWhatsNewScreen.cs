/*
 * Runs a modal, step-by-step guided tour over the header, then either plays a scrolling "what's
 * new" markdown animation or switches straight to another screen. On activation, TryInitializeTour
 * reads step definitions from an embedded JSON resource, gets a ticket from ScreenManager and
 * builds text layouts for each step. If any of that fails, steps stays empty and every input
 * handler passes the event to the base screen. While steps exist, DrawHeader paints a dimming
 * overlay, spotlights built from the latest header metrics and a callout near them, and mouse, key
 * and Calbelia button input advance or skip. CompleteTour disposes the tour layouts, works out the
 * next screen and either starts the animation or navigates directly.
 */
using EliteG19s.Animations;
using EliteG19s.Screens.Shared.Markdown;
using EliteG19s.Utilities;
using Calbelia;
using Newtonsoft.Json;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace EliteG19s.Screens
{
    /// <summary>
    /// The string options name the screen to show after the tour; ResolveInitialScreen falls back
    /// to display options when they are empty.
    /// </summary>
    public class GuidedWhatsNewScreen : RegularScreen<string>
    {
        public const string NAME = "WhatsNew";

        /// <summary>
        /// Index into steps of the step being drawn; set to 0 on each successful activation and
        /// clamped again on every draw.
        /// </summary>
        int currentStepIndex;
        /// <summary>
        /// An empty list means no tour is running, and the input and draw overrides then behave
        /// like the base screen.
        /// </summary>
        readonly List<GuidedTourStep> steps = new();
        readonly SolidColorBrush overlayBrush;
        readonly SolidColorBrush highlightGlowBrush;
        readonly SolidColorBrush calloutBackgroundBrush;
        /// <summary>
        /// Stays empty when the embedded markdown is missing or fails to load; CompleteTour then
        /// skips the animation and navigates directly.
        /// </summary>
        readonly string whatsNewMarkdown = string.Empty;
        DisplayText skipHintLayout;
        /// <summary>
        /// Set by the first CompleteTour call, so repeated advance or skip input cannot start a
        /// second animation or navigation.
        /// </summary>
        bool isCompleting;

        /// <summary>
        /// Layout sizes in display units: each highlight grows by HighlightInflate on every side,
        /// callout text sits CalloutPadding inside the box, and callouts and the skip hint keep
        /// ScreenMargin from the display edges.
        /// </summary>
        const float HighlightInflate = 10f;
        const float CalloutPadding = 14f;
        const float StepSpacing = 6f;
        const float MinCalloutWidth = 220f;
        const float MinCalloutHeight = 120f;
        const float CalloutCornerRadius = 10f;
        const float ScreenMargin = 20f;

        public GuidedWhatsNewScreen(Display display)
            : base(NAME, display)
        {
            IsModal = true;

            // The three brushes are created once per screen and disposed in Dispose.
            overlayBrush = Display.CreateBrush(new Vector4(0f, 0f, 0f, 1f), 0.65f);
            highlightGlowBrush = Display.CreateBrush(new Vector4(1f, 0.85f, 0.4f, 1f), 0.6f);
            calloutBackgroundBrush = Display.CreateBrush(EliteColors.Background, 0.92f);

            // A load failure is only logged; the tour can still run but ends with plain
            // navigation.
            try
            {
                using (Stream stream = typeof(GuidedWhatsNewScreen).Assembly.GetManifestResourceStream("EliteG19s.WhatsNew.md"))
                {
                    if (stream != null)
                    {
                        using StreamReader reader = new(stream);
                        whatsNewMarkdown = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Failed to load WhatsNew markdown for guided tour: " + ex.Message);
                whatsNewMarkdown = string.Empty;
            }

            // The index and hand cursor are only reset when a tour actually starts; otherwise this
            // activation leaves them as they were.
            OnActivated += (_, _) =>
            {
                if (!TryInitializeTour())
                {
                    return;
                }

                currentStepIndex = 0;
                UpdateCursor();
            };

            OnDeactivated += (_, _) => ResetCursor();
        }

        /// <summary>
        /// Null options make ResolveInitialScreen fall back to the display's active screen or the
        /// global initial screen.
        /// </summary>
        protected override string CreateDefaultOptions()
        {
            return null;
        }

        protected override void DrawHeader(long ticks)
        {
            // The overlay is drawn after the base header, so the dimming, spotlights and callout
            // appear on top of the header content.
            base.DrawHeader(ticks);
            if (steps.Count == 0)
            {
                return;
            }

            DrawGuidedTourOverlay();
        }

        protected override void DrawFooter(long ticks)
        {
            // The footer is only drawn while a tour is active.
            if (steps.Count == 0)
            {
                return;
            }
            base.DrawFooter(ticks);
        }

        public override bool HandleMouseDown(MouseButtons button, System.Drawing.Point location)
        {
            // While a tour runs, presses are swallowed so nothing under the overlay reacts; the
            // tour acts on the button release instead.
            return steps.Count > 0 || base.HandleMouseDown(button, location);
        }

        public override bool HandleMouseUp(MouseButtons button, System.Drawing.Point location)
        {
            if (steps.Count == 0)
            {
                return base.HandleMouseUp(button, location);
            }

            // Right button skips the whole tour; any other button moves to the next step.
            if (button == MouseButtons.Right)
            {
                SkipTour();
            }
            else
            {
                AdvanceStep();
            }

            return true;
        }

        public override bool HandleMouseMove(System.Drawing.Point location, MouseButtons buttons)
        {
            if (steps.Count == 0)
            {
                return base.HandleMouseMove(location, buttons);
            }

            // The hand cursor is set again on every move so it stays visible over the whole
            // display during the tour.
            UpdateCursor();

            return true;
        }

        public override bool HandleMouseWheel(int delta, System.Drawing.Point location, Keys modifiers)
        {
            return steps.Count > 0 || base.HandleMouseWheel(delta, location, modifiers);
        }

        public override bool HandleHeaderClick(int x, int y)
        {
            return steps.Count > 0 || base.HandleHeaderClick(x, y);
        }

        public override bool HandleKeyDown(KeyEventArgs e)
        {
            if (steps.Count == 0)
            {
                return base.HandleKeyDown(e);
            }

            // Setting both flags keeps the key from reaching other handlers, even for keys that
            // map to no action below.
            e.Handled = true;
            e.SuppressKeyPress = true;

            switch (e.KeyCode)
            {
                case Keys.Enter:
                case Keys.Space:
                case Keys.Right:
                case Keys.Down:
                case Keys.PageDown:
                    AdvanceStep();
                    break;
                // Left and Back skip the whole tour rather than going back one step.
                case Keys.Escape:
                case Keys.Left:
                case Keys.Back:
                    SkipTour();
                    break;
            }

            return true;
        }

        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            if (steps.Count == 0)
            {
                return base.OnButton(args);
            }

            // Back advances, Cancel and Ok skip, and any button not listed also advances.
            switch (args.Button)
            {
                case CalbeliaButtons.Right:
                case CalbeliaButtons.Down:
                case CalbeliaButtons.Back:
                    AdvanceStep();
                    break;
                case CalbeliaButtons.Cancel:
                case CalbeliaButtons.Ok:
                    SkipTour();
                    break;
                default:
                    AdvanceStep();
                    break;
            }

            return true;
        }

        /// <summary>
        /// With 3 steps the index goes 0 to 1 to 2, and the next advance at index 2 completes the
        /// tour.
        /// </summary>
        void AdvanceStep()
        {
            if (steps.Count == 0)
            {
                CompleteTour();
                return;
            }

            if (currentStepIndex < steps.Count - 1)
            {
                currentStepIndex++;
            }
            else
            {
                CompleteTour();
            }
        }

        void SkipTour()
        {
            if (steps.Count == 0)
            {
                return;
            }

            CompleteTour();
        }

        void CompleteTour()
        {
            // Guards against re-entry from input that arrives after the first completion.
            if (isCompleting)
            {
                return;
            }

            isCompleting = true;

            // Clearing first empties steps, so later input and draws fall through to the base
            // screen while the animation or switch happens.
            ClearTourVisuals();
            ResetCursor();

            // The target is resolved before the animation starts so its Finished handler knows
            // where to go.
            string nextScreen = ResolveInitialScreen();

            if (!string.IsNullOrWhiteSpace(whatsNewMarkdown))
            {
                PlayWhatsNewAnimation(nextScreen);
            }
            else
            {
                NavigateToNextScreen(nextScreen);
            }
        }

        /// <summary>
        /// Example: with null options and a RegularDisplay whose ActiveScreen is "WhatsNew",
        /// options becomes "WhatsNew", then "__Defaults__", then the global initial screen.
        /// "RssItem" always turns into "News". A null result is later replaced by "Status".
        /// </summary>
        string ResolveInitialScreen()
        {
            string options = Options;
            if (options == null || string.IsNullOrWhiteSpace(options))
            {
                options = ScreenManager.Options.DisplayOptions.InitialScreen;
                // A display-specific active screen, when set, takes priority over the global
                // initial screen.
                if (Display is RegularDisplay { Options: { } }
                    display && !string.IsNullOrWhiteSpace(display.Options.ActiveScreen))
                {
                    options = display.Options.ActiveScreen;
                }
            }

            if ("RssItem" == options)
            {
                options = "News";
            }

            // Naming this screen itself would lead straight back into the tour, so it is treated
            // as the default.
            if (NAME == options)
            {
                options = "__Defaults__";
            }

            if (string.Equals(options, "__Defaults__", StringComparison.Ordinal))
            {
                options = ScreenManager.Options.DisplayOptions.InitialScreen;
            }

            return options;
        }

        /// <summary>
        /// Checks run in a fixed order: display type, a non-empty definition, the ScreenManager
        /// ticket, then building the steps; any failure returns false.
        /// </summary>
        bool TryInitializeTour()
        {
            if (Display is not RegularDisplay)
            {
                return false;
            }

            GuidedTourDefinition definition = LoadDefinition();
            if (definition?.Steps == null || definition.Steps.Count == 0)
            {
                return false;
            }

            if (!ScreenManager.TryAcquireGuidedTourTicket())
            {
                return false;
            }

            // Example: a 320-wide display gives min(280, 420) = 280, then max(220, 280) = 280; a
            // 200-wide display gives 160, which is raised to 220.
            float wrapWidth = Math.Max(MinCalloutWidth, Math.Min((Display.Width - 40f), 420f));
            wrapWidth = Math.Max(180f, wrapWidth);

            // Null entries are skipped, but numbering uses the JSON index and count, so [null, a,
            // b] yields "Step 2 of 3" and "Step 3 of 3".
            for (int stepIndex = 0; stepIndex < definition.Steps.Count; stepIndex++)
            {
                GuidedTourStep step = CreateStep(definition.Steps[stepIndex], stepIndex, definition.Steps.Count, wrapWidth);
                if (step != null)
                {
                    steps.Add(step);
                }
            }

            if (steps.Count == 0)
            {
                return false;
            }

            skipHintLayout = Display.CreateText(
                EliteFont.Sintony,
                FontSize.Small,
                "Click anywhere to continue · Right-click or press Esc to skip",
                wrapWidth,
                float.MaxValue);

            return true;
        }

        /// <summary>
        /// An empty title becomes "Welcome!" and a null body becomes empty text; the three layouts
        /// belong to the step and are disposed in ClearTourVisuals or Dispose.
        /// </summary>
        GuidedTourStep CreateStep(GuidedTourStepDefinition definition, int index, int totalSteps, float wrapWidth)
        {
            if (definition == null)
            {
                return null;
            }

            Func<HeaderMetrics, RectangleF[]> resolver = CreateHighlightResolver(definition.Target);
            CalloutPlacement placement = DeterminePlacement(definition.Target);

            string headline = string.IsNullOrWhiteSpace(definition.Title) ? "Welcome!" : definition.Title;
            string body = definition.Body ?? string.Empty;

            GuidedTourStep step = new()
            {
                TargetId = definition.Target,
                HighlightResolver = resolver,
                Placement = placement,
                TitleLayout = Display.CreateText(
                    EliteFont.Sintony,
                    FontSize.MediumLarge,
                    headline,
                    wrapWidth,
                    float.MaxValue),
                BodyLayout = Display.CreateText(
                    EliteFont.Sintony,
                    FontSize.Medium,
                    body,
                    wrapWidth,
                    float.MaxValue),
                IndicatorLayout = Display.CreateText(
                    EliteFont.Sintony,
                    FontSize.Small,
                    $"Step {index + 1} of {totalSteps}",
                    wrapWidth,
                    float.MaxValue)
            };

            return step;
        }

        /// <summary>
        /// Targets are trimmed and upper-cased, so " volume " matches VOLUME; unknown or empty
        /// targets highlight the whole header. Rectangles are looked up at draw time, so they
        /// follow later header layout changes.
        /// </summary>
        Func<HeaderMetrics, RectangleF[]> CreateHighlightResolver(string targetId)
        {
            string normalized = string.IsNullOrWhiteSpace(targetId) ? string.Empty : targetId.Trim().ToUpperInvariant();

            return normalized switch
            {
                "HAMBURGER" => metrics => new[] { metrics.Hamburger },
                "VOLUME" => metrics => new[] { metrics.Volume },
                "RESIZE" => metrics => new[] { metrics.LeftEdge, metrics.RightEdge },
                "RESIZEEDGES" => metrics => new[] { metrics.LeftEdge, metrics.RightEdge },
                "EDGES" => metrics => new[] { metrics.LeftEdge, metrics.RightEdge },
                _ => metrics => new[] { metrics.Header },
            };
        }

        /// <summary>
        /// Uses the same normalisation and target names as CreateHighlightResolver, so a new target
        /// needs an entry in both switches.
        /// </summary>
        CalloutPlacement DeterminePlacement(string targetId)
        {
            string normalized = string.IsNullOrWhiteSpace(targetId) ? string.Empty : targetId.Trim().ToUpperInvariant();

            return normalized switch
            {
                "HAMBURGER" => CalloutPlacement.Right,
                "VOLUME" => CalloutPlacement.Below,
                "RESIZE" => CalloutPlacement.BottomCenter,
                "RESIZEEDGES" => CalloutPlacement.BottomCenter,
                "EDGES" => CalloutPlacement.BottomCenter,
                _ => CalloutPlacement.Below,
            };
        }

        /// <summary>
        /// A missing resource, a read failure or bad JSON all give null, which TryInitializeTour
        /// treats as "no tour".
        /// </summary>
        GuidedTourDefinition LoadDefinition()
        {
            try
            {
                using Stream stream = typeof(GuidedWhatsNewScreen).Assembly.GetManifestResourceStream("EliteG19s.WhatsNewGuide.json");
                if (stream == null)
                {
                    return null;
                }

                using StreamReader reader = new(stream);
                string json = reader.ReadToEnd();
                return JsonConvert.DeserializeObject<GuidedTourDefinition>(json);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Failed to read WhatsNewGuide.json: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Draw order matters: full-screen dimming, then spotlights, then the callout box, then
        /// text and the skip hint on top.
        /// </summary>
        void DrawGuidedTourOverlay()
        {
            UpdateCursor();

            if (steps == null || steps.Count == 0)
            {
                return;
            }

            // Keeps the index within range in case the list changed since it was last set.
            if (currentStepIndex < 0)
            {
                currentStepIndex = 0;
            }
            else if (currentStepIndex >= steps.Count)
            {
                currentStepIndex = steps.Count - 1;
            }

            RenderTarget renderTarget = Display.RenderTarget;
            RectangleF fullScreen = new(0, 0, Display.Width, Display.Height);
            renderTarget.FillRectangle(fullScreen, overlayBrush);

            GuidedTourStep step = steps[currentStepIndex];
            RectangleF[] focusRects = GetHighlightRectangles(step);
            SharpDX.Direct2D1.Brush outlineBrush = Display.GetBrush(EliteBrush.Orange);

            foreach (RectangleF rect in focusRects)
            {
                // Draw spotlight effect: subtle fill with colored outline
                RoundedRectangle spotlight = new()
                {
                    Rect = rect,
                    RadiusX = 8f,
                    RadiusY = 8f
                };

                // The glow is painted over the dimming, not cut out of it, so the highlighted area
                // stays covered by the overlay and tinted.
                renderTarget.FillRoundedRectangle(spotlight, highlightGlowBrush);
                renderTarget.DrawRoundedRectangle(spotlight, outlineBrush, 2f);
            }

            // The callout is placed against the union of all highlights; for the edge targets this
            // spans both display edges.
            RectangleF focusBounds = CombineBounds(focusRects);
            (float calloutWidth, float calloutHeight) = CalculateCalloutDimensions(step);
            RectangleF calloutRect = PositionCallout(step, focusBounds, calloutWidth, calloutHeight);

            RoundedRectangle calloutRounded = new()
            {
                Rect = calloutRect,
                RadiusX = CalloutCornerRadius,
                RadiusY = CalloutCornerRadius
            };

            renderTarget.FillRoundedRectangle(calloutRounded, calloutBackgroundBrush);
            renderTarget.DrawRoundedRectangle(calloutRounded, outlineBrush, 1.5f);

            float textLeft = calloutRect.Left + CalloutPadding;
            float textCursor = calloutRect.Top + CalloutPadding;

            SharpDX.Direct2D1.Brush textBrush = Display.GetBrush(EliteBrush.White);

            step.TitleLayout.Draw(new Vector2(textLeft, textCursor), textBrush);
            textCursor += step.TitleLayout.Metrics.Height + StepSpacing;
            step.BodyLayout.Draw(new Vector2(textLeft, textCursor), textBrush);

            // The step indicator is pinned to the bottom of the callout instead of following the
            // body text.
            textCursor = calloutRect.Bottom - CalloutPadding - step.IndicatorLayout.Metrics.Height;
            SharpDX.Direct2D1.Brush indicatorBrush = Display.GetBrush(EliteBrush.Yellow);
            step.IndicatorLayout.Draw(new Vector2(textLeft, textCursor), indicatorBrush);

            if (skipHintLayout != null)
            {
                // Centered horizontally, but never starts left of ScreenMargin when the hint is
                // wider than the display.
                float hintX = Math.Max(ScreenMargin, (Display.Width - skipHintLayout.Metrics.Width) / 2f);
                float hintY = Display.Height - skipHintLayout.Metrics.Height - ScreenMargin;
                skipHintLayout.Draw(new Vector2(hintX, hintY), textBrush);
            }
        }

        RectangleF[] GetHighlightRectangles(GuidedTourStep step)
        {
            // Falls back to the whole header when there is no resolver or it returns no
            // rectangles.
            RectangleF[] rects = step.HighlightResolver?.Invoke(LatestHeaderMetrics.Value) ?? Array.Empty<RectangleF>();
            if (rects.Length == 0)
            {
                rects = new[] { LatestHeaderMetrics.Value.Header };
            }

            RectangleF[] adjusted = new RectangleF[rects.Length];
            for (int i = 0; i < rects.Length; i++)
            {
                // Example: a 30x30 rectangle at (0,0) grows to (-10,-10) with size 50x50, and
                // clamping turns it into (0,0) with size 40x40.
                RectangleF inflated = InflateRect(rects[i], HighlightInflate);
                adjusted[i] = ClampToDisplay(inflated);
            }

            return adjusted;
        }

        static RectangleF InflateRect(RectangleF rect, float amount)
        {
            float left = rect.Left - amount;
            float top = rect.Top - amount;
            float right = rect.Right + amount;
            float bottom = rect.Bottom + amount;

            return new RectangleF(left, top, right - left, bottom - top);
        }

        RectangleF ClampToDisplay(RectangleF rect)
        {
            // Right and bottom have a lower bound of left + 10 and top + 10, so the result is kept
            // at least 10 wide and tall where the display allows.
            float left = MathUtil.Clamp(rect.Left, 0, Display.Width);
            float top = MathUtil.Clamp(rect.Top, 0, Display.Height);
            float right = MathUtil.Clamp(rect.Right, left + 10, Display.Width);
            float bottom = MathUtil.Clamp(rect.Bottom, top + 10, Display.Height);

            return new RectangleF(left, top, right - left, bottom - top);
        }

        static RectangleF CombineBounds(IReadOnlyList<RectangleF> rects)
        {
            // An empty or null list gives the default (all-zero) rectangle.
            if (rects == null || rects.Count == 0)
            {
                return default;
            }

            float left = rects[0].Left;
            float top = rects[0].Top;
            float right = rects[0].Right;
            float bottom = rects[0].Bottom;

            for (int index = 1; index < rects.Count; index++)
            {
                RectangleF rect = rects[index];
                left = Math.Min(left, rect.Left);
                top = Math.Min(top, rect.Top);
                right = Math.Max(right, rect.Right);
                bottom = Math.Max(bottom, rect.Bottom);
            }

            return new RectangleF(left, top, right - left, bottom - top);
        }

        (float width, float height) CalculateCalloutDimensions(GuidedTourStep step)
        {
            // Example on a 320-wide display: 250-wide text gives 278, within the 280 cap; 100-wide
            // text gives 128, which is raised to 220. The minimum never goes above the cap.
            float textWidth = Math.Max(step.TitleLayout.Metrics.Width, Math.Max(step.BodyLayout.Metrics.Width, step.IndicatorLayout.Metrics.Width));
            float maxAllowedWidth = Math.Max(160f, Display.Width - ScreenMargin * 2);
            float width = textWidth + (CalloutPadding * 2);
            width = Math.Min(width, maxAllowedWidth);
            width = Math.Max(width, Math.Min(maxAllowedWidth, MinCalloutWidth));

            // The height is the sum of the three text heights plus two spacings and padding,
            // limited to the display height minus margins (at least 140) and kept at 120 or more
            // unless the cap is smaller.
            float contentHeight = step.TitleLayout.Metrics.Height
                                  + step.BodyLayout.Metrics.Height
                                  + step.IndicatorLayout.Metrics.Height
                                  + StepSpacing * 2;

            float maxAllowedHeight = Math.Max(140f, Display.Height - ScreenMargin * 2);
            float height = contentHeight + (CalloutPadding * 2);
            height = Math.Min(height, maxAllowedHeight);
            height = Math.Max(height, Math.Min(maxAllowedHeight, MinCalloutHeight));

            return (width, height);
        }

        RectangleF PositionCallout(GuidedTourStep step, RectangleF focus, float width, float height)
        {
            float x;
            float y;

            // Right puts the box beside the focus, Below centers it under the focus, and
            // BottomCenter centers it on the display 30 below the focus.
            switch (step.Placement)
            {
                case CalloutPlacement.Right:
                    x = focus.Right + ScreenMargin;
                    y = focus.Top - 10f;
                    break;
                case CalloutPlacement.BottomCenter:
                    x = (Display.Width - width) / 2f;
                    y = focus.Bottom + 30f;
                    break;
                case CalloutPlacement.Below:
                default:
                    x = focus.Left + (focus.Width - width) / 2f;
                    y = focus.Bottom + ScreenMargin;
                    break;
            }

            // When the callout is larger than the space inside the margins, the upper bound falls
            // to ScreenMargin and the box is pinned there. Clamping can move the box over the
            // highlight when there is no room below.
            x = MathUtil.Clamp(x, ScreenMargin, Math.Max(ScreenMargin, Display.Width - width - ScreenMargin));
            y = MathUtil.Clamp(y, ScreenMargin, Math.Max(ScreenMargin, Display.Height - height - ScreenMargin));

            return new RectangleF(x, y, width, height);
        }

        /// <summary>
        /// Only a RegularDisplay exposes a mouse cursor; the hand signals that a click anywhere
        /// advances.
        /// </summary>
        void UpdateCursor()
        {
            if (Display is RegularDisplay display)
            {
                display.SetMouseCursor(Cursors.Hand);
            }
        }

        void PlayWhatsNewAnimation(string nextScreen)
        {
            try
            {
                // If building or starting the animation throws, the screen navigates at once,
                // because the tour visuals are already gone.
                CheckAnimations();
                AddAnimation(new GuidedWhatsNewAnimation(this, whatsNewMarkdown, nextScreen));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Failed to start WhatsNew animation at tour completion: " + ex.Message);
                NavigateToNextScreen(nextScreen);
            }
        }

        void NavigateToNextScreen(string nextScreen)
        {
            // A null target falls back to "Status".
            ScreenManager.SwitchScreen(Display, nextScreen ?? "Status");
        }

        void ResetCursor()
        {
            if (Display is RegularDisplay display)
            {
                display.SetMouseCursor(Cursors.Default);
            }
        }

        void ClearTourVisuals()
        {
            // The hint is released even when no steps remain.
            skipHintLayout?.Dispose();
            skipHintLayout = null;

            if (steps.Count == 0)
            {
                return;
            }

            foreach (GuidedTourStep step in steps)
            {
                step.TitleLayout?.Dispose();
                step.BodyLayout?.Dispose();
                step.IndicatorLayout?.Dispose();
            }

            // Emptying the list switches all input handlers back to base behaviour.
            steps.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                skipHintLayout?.Dispose();

                // Holds only steps still left after ClearTourVisuals, so no layout is disposed
                // twice by this class.
                foreach (GuidedTourStep step in steps)
                {
                    step.TitleLayout?.Dispose();
                    step.BodyLayout?.Dispose();
                    step.IndicatorLayout?.Dispose();
                }

                overlayBrush?.Dispose();
                highlightGlowBrush?.Dispose();
                calloutBackgroundBrush?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// JSON shape read by LoadDefinition: an object with a Steps array of {Target, Title, Body}
        /// entries.
        /// </summary>
        sealed class GuidedTourDefinition
        {
            public List<GuidedTourStepDefinition> Steps { get; set; }
        }

        sealed class GuidedTourStepDefinition
        {
            public string Target { get; set; }
            public string Title { get; set; }
            public string Body { get; set; }
        }

        sealed class GuidedTourStep
        {
            public string TargetId { get; init; }
            public DisplayText TitleLayout { get; init; }
            public DisplayText BodyLayout { get; init; }
            public DisplayText IndicatorLayout { get; init; }
            public Func<HeaderMetrics, RectangleF[]> HighlightResolver { get; init; }
            public CalloutPlacement Placement { get; init; }
        }

        enum CalloutPlacement
        {
            Right,
            Below,
            BottomCenter
        }

        /// <summary>
        /// A full-screen, modal animation with one scrolling scene; the constructor starts it, and
        /// when it finishes it switches to the stored next screen.
        /// </summary>
        sealed class GuidedWhatsNewAnimation : DisplayAnimation
        {
            private EventHandler finishedHandler;
            private readonly GuidedWhatsNewScreen screen;
            private readonly string nextScreen;

            public GuidedWhatsNewAnimation(GuidedWhatsNewScreen screen, string text, string nextScreen)
                : base(screen.Display)
            {
                this.screen = screen;
                this.nextScreen = nextScreen;

                IsFullScreen = true;
                IsModal = true;

                Scenes.Add(new WhatsNewScene(screen.Display, text));

                // The handler removes itself before navigating, so a later Finished event on the
                // same animation does not switch screens again.
                finishedHandler = (_, _) =>
                {
                    if (finishedHandler != null)
                    {
                        Finished -= finishedHandler;
                    }

                    screen.NavigateToNextScreen(nextScreen);
                };

                Finished += finishedHandler;
                Start();
            }

            /// <summary>
            /// Any button or click ends the animation early.
            /// </summary>
            public override bool OnButton(CalbeliaButtons button)
            {
                StopRunning();
                return true;
            }

            public override bool HandleMouseClick(int x, int y)
            {
                StopRunning();
                return true;
            }
        }

        sealed class WhatsNewScene : AnimationScene
        {
            private readonly MarkdownScrollLayout layout;
            private readonly float contentHeight;

            public WhatsNewScene(Display display, string text)
                : base(display)
            {
                // Text wraps at the display width minus one margin, and never narrower than
                // ScreenMargin.
                float wrapWidth = Math.Max(ScreenMargin, display.Width - ScreenMargin);
                layout = MarkdownLayoutBuilder.Build(display, text ?? string.Empty, wrapWidth, EliteBrush.Orange);

                contentHeight = Math.Max(layout.TotalHeight, 0f);

                // The animation lasts 15 seconds per display height of content, with 15 seconds as
                // the minimum. Example: 480 of content on a 240-high display gives 2 * 15 = 30
                // seconds.
                float durationSeconds = Math.Max(1f, (contentHeight / display.Height));
                SetDurationInSeconds(durationSeconds * 15f);
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                // The tween starts at 40% of the display height, and -contentHeight is passed as
                // its change, so the text moves upward as ticks advance. Convert.ToInt32 rounds
                // the offset to whole units.
                float scroll = Convert.ToInt32(EasingFunctions.LinearTween(
                                     ticksInScene,
                                     this.Display.Height * 0.4f,
                                     -contentHeight,
                                     Duration));

                // Every segment is drawn on every frame, including segments that are currently
                // off-screen.
                foreach (MarkdownScrollSegment segment in layout.Segments)
                {
                    float segmentTop = scroll + segment.Top;
                    SharpDX.Direct2D1.Brush brush = Display.GetBrush(segment.Brush);
                    float left = 10f + segment.Indent;
                    if (segment.Bullet != null)
                    {
                        // The bullet sits at the indent, and the text is shifted by the hanging
                        // indent so that wrapped lines line up after the bullet.
                        segment.Bullet.Draw(new Vector2(left, segmentTop), brush);
                        segment.Text.Draw(new Vector2(left + segment.HangingIndent, segmentTop), brush);
                    }
                    else
                    {
                        segment.Text.Draw(new Vector2(left, segmentTop), brush);
                    }
                }

                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The markdown layout belongs to the scene and is released with it.
                    layout?.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}
