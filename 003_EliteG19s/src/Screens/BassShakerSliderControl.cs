/*
 * Draws a horizontal slider row with Direct2D. The row keeps no value of its own: it reads and
 * writes one through the getValue and setValue delegates, and every write is clamped to the range
 * and snapped to a step. Callers lay the row out with SetBounds before drawing or hit testing. A
 * pointer x then becomes a value through ValueFromX, and a wheel change through GetValueAfterWheel
 * and SetWheelValue. The label and value text layouts are cached, rebuilt only when their string
 * changes, and released by Dispose. A separate generic class remembers which control the mouse
 * wheel should adjust.
 */
using System;
using System.Globalization;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Screens;

internal sealed class BassShakerSliderControl : IDisposable
{
    private readonly Display display;
    private readonly Func<float> getValue;
    private readonly Action<float> setValue;
    private DisplayText? label;
    private DisplayText? valueText;
    private string? lastValueText;
    private string? labelText;

    internal BassShakerSliderControl(
        Display display,
        string label,
        float minimum,
        float maximum,
        float step,
        Func<float> getValue,
        Action<float> setValue,
        string valueFormat = "0.00",
        float wheelStep = 0)
    {
        this.display = display ?? throw new ArgumentNullException(nameof(display));
        this.getValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
        this.setValue = setValue ?? throw new ArgumentNullException(nameof(setValue));
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
        // A zero, negative, NaN or infinite wheelStep falls back to Step, so the default of 0
        // makes the wheel move by Step.
        WheelStep = float.IsFinite(wheelStep) && wheelStep > 0 ? wheelStep : step;
        ValueFormat = valueFormat;
        SetLabel(label);
    }

    internal float Minimum { get; }

    internal float Maximum { get; }

    internal float Step { get; }

    internal float WheelStep { get; }

    internal string ValueFormat { get; }

    internal float Value => getValue();

    internal RectangleF RowBounds { get; private set; }

    internal RectangleF TrackBounds { get; private set; }

    internal void SetLabel(string value)
    {
        // An unchanged label keeps the existing layout instead of disposing it and building a new
        // one.
        if (string.Equals(labelText, value, StringComparison.Ordinal))
        {
            return;
        }

        label?.Dispose();
        var labelWidth = Math.Max(80f, display.Width * 0.5f);
        label = display.CreateText(EliteFont.Sintony, FontSize.Small, value, labelWidth, float.MaxValue, TextAlignment.Leading);
        labelText = value;
    }

    internal void SetBounds(RectangleF row)
    {
        RowBounds = row;
        // For a 240-pixel row, the label gets 112.8 (inside 72 to 138) and the value gets 43.2.
        // The track is 240 - 112.8 - 43.2 - 8 = 76 wide.
        var labelWidth = Math.Clamp(row.Width * 0.47f, 72f, 138f);
        var valueWidth = Math.Min(52f, Math.Max(38f, row.Width * 0.18f));
        var trackLeft = row.Left + labelWidth;
        var trackWidth = Math.Max(16f, row.Width - labelWidth - valueWidth - 8f);
        // The track is a 5-pixel bar centred vertically in the row, or pinned to the top if the
        // row is shorter than 5.
        TrackBounds = new RectangleF(
            trackLeft,
            row.Top + Math.Max(0f, (row.Height - 5f) / 2f),
            trackWidth,
            5f);
    }

    internal bool IsHit(int x, int y) => IsHit(RowBounds, TrackBounds, x, y);

    internal float ValueFromX(int x) => GetValueFromX(x, TrackBounds, Minimum, Maximum, Step);

    internal void SetValue(float value) => setValue(SnapValue(value, Minimum, Maximum, Step));

    internal void SetWheelValue(float value) => setValue(SnapValue(value, Minimum, Maximum, WheelStep));

