using System;
using Calbelia;
using SharpDX;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Lets the user feel each bass shaker effect: a list of effects in two columns, played by a
    /// click or by Up/Down and OK. Only on large displays.
    /// </summary>
    public class BassShakerTestEffectsScreen : RegularScreen
    {
        public const string NAME = "BassShakerTestEffects";

        private readonly (string Label, Action<BassShaker.BassShakerManager> Play)[] effects =
        {
            ("Test tone", m => m.PlayTestTone(50.0, 1.0f, 3000)),
            ("FSD jump", m => m.PlayFSDJumpKick()),
            ("Countdown kick", m => m.PlayCountdownKick()),
            ("FSD charging", m => m.StartFSDChargingEffect()),
            ("Supercruise entry", m => m.PlaySupercruiseEntryEffect()),
            ("Supercruise exit", m => m.PlaySupercruiseExitEffect()),
            ("Glide", m => m.StartGlideEffect()),
            ("Docking", m => m.PlayDockingEffect()),
            ("Landing", m => m.PlayLandingEffect(1.0)),
            ("Landing gear / hardpoints", m => m.PlayMechanicalDeploymentEffect()),
            ("Fuel scooping", m => m.PlayFuelScoopingEffect()),
            ("Overheating", m => m.PlayOverheatingEffect()),
            ("Danger", m => m.PlayDangerEffect()),
            ("Interdiction", m => m.PlayInterdictionEffect()),
            ("Under attack", m => m.PlayUnderAttackEffect()),
            ("Shields down", m => m.PlayShieldDownEffect()),
            ("Signal detected", m => m.PlaySignalDetectedEffect()),
            ("Discovery scan", m => m.PlayDiscoveryScanEffect()),
            ("Biological discovery", m => m.PlayBiologicalDiscoveryEffect()),
            ("SOS", m => m.PlaySOSMorseEffect(3, 250)),
            ("Stop all effects", m => m.StopAllEffects()),
        };

        private DisplayText[] labels;
        private RectangleF[] rows = Array.Empty<RectangleF>();
        private int selected;

        public BassShakerTestEffectsScreen(Display display) : base(NAME, display)
        {
        }

        internal static bool IsSupportedDisplayType(Type displayType) => displayType != null && typeof(LargeDisplay).IsAssignableFrom(displayType);

        protected override object CreateDefaultOptions() => null;

        public override void HandleResize()
        {
            base.HandleResize();
            DisposeLabels();
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            if (labels == null)
            {
                int perColumn = (effects.Length + 1) / 2;
                float columnWidth = (Display.Width - 30) / 2f;
                float rowHeight = Math.Max(18f, Math.Min(36f, (Display.Height - vector.Y - 40) / perColumn));
                labels = new DisplayText[effects.Length];
                rows = new RectangleF[effects.Length];
                for (int i = 0; i < effects.Length; i++)
                {
                    labels[i] = Display.CreateText(EliteFont.Sintony, rowHeight < 26 ? FontSize.Small : FontSize.Medium, effects[i].Label, columnWidth - 10);
                    rows[i] = new RectangleF(10 + i / perColumn * (columnWidth + 10), vector.Y + 10 + i % perColumn * rowHeight, columnWidth, rowHeight - 2);
                }
            }

            for (int i = 0; i < labels.Length; i++)
            {
                bool isSelected = i == selected;
                Display.RenderTarget.FillRectangle(rows[i], Display.GetBrush(isSelected ? EliteBrush.Blue : EliteBrush.BackgroundHighlight));
                labels[i].Draw(new Vector2(rows[i].X + 5, rows[i].Y + (rows[i].Height - labels[i].Metrics.Height) / 2f),
                    Display.GetBrush(isSelected ? EliteBrush.BackgroundHighlight : EliteBrush.Orange));
            }
        }

        private void Play(int index)
        {
            selected = index;
            if (ScreenManager.BassShakerManager is { } manager)
            {
                effects[index].Play(manager);
            }
        }

        public override bool HandleMouseClick(int x, int y)
        {
            int index = Array.FindIndex(rows, r => r.Contains(x, y));
            if (index < 0)
            {
                return base.HandleMouseClick(x, y);
            }
            Play(index);
            return true;
        }

        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            switch (args.Button)
            {
                case CalbeliaButtons.Up:
                case CalbeliaButtons.Down:
                    selected = (selected + (args.Button == CalbeliaButtons.Up ? effects.Length - 1 : 1)) % effects.Length;
                    return true;
                case CalbeliaButtons.OK:
                    Play(selected);
                    return true;
                default:
                    return base.OnButton(args);
            }
        }

        private void DisposeLabels()
        {
            foreach (var label in labels ?? Array.Empty<DisplayText>())
            {
                label.Dispose();
            }
            labels = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeLabels();
            }
            base.Dispose(disposing);
        }
    }
}
