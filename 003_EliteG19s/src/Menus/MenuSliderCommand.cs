using System;
using System.Windows.Forms;
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;
using CalbeliaButtons = Calbelia.CalbeliaButtons;

namespace EliteG19s.Menus
{
    /// <summary>
    /// A menu command to set value  as part of a slider continuum
    /// </summary>
    public abstract class MenuSliderCommand : MenuCommand
    {
        private readonly string baseLabel;

        // Pre-rendered labels
        private DisplayText baseLabelText;
        private DisplayText valueText;

        private float sliderPos;
        /// <summary>
        /// Track ends are saved by the last draw and used by HandleMouseMove. They stay at zero
        /// until the first wide-screen draw.
        /// </summary>
        private Vector2 startPoint;
        private Vector2 endPoint;

        /// <summary>
        /// Current value
        /// </summary>
        public virtual double Value { get; set; }

        /// <summary>
        /// Minimum value
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Maximum value
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Step for adjustments
        /// </summary>
        public double Step { get; set; }

        /// <summary>
        /// Format for displaying the value (default is "0.##")
        /// </summary>
        public string Format { get; set; } = "0.##";

        /// <summary>
        /// Initialize a new instance of <see cref="MenuSliderCommand"/>
        /// </summary>
        /// <param name="display"></param>
        /// <param name="label"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="step"></param>
        /// <param name="format"></param>
        protected MenuSliderCommand(Display display, string label, double min, double max, double step, string format) : base(display, label)
        {
            baseLabel = label;
            // Min, Max and Step are kept to two decimal places, so a step of 0.001 becomes 0.
            Min = Math.Round(min, 2);
            Max = Math.Round(max, 2);
            Step = Math.Round(step, 2);
            // A null or empty format keeps the "0.##" default.
            if(!string.IsNullOrEmpty(format)) Format = format;
        }

        /// <summary>
        /// Activate slider by moving to next increment, wrapping if needed
        /// </summary>
        public override void Activate()
        {
            // increment, wrapping if needed
            double val = Math.Round(Value + Step, 2);
            // Activate wraps instead of clamping: with Min 0, Max 1, Step 0.25, the value 1
            // becomes 1.25 and then wraps to 0.
            if(val > Max) val = Min;
            // A negative step that drops below Min wraps to Max.
            if(val < Min) val = Max;
            Value = val;
            UpdateTitle();
        }

        /// <summary>
        /// Updates the command title with the current value
        /// </summary>
        protected void UpdateTitle()
        {
            string formattedValue = Value.ToString(Format);
            SetTitle($"{baseLabel}: {formattedValue}");

            // Regenerate the pre-rendered label and value text
            DisplayText oldBase = baseLabelText;
            DisplayText oldValue = valueText;
            baseLabelText = CreateText(baseLabel);
            valueText = CreateText(formattedValue);
            oldBase?.Dispose();
            oldValue?.Dispose();
        }

        /// <inheritdoc/>
        public override bool OnButton(CalbeliaButtons button)
        {
            switch(button)
            {
                case CalbeliaButtons.Button_H:
                    // decrement
                    Value = Math.Max(Min, Value - Step);
                    UpdateTitle();
                    return true;
                case CalbeliaButtons.Button_J:
                    // increment
                    Value = Math.Min(Max, Value + Step);
                    UpdateTitle();
                    return true;
                default:
                    return false;
            }
        }

        /// <inheritdoc/>
        protected override void DrawLabelText(float x, float y, Brush brush)
        {
            // Displays 320 pixels wide or narrower draw only the plain title, with no track. Mouse
            // clicks are claimed only on wider displays.
            if(Display.Width <= 320)
            {
                base.DrawLabelText(x, y, brush);
                return;
            }

            // get text margin
            var margin = CalculateLabelMargin();

            // draw slider title
            baseLabelText.Draw(new Vector2(BoundingBox.X + margin.Width, y), brush);

            // draw current slider value
            valueText.Draw(new Vector2(BoundingBox.Right - valueText.Metrics.Width - margin.Width, y), brush);

            // calculate slider end x-coordinates
            startPoint = new Vector2(BoundingBox.X + baseLabelText.Metrics.Width + (2 * margin.Width), y + (baseLabelText.Metrics.Height / 2));
            endPoint = new Vector2(BoundingBox.Right - valueText.Metrics.Width - (2 * margin.Width), y + (baseLabelText.Metrics.Height / 2));

            // draw the slider line
            Display.RenderTarget.DrawLine(startPoint, endPoint, brush);

            // calculate the x-coordinate of the slider nubbin
            sliderPos = MathUtil.Lerp(startPoint.X, endPoint.X, (float)((Value - Min) / (Max - Min)));

            // draw the slider nubbin over the slider line with a fully-filled circle 5 pixels in radius
            Display.RenderTarget.FillEllipse(new Ellipse(new Vector2(sliderPos, startPoint.Y), radiusX: 5, radiusY: 5), brush);
        }

        /// <inheritdoc/>
        public override bool HandleMouseWheel(int delta, int x, int y, Keys modifiers)
        {
            // The wheel moves delta steps and clamps at the ends: delta -2 with Step 0.5 lowers
            // the value by 1.
            double val = Math.Round(Value + delta * Step, 2);
            if(val > Max) val = Max;
            if(val < Min) val = Min;
            Value = val;
            UpdateTitle();
            return true; // indicates that mouse wheel was handled
        }

        /// <inheritdoc/>
        public override void HandleMouseMove(float x, float y, MouseButtons buttons)
        {
            // get x coordinate of mouse position and do math to put it on the slider line.
            if(buttons == MouseButtons.Left)
            {
                // calculate the value based on the x-coordinate
                float position = (x - startPoint.X) / (endPoint.X - startPoint.X);
                double range = Max - Min;
                double step = Math.Log10(Step);
                // Decimal places follow Step: 0.05 gives log10 of about -1.3, floored to -2, so 2
                // places. A step of 5 or more gives 0 places.
                int roundToPlaces = Step <= 0 ? 2 : step >= 0 ? 0 : (int)-Math.Floor(step);
                double val = Math.Round(Min + (position * range), roundToPlaces);
                if(val > Max) val = Max;
                if(val < Min) val = Min;
                Value = val;
                UpdateTitle();
            }
        }

        /// <summary>
        /// Handles mouse clicks
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public override bool HandleMouseClick(float x, float y)
        {
            // On the small screen clicks are not claimed, because no track is drawn there.
            return Display.Width > 320; // indicates that mouse click was handled
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            baseLabelText?.Dispose();
            valueText?.Dispose();
            // Clearing the fields makes a second Dispose call skip the texts.
            baseLabelText = null;
            valueText = null;
        }
    }
}