    internal void Draw()
    {
        // Nothing is drawn until SetBounds has given the row a positive size. The label is always
        // set, because the constructor calls SetLabel.
        if (RowBounds.Width <= 0f || RowBounds.Height <= 0f)
        {
            return;
        }

        var labelY = RowBounds.Top + Math.Max(0f, (RowBounds.Height - label!.Metrics.Height) / 2f);
        label.Draw(new Vector2(RowBounds.Left, labelY), display.GetBrush(EliteBrush.Orange));
        display.RenderTarget.FillRectangle(TrackBounds, display.GetBrush(EliteBrush.BackgroundHighlight));

        // Snaps to the finer of Step and WheelStep, so the fill and the text show the value a tap
        // or the wheel actually stored.
        var actualValue = SnapValue(Value, Minimum, Maximum, Math.Min(Step, WheelStep));
        // An empty or inverted range draws as 0 percent instead of dividing by zero or a negative
        // span.
        var percent = Maximum <= Minimum
            ? 0f
            : (actualValue - Minimum) / (Maximum - Minimum);
        var filledWidth = Math.Clamp(TrackBounds.Width * percent, 0f, TrackBounds.Width);
        if (filledWidth > 0f)
        {
            display.RenderTarget.FillRectangle(
                new RectangleF(TrackBounds.Left, TrackBounds.Top, filledWidth, TrackBounds.Height),
                display.GetBrush(EliteBrush.Blue));
        }

        var knobX = TrackBounds.Left + filledWidth;
        display.RenderTarget.FillRectangle(
            new RectangleF(knobX - 2f, TrackBounds.Top - 3f, 4f, TrackBounds.Height + 6f),
            display.GetBrush(EliteBrush.Yellow));

        var text = actualValue.ToString(ValueFormat, CultureInfo.CurrentCulture);
        EnsureValueText(text);
        // The value text sits 48 pixels in from the row's right edge, on the same top as the
        // label.
        valueText!.Draw(new Vector2(RowBounds.Right - 48f, labelY), display.GetBrush(EliteBrush.LightBlue));
    }

    /// <summary>
    /// A hit must fall inside the row and within 8 pixels of the track horizontally, so clicks on
    /// the label text are ignored.
    /// </summary>
    internal static bool IsHit(RectangleF row, RectangleF track, int x, int y) =>
        row.Contains(x, y) && x >= track.Left - 8f && x <= track.Right + 8f;

    internal static float GetValueFromX(int x, RectangleF track, float minimum, float maximum, float step)
    {
        // With the track at left 100 and width 80, x = 140 gives 0.5, and a 0-to-2 range gives
        // 1.0. An x left of the track clamps to the minimum.
        var percent = track.Width <= 0f ? 0f : (x - track.Left) / track.Width;
        percent = Math.Clamp(percent, 0f, 1f);
        var raw = minimum + ((maximum - minimum) * percent);
        return SnapValue(raw, minimum, maximum, step);
    }

    internal static float SnapValue(float value, float minimum, float maximum, float step)
    {
        // NaN or infinity becomes the minimum, so a bad input never reaches setValue.
        if (!float.IsFinite(value))
        {
            return minimum;
        }

        var bounded = Math.Clamp(value, minimum, maximum);
        if (!float.IsFinite(step) || step <= 0f)
        {
            return bounded;
        }

        // Snapping counts steps from the minimum. With minimum 0 and step 0.25, a value of 0.375
        // is 1.5 steps, which rounds to 2 and gives 0.5.
        var steps = Math.Round((bounded - minimum) / step, MidpointRounding.AwayFromZero);
        // The clamp pulls an overshooting step back into range. With maximum 1 and step 0.4, the
        // value 1 is 2.5 steps, rounds to 3, gives 1.2, and is clamped to 1.
        return Math.Clamp((float)(minimum + (steps * step)), minimum, maximum);
    }

    /// <summary>
    /// Notches move the value by whole wheel steps before snapping: 0.5 with -2 notches of 0.1
    /// becomes 0.3.
    /// </summary>
    internal static float GetValueAfterWheel(
        float currentValue,
        int notchCount,
        float minimum,
        float maximum,
        float wheelStep) =>
        SnapValue(currentValue + (notchCount * wheelStep), minimum, maximum, wheelStep);

    public void Dispose()
    {
        label?.Dispose();
        valueText?.Dispose();
        valueText = null;
    }

    private void EnsureValueText(string text)
    {
        // Draw runs every frame, so the layout is rebuilt only when the formatted text changes.
        if (string.Equals(text, lastValueText, StringComparison.Ordinal))
        {
            return;
        }

        valueText?.Dispose();
        valueText = display.CreateText(EliteFont.Sintony, FontSize.Small, text, 52f, float.MaxValue, TextAlignment.Leading);
        lastValueText = text;
    }
}

/// <summary>
/// Select ignores null, so a click that hits no control keeps the previous wheel target.
/// </summary>
internal sealed class BassShakerSliderWheelSelection<TControl> where TControl : class
{
    internal TControl? SelectedControl { get; private set; }

    internal void Select(TControl? control)
    {
        if (control is not null)
        {
            SelectedControl = control;
        }
    }

    /// <summary>
    /// The wheel is handled only for a nonzero notch count, an existing selection, and a visibility
    /// callback that reports the selected control as shown.
    /// </summary>
    internal bool CanHandleWheel(int notchCount, Func<TControl, bool> isVisible) =>
        notchCount != 0 &&
        SelectedControl is not null &&
        isVisible is not null &&
        isVisible(SelectedControl);
}
