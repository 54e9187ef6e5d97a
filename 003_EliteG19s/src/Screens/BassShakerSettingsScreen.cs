/*
 * Shows bass shaker options as four tabbed pages of sliders, checkboxes, cycling choice buttons
 * and action buttons. Each edit goes straight into the shared options object, and some edits also
 * go to the running bass shaker manager. The options are written to storage only when the screen
 * is deactivated, stopped or disposed. The outer screen builds one row per setting from getter and
 * setter closures and hands the rows to a nested scene. The scene groups the rows by page, lays
 * out the visible ones, draws them and hit-tests mouse input, calling back into the screen's
 * setters and page methods. Mouse events are serialized through the display's ExecuteSynchronized
 * before they reach the scene, and every real change raises a shared dirty flag that the save step
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using EliteG19s.Animations;
using SharpDX;

namespace EliteG19s.Screens;

/// <summary>
/// Root page for persisted Bass Shaker configuration and runtime controls.
/// High-frequency controls update the installed manager immediately, while
/// persistence is deferred until screen exit to avoid frequent option writes
/// during slider dragging.
/// </summary>
public sealed class BassShakerSettingsScreen : LayoutScreen
{
    /// <summary>
    /// Registered ScreenManager identifier for Bass Shaker settings.
    /// </summary>
    public const string NAME = "BassShakerSettings";

    /// <summary>
    /// Number of settings rows shown on each compact page.
    /// </summary>
    internal const int CompactRowsPerPage = 3;

    /// <summary>
    /// Keeps dense settings rows visibly non-overlapping so one hit target
    /// cannot accidentally activate controls on an adjacent row.
    /// </summary>
    private const float SettingsRowGap = 8f;
    /// <summary>
    /// Preferred row height in the compact single-column layout. GetFittedSettingsRowHeight shrinks
    /// it when three rows plus gaps do not fit the area between the tabs and the footer.
    /// </summary>
    private const float CompactSettingsRowHeight = 52f;
    /// <summary>
    /// Preferred row height in the wide two-column layout. It is fitted against the taller column
    /// in the same way as the compact height.
    /// </summary>
    private const float WideSettingsRowHeight = 56f;
    /// <summary>
    /// Horizontal gap used both between the two wide-layout columns and between the two weapon
    /// action buttons on the second weapons row.
    /// </summary>
    private const float WeaponActionColumnGap = 10f;
    /// <summary>
    /// First entry of both device lists and the text shown when nothing is stored. Selecting it
    /// stores a null playback endpoint for the shaker, and an empty string in the options (with
    /// null passed to the collector) for the listen device. Matches against it ignore case.
    /// </summary>
    private const string DefaultDeviceName = "Default Device";

    /// <summary>
    /// Scene that lays out and draws the settings controls.
    /// </summary>
    private BassShakerSettingsScreen.ISettingsScene scene;

    /// <summary>
    /// Maintained by the scene when its page-selection button is activated.
    /// </summary>
    private BassShakerSettingsScreen.SettingsPage selectedPage =
        BassShakerSettingsScreen.SettingsPage.Output;

    /// <summary>
    /// Zero-based index of the three-row slice shown in compact layout. SelectPage resets it,
    /// ChangeCompactPage wraps it, and UpdateLayout clamps it when a channel change reduces the
    /// number of slices.
    /// </summary>
    private int selectedCompactPage;
    /// <summary>
    /// Dirty flag raised by every setter that actually changes a value and by slider drags and
    /// wheel steps. SaveSettingsOnExit reads it and clears it.
    /// </summary>
    private bool hasSettingsChanged;
    /// <summary>
    /// Playback device names offered by the shaker device row. RefreshDeviceChoices rebuilds it
    /// with the default entry first; until the first refresh it holds only that entry.
    /// </summary>
    private string[] bassShakerDeviceChoices = new[] { DefaultDeviceName };
    /// <summary>
    /// Capture device names offered by the listen device row, rebuilt together with
    /// listenDeviceEndpoints so names and IDs stay in step.
    /// </summary>
    private string[] listenDeviceChoices = new[] { DefaultDeviceName };
    /// <summary>
    /// Capture endpoint ID and name pairs from the FFT collector, reduced to one entry per name.
    /// GetListenDeviceValue uses it to map a stored ID to a name, and SetListenDevice uses it to
    /// map a chosen name back to an ID.
    /// </summary>
    private (string ID, string Name)[] listenDeviceEndpoints = Array.Empty<(string, string)>();

    /// <summary>
    /// Initializes the valid display type, screen lifecycle hooks and layout.
    /// </summary>
    public BassShakerSettingsScreen(Display display)
        : base(NAME, display)
    {
        // Device lists are rebuilt every time the screen becomes active, so endpoints that
        // appeared or vanished while another screen was shown are reflected before the first
        // click.
        OnActivated += (_, _) => RefreshDeviceChoices();
        // Deactivation is one of three save triggers, with StopScreen and Dispose. Thanks to the
        // dirty flag, only the first trigger after an edit writes the options.
        OnDeactivated += (_, _) => SaveSettingsOnExit();

        // Layout controls are Display objects. Route this deferred construction
        // through the display's serialized operation path instead of relying on
        // the caller retaining a display operations lock.
        this.Display.ExecuteSynchronized(() =>
            InitializeLayout(CreateLayout()));
    }
    /// <summary>
    /// True for LargeDisplay and any type derived from it. A null type is rejected before the
    /// assignability check, so callers can pass an unresolved type without guarding.
    /// </summary>
    internal static bool IsSupportedDisplayType(Type displayType)
    {
        return displayType != null &&
               typeof(LargeDisplay).IsAssignableFrom(displayType);
    }

    /// <summary>
    /// Either dimension below the threshold selects compact mode. For example, 320x240 is compact,
    /// 640x480 is wide, and 800x400 is compact because its height is under 480.
    /// </summary>
    internal static bool UsesCompactLayout(int width, int height)
    {
        return width < 640 || height < 480;
    }

    /// <summary>
    /// Tab count comes from PageOrder. The scene builds its per-page row arrays from PageOrder and
    /// indexes them by the enum's integer value, so both must keep the same order.
    /// </summary>
    internal static int GetPageCount()
    {
        return PageOrder.Length;
    }

    /// <summary>
    /// The index must lie in 0 to GetPageCount() - 1. Anything else throws from the array access
    /// instead of returning a default page.
    /// </summary>
    internal static SettingsPage GetPageAt(int index)
    {
        return PageOrder[index];
    }

    /// <summary>
    /// Short tab captions drawn on the page buttons. A value outside the four declared pages
    /// throws, so a new enum member needs a label here.
    /// </summary>
    internal static string GetPageLabel(SettingsPage page)
    {
        return page switch
        {
            SettingsPage.Output => "Output",
            SettingsPage.Remapping => "Remap",
            SettingsPage.Telemetry => "Telemetry",
            SettingsPage.Weapons => "Weapons",
            _ => throw new ArgumentOutOfRangeException(nameof(page))
        };
    }

    /// <summary>
    /// This overload assumes stereo, where every Output row is visible. Callers that depend on the
    /// current mode pass the configured channel count instead.
    /// </summary>
    internal static int GetControlCount(SettingsPage page)
    {
        return GetControlCount(page, 2);
    }

    /// <summary>
    /// These counts must equal the rows that CreateSettingsRows assigns to each page. Output has
    /// ten rows, and mono hides the two right-band sliders, leaving eight. Compact pagination and
    /// the weapon layout check both rely on these numbers.
    /// </summary>
    internal static int GetControlCount(SettingsPage page, int channels)
    {
        return page switch
        {
            SettingsPage.Output => channels == 1 ? 8 : 10,
            SettingsPage.Remapping => 4,
            SettingsPage.Telemetry => 5,
            SettingsPage.Weapons => 3,
            _ => throw new ArgumentOutOfRangeException(nameof(page))
        };
    }

    /// <summary>
    /// Stereo variant, so Output reports its larger slice count.
    /// </summary>
    internal static int GetCompactPageCount(SettingsPage page)
    {
        return GetCompactPageCount(page, 2);
    }

    /// <summary>
    /// Ceiling division of the control count by the rows per page, never below one. Stereo Output
    /// gives (10 + 2) / 3 = 4 slices, mono Output (8 + 2) / 3 = 3, Telemetry (5 + 2) / 3 = 2, and
    /// Weapons (3 + 2) / 3 = 1.
    /// </summary>
    internal static int GetCompactPageCount(SettingsPage page, int channels)
    {
        return Math.Max(
            1,
            (GetControlCount(page, channels) + CompactRowsPerPage - 1) /
            CompactRowsPerPage);
    }

    /// <summary>
    /// Chooses a vertical separator that does not let the requested gap push
    /// settings rows beyond the allocated settings area. Preferred row heights
    /// must still preserve the separate gap between rows.
    /// </summary>
    internal static float GetSettingsRowGap(
        float availableHeight,
        int rowCount,
        float preferredGap)
    {
        // A single row, an empty or non-finite area, or a non-positive or non-finite preferred gap
        // needs no separator, so the gap collapses to zero instead of producing NaN or negative
        // spacing.
        if (rowCount <= 1 || !float.IsFinite(availableHeight) ||
            availableHeight <= 0f || !float.IsFinite(preferredGap) ||
            preferredGap <= 0f)
        {
            return 0f;
        }

        // Caps the gap so the gaps alone never exceed the area. A 10 px area with 3 rows and a
        // preferred gap of 8 gives min(8, 10 / 2) = 5.
        return Math.Min(preferredGap, availableHeight / (rowCount - 1));
    }

    internal static float GetFittedSettingsRowHeight(
        float availableHeight,
        int rowCount,
        float preferredRowHeight,
        float rowGap)
    {
        // Invalid or non-positive heights, or a negative or non-finite gap, produce zero-height
        // rows rather than throwing. A gap of exactly zero is accepted.
        if (rowCount <= 0 || !float.IsFinite(availableHeight) ||
            availableHeight <= 0f ||
            !float.IsFinite(preferredRowHeight) ||
            preferredRowHeight <= 0f || !float.IsFinite(rowGap) || rowGap < 0f)
        {
            return 0f;
        }

        // Gaps sit only between rows, hence rowCount - 1 of them.
        float totalGap = rowGap * (rowCount - 1);
        // Rows keep the preferred height unless the space left after the gaps is smaller. With 200
        // px, 3 rows, gap 8 and preferred 52: (200 - 16) / 3 = 61.3, so 52 is used. At 120 px the
        // rows shrink to (120 - 16) / 3 = 34.7. A gap total larger than the area is floored to
        // zero height.
        return Math.Min(
            preferredRowHeight,
            Math.Max(0f, availableHeight - totalGap) / rowCount);
    }

    /// <summary>
    /// The Weapons panel reads best with its toggle across the first row and
    /// its two action buttons side by side on the second row.
    /// </summary>
    internal static bool UsesWeaponActionsOnSecondRow(
        SettingsPage page,
        int visibleRowCount)
    {
        // Requires every weapons control to be visible, which is three rows. Three is also the
        // compact slice size, so the special arrangement applies in both compact and wide layouts.
        return page == SettingsPage.Weapons &&
               visibleRowCount ==
               GetControlCount(SettingsPage.Weapons);
    }

    /// <summary>
    /// Computes the weapon panel geometry. The first entry spans the full top
    /// row, followed by the left and right bounds of the second row.
    /// </summary>
    internal static RectangleF[] GetWeaponPanelRowBounds(
        RectangleF area,
        float preferredRowHeight,
        float preferredRowGap,
        float preferredColumnGap)
    {
        // The two vertical rows use the same gap capping and height fitting as ordinary rows, so
        // the weapons page spaces its rows like the other pages.
        float verticalGap = GetSettingsRowGap(area.Height, 2, preferredRowGap);
        float rowHeight = GetFittedSettingsRowHeight(
            area.Height,
            2,
            preferredRowHeight,
            verticalGap);
        // The column gap is clamped into 0 to the area width, and a non-finite gap becomes zero,
        // so the two halves can never get a negative width.
        float horizontalGap = float.IsFinite(preferredColumnGap)
            ? Math.Clamp(preferredColumnGap, 0f, Math.Max(0f, area.Width))
            : 0f;
        // Each half is the width left after the gap, split evenly. A 300 px area with a 10 px gap
        // gives two 145 px columns, with the right one starting 155 px from the left edge.
        float columnWidth = Math.Max(0f, (area.Width - horizontalGap) / 2f);
        // The second row starts below the fitted first row plus the vertical gap, so the toggle
        // row and the action buttons never overlap.
        float lowerRowTop = area.Top + rowHeight + verticalGap;

        // Order matters. LayoutWeaponRows gives entry i to visible row i, so the toggle receives
        // the full-width top row and the two action rows receive the left and right halves in
        // their declared order.
        return new[]
        {
            new RectangleF(
                area.Left,
                area.Top,
                area.Width,
                rowHeight),
            new RectangleF(
                area.Left,
                lowerRowTop,
                columnWidth,
                rowHeight),
            new RectangleF(
                area.Left + columnWidth + horizontalGap,
                lowerRowTop,
                columnWidth,
                rowHeight)
        };
    }

    /// <summary>
    /// Range shared by all four frequency sliders: 20 to 200 Hz in 1 Hz steps. CreateSettingsRows
    /// reads it once when it builds the rows.
    /// </summary>
    internal static (float Minimum, float Maximum, float Step)
        GetFrequencyBandSliderRange()
    {
        return (
            20f,
            200f,
            1f);
    }

    /// <summary>
    /// Thin wrapper over BassShakerFrequencyBandPolicy that passes the current maximum of the same
    /// band along with the edited minimum.
    /// </summary>
    internal static float ClampEditedFrequencyMinimum(
        float value,
        float maximum)
    {
        return BassShakerFrequencyBandPolicy.ClampMinimum(value, maximum);
    }

    /// <summary>
    /// Mirror of the minimum wrapper: the edited maximum is passed together with the band's current
    /// minimum.
    /// </summary>
    internal static float ClampEditedFrequencyMaximum(
        float value,
        float minimum)
    {
        return BassShakerFrequencyBandPolicy.ClampMaximum(value, minimum);
    }

    /// <summary>
    /// Mono ignores the right flag. minimum true with channels 1 yields "Mono min (Hz)", and
    /// minimum false, right true, channels 2 yields "Right max (Hz)". CreateSettingsRows uses only
    /// the mono form, as the alternative label of the left-band sliders.
    /// </summary>
    internal static string GetFrequencyBandControlLabel(
        bool minimum,
        bool right,
        int channels)
    {
        return (channels == 1 ? "Mono" : right ? "Right" : "Left") +
               " " + (minimum ? "min" : "max") + " (Hz)";
    }

    /// <summary>
    /// Builds a full-size card that holds the single settings scene. The scene is also kept in a
    /// field so that the input handlers and the channel setter can reach it directly.
    /// </summary>
    protected override LayoutGroup CreateLayout()
    {
        var container = new DisplayCard(
            NAME,
            0,
            0,
            100,
            100)
        {
            MarginPercent = 1f
        };

        // The rows are created first and handed to the scene, which groups them by page. The rows'
        // closures refer back to this screen's setters.
        var bassShakerScene = new BassShakerSettingsScene(
            this.Display,
            this,
            CreateSettingsRows());
        scene = bassShakerScene;

        container.AddScene(bassShakerScene);
        container.Start();
        return new VerticalGroup(0, 0, 100, 100)
            .Add(new LayoutCard(container, 0, 0, 100, 100));
    }

    /// <summary>
    /// The click goes to the scene on the display's serialized path, and the base handler runs only
    /// when the scene did not consume it. The scene consumes any click inside its bounds, even one
    /// that misses every control.
    /// </summary>
    public override bool HandleMouseClick(int x, int y)
    {
        bool handled = false;
        this.Display.ExecuteSynchronized(() =>
        {
            // The scene is null until CreateLayout has run; in that case the click counts as
            // unhandled here.
            handled = scene?.HandleClick(x, y) ?? false;
        });
        return handled || base.HandleMouseClick(x, y);
    }

    public override bool HandleMouseDown(
        System.Windows.Forms.MouseButtons button,
        System.Drawing.Point location)
    {
        // Only the left button drives slider drags. Other buttons go straight to the base handler
        // without touching the scene.
        if (button != System.Windows.Forms.MouseButtons.Left)
            return base.HandleMouseDown(button, location);

        bool handled = false;
        this.Display.ExecuteSynchronized(() =>
            handled = scene?.BeginPointer(location) ?? false);
        return handled || base.HandleMouseDown(button, location);
    }

    public override bool HandleMouseMove(
        System.Drawing.Point location,
        System.Windows.Forms.MouseButtons buttons)
    {
        // Drag updates happen only while the left button is held. Moves without it, or moves that
        // no active drag claims, fall through to the base handler.
        if ((buttons & System.Windows.Forms.MouseButtons.Left) ==
            System.Windows.Forms.MouseButtons.Left)
        {
            bool handled = false;
            this.Display.ExecuteSynchronized(() =>
                handled = scene?.DragPointer(location) ?? false);
            if (handled)
                return true;
        }

        return base.HandleMouseMove(location, buttons);
    }

    public override bool HandleMouseUp(
        System.Windows.Forms.MouseButtons button,
        System.Drawing.Point location)
    {
        // A release of a non-left button cannot end a slider drag, so it skips the scene.
        if (button != System.Windows.Forms.MouseButtons.Left)
            return base.HandleMouseUp(button, location);

        bool handled = false;
        this.Display.ExecuteSynchronized(() =>
            handled = scene?.EndPointer(location) ?? false);
        return handled || base.HandleMouseUp(button, location);
    }

    public override bool HandleMouseWheel(
        int delta,
        System.Drawing.Point location,
        System.Windows.Forms.Keys modifiers)
    {
        // The wheel goes to the scene's current wheel target; the modifier keys are not passed on.
        bool handled = false;
        this.Display.ExecuteSynchronized(() =>
            handled = scene?.HandleWheel(delta) ?? false);
        return handled || base.HandleMouseWheel(delta, location, modifiers);
    }

    /// <summary>
    /// Leaving the page is the canonical persistence point for this screen.
    /// </summary>
    public override void StopScreen()
    {
        // Saves before the base teardown runs. The dirty flag makes a later deactivation or
        // disposal in the same exit a no-op.
        SaveSettingsOnExit();
        base.StopScreen();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Flush deferred settings in every teardown path as well as on
            // screen exit.
            SaveSettingsOnExit();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Each row binds getter and setter closures over the live options object, so controls read the
    /// current value every time they draw. Rows are listed page by page in display order, and their
    /// page assignment must agree with GetControlCount.
    /// </summary>
    private SettingsRow[] CreateSettingsRows()
    {
        // The options object is captured once; every closure below reads and writes this same
        // instance.
        var options = this.ScreenManager.Options.BassShaker;
        // Telemetry profiles are fetched once, and the gain and sensitivity sliders below write
        // into these profile objects directly instead of going through a setter method.
        var mainShip = options.GetTelemetryProfile(
            BassShakerTelemetryVehicleClass.MainShip);
        var fighter = options.GetTelemetryProfile(
            BassShakerTelemetryVehicleClass.ShipLaunchedFighter);
        var vessel = options.GetTelemetryProfile(
            BassShakerTelemetryVehicleClass.ShipLaunchedVessel);
        var srv = options.GetTelemetryProfile(
            BassShakerTelemetryVehicleClass.Srv);
        // The slider range is read once and shared by the four frequency rows.
        var (frequencyMinimum, frequencyMaximum, frequencyStep) =
            GetFrequencyBandSliderRange();

        // Slider value formats are .NET custom numeric formats in which quoted text is literal, so
        // "0' Hz'" prints a whole number followed by " Hz". Left-band sliders carry a mono label.
        // Right-band sliders are flagged isRightFrequencyBand so that they are hidden in mono.
        // Rows without a wheelStep argument fall back to the default of 0.05.
        return new[]
        {
            SettingsRow.Toggle(
                this.Display,
                SettingsPage.Output,
                "Output enabled",
                () => options.IsEnabled,
                SetEnabled),
            SettingsRow.Choice(
                this.Display,
                SettingsPage.Output,
                "Bass shaker device",
                GetBassShakerDeviceValue,
                () => bassShakerDeviceChoices,
                SetBassShakerDevice),
            SettingsRow.Choice(
                this.Display,
                SettingsPage.Output,
                "Sample rate",
                GetSampleRateValue,
                () => SampleRateChoices,
                SetSampleRate),
            SettingsRow.Choice(
                this.Display,
                SettingsPage.Output,
                "Channels",
                () => options.Channels == 1 ? "Mono" : "Stereo",
                GetChannelChoices,
                SetChannels),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Output,
                "Stereo balance",
                -1f,
                1f,
                0.05f,
                () => options.StereoBalance,
                v => SetStereoBalance(v),
                wheelStep: 0.05f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Output,
                "Left min (Hz)",
                frequencyMinimum,
                frequencyMaximum,
                frequencyStep,
                () => options.LeftMinFrequency,
                v => SetFrequencyMinimum(true, v),
                "0' Hz'",
                GetFrequencyBandControlLabel(
                    minimum: true,
                    right: false,
                    channels: 1),
                wheelStep: 1f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Output,
                "Left max (Hz)",
                frequencyMinimum,
                frequencyMaximum,
                frequencyStep,
                () => options.LeftMaxFrequency,
                v => SetFrequencyMaximum(true, v),
                "0' Hz'",
                GetFrequencyBandControlLabel(
                    minimum: false,
                    right: false,
                    channels: 1),
                wheelStep: 1f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Output,
                "Right min (Hz)",
                frequencyMinimum,
                frequencyMaximum,
                frequencyStep,
                () => options.RightMinFrequency,
                v => SetFrequencyMinimum(false, v),
                "0' Hz'",
                isRightFrequencyBand: true,
                wheelStep: 1f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Output,
                "Right max (Hz)",
                frequencyMinimum,
                frequencyMaximum,
                frequencyStep,
                () => options.RightMaxFrequency,
                v => SetFrequencyMaximum(false, v),
                "0' Hz'",
                isRightFrequencyBand: true,
                wheelStep: 1f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Output,
                "Max gain",
                0.1f,
                2f,
                0.1f,
                () => options.MaxGain,
                v => SetPersistentValue(
                    options.MaxGain,
                    v,
                    value => options.MaxGain = value),
                "0.0",
                wheelStep: 0.05f),
            SettingsRow.Toggle(
                this.Display,
                SettingsPage.Remapping,
                "Bass remapping",
                () => options.IsBassRemappingEnabled,
                SetBassRemappingEnabled),
            SettingsRow.Choice(
                this.Display,
                SettingsPage.Remapping,
                "Remapper listen device",
                GetListenDeviceValue,
                () => listenDeviceChoices,
                SetListenDevice),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Remapping,
                "Remap multiplier",
                1f,
                20f,
                0.5f,
                () => options.BassRemapRumbleMultiplier,
                v => SetPersistentValue(
                    options.BassRemapRumbleMultiplier,
                    v,
                    value => options.BassRemapRumbleMultiplier = value),
                "0.0",
                wheelStep: 0.05f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Remapping,
                "Update interval (ms)",
                20f,
                1000f,
                10f,
                () => options.UpdateIntervalMs,
                SetUpdateInterval,
                "0' ms'",
                wheelStep: 10f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Telemetry,
                "Main ship gain",
                0f,
                3f,
                0.05f,
                () => mainShip.GainMultiplier,
                v => SetPersistentValue(
                    mainShip.GainMultiplier,
                    v,
                    value => mainShip.GainMultiplier = value),
                "0.00",
                wheelStep: 0.05f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Telemetry,
                "Fighter gain",
                0f,
                3f,
                0.05f,
                () => fighter.GainMultiplier,
                v => SetPersistentValue(
                    fighter.GainMultiplier,
                    v,
                    value => fighter.GainMultiplier = value),
                "0.00",
                wheelStep: 0.05f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Telemetry,
                "Vessel gain",
                0f,
                3f,
                0.05f,
                () => vessel.GainMultiplier,
                v => SetPersistentValue(
                    vessel.GainMultiplier,
                    v,
                    value => vessel.GainMultiplier = value),
                "0.00",
                wheelStep: 0.05f),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Telemetry,
                "SRV gain",
                0f,
                3f,
                0.05f,
                () => srv.GainMultiplier,
                v => SetPersistentValue(
                    srv.GainMultiplier,
                    v,
                    value => srv.GainMultiplier = value),
                "0.00"),
            SettingsRow.Slider(
                this.Display,
                SettingsPage.Telemetry,
                "SRV sensitivity",
                0.25f,
                3f,
                0.05f,
                () => srv.SurgeSensitivityMultiplier,
                v => SetPersistentValue(
                    srv.SurgeSensitivityMultiplier,
                    v,
                    value => srv.SurgeSensitivityMultiplier = value),
                "0.00"),
            SettingsRow.Toggle(
                this.Display,
                SettingsPage.Weapons,
                "Weapon bass effects",
                () => options.IsWeaponFireBuzzEnabled,
                SetWeaponEffectsEnabled),
            SettingsRow.Action(
                this.Display,
                SettingsPage.Weapons,
                "Effect Mapping",
                OpenWeaponRoutingEditor),
            SettingsRow.Action(
                this.Display,
                SettingsPage.Weapons,
                "Weapon Effects",
                OpenWeaponPresetEditor)
        };
    }

    /// <summary>
    /// No-op when the state is unchanged, so a repeated toggle does not restart the manager. The
    /// option is written before Start or Stop, and the manager call is skipped when none is
    /// installed.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        var options = this.ScreenManager.Options.BassShaker;
        if (options.IsEnabled == enabled)
            return;

        options.IsEnabled = enabled;
        if (enabled)
            this.ScreenManager.BassShakerManager?.Start();
        else
            this.ScreenManager.BassShakerManager?.Stop();

        MarkSettingsChanged();
    }

    /// <summary>
    /// The option and the running manager are updated together, and the dirty flag is raised only
    /// on an actual change.
    /// </summary>
    private void SetBassRemappingEnabled(bool enabled)
    {
        var options = this.ScreenManager.Options.BassShaker;
        if (options.IsBassRemappingEnabled == enabled)
            return;

        options.IsBassRemappingEnabled = enabled;
        this.ScreenManager.BassShakerManager?.SetBassRemappingEnabled(enabled);
        MarkSettingsChanged();
    }

    /// <summary>
    /// Applies the weapon effect toggle to the running manager at once as well as to the options.
    /// </summary>
    private void SetWeaponEffectsEnabled(bool enabled)
    {
        var options = this.ScreenManager.Options.BassShaker;
        if (options.IsWeaponFireBuzzEnabled == enabled)
            return;

        options.IsWeaponFireBuzzEnabled = enabled;
        this.ScreenManager.BassShakerManager
            ?.SetWeaponFireBuzzEnabled(enabled);
        MarkSettingsChanged();
    }

    /// <summary>
    /// Reads both channels' minimums and maximums as pairs and lets the band policy compute the new
    /// minimum pair. The left flag is inverted because the policy takes a right-side flag, and the
    /// channel count is passed as well. Both channel minimums are then written back from the
    /// returned pair.
    /// </summary>
    private void SetFrequencyMinimum(bool left, float value)
    {
        var options = this.ScreenManager.Options.BassShaker;
        var minimums = new BassShakerFrequencyPair(
            options.LeftMinFrequency,
            options.RightMinFrequency);
        var maximums = new BassShakerFrequencyPair(
            options.LeftMaxFrequency,
            options.RightMaxFrequency);
        var edited = BassShakerFrequencyBandPolicy.ApplyMinimumEdit(
            minimums,
            maximums,
            !left,
            options.Channels,
            value);
        // An unchanged pair means no write and no dirty flag, so slider moves that the policy maps
        // back to the same values do not force a save.
        if (minimums == edited)
            return;
        options.LeftMinFrequency = edited.Left;
        options.RightMinFrequency = edited.Right;
        MarkSettingsChanged();
    }

    /// <summary>
    /// Same flow as SetFrequencyMinimum, applied to the maximum pair through the policy's maximum
    /// edit.
    /// </summary>
    private void SetFrequencyMaximum(bool left, float value)
    {
        var options = this.ScreenManager.Options.BassShaker;
        var minimums = new BassShakerFrequencyPair(
            options.LeftMinFrequency,
            options.RightMinFrequency);
        var maximums = new BassShakerFrequencyPair(
            options.LeftMaxFrequency,
            options.RightMaxFrequency);
        var edited = BassShakerFrequencyBandPolicy.ApplyMaximumEdit(
            minimums,
            maximums,
            !left,
            options.Channels,
            value);
        // Unchanged maximums leave the options and the dirty flag untouched.
        if (maximums == edited)
            return;
        options.LeftMaxFrequency = edited.Left;
        options.RightMaxFrequency = edited.Right;
        MarkSettingsChanged();
    }

    /// <summary>
    /// Pushes the balance to the running manager immediately as well as into the options. The exact
    /// float comparison skips repeated identical values.
    /// </summary>
    private void SetStereoBalance(float value)
    {
        var options = this.ScreenManager.Options.BassShaker;
        if (options.StereoBalance == value)
            return;
        options.StereoBalance = value;
        this.ScreenManager.BassShakerManager?.SetStereoBalance(value);
        MarkSettingsChanged();
    }

    private void SetUpdateInterval(float value)
    {
        // Rounds half away from zero before comparing, so 25.5 becomes 26, and fractional slider
        // values that round to the stored millisecond count are ignored.
        int updateIntervalMs = (int)Math.Round(
            value,
            MidpointRounding.AwayFromZero);
        var options = this.ScreenManager.Options.BassShaker;
        if (options.UpdateIntervalMs == updateIntervalMs)
            return;

        options.UpdateIntervalMs = updateIntervalMs;
        try
        {
            var manager = this.ScreenManager.BassShakerManager;
            // Remapping is restarted only when it is already running, by switching it off and on
            // again so that it starts again with the stored interval.
            if (manager?.IsBassRemappingEnabled == true)
            {
                manager.SetBassRemappingEnabled(false);
                manager.SetBassRemappingEnabled(true);
            }
        }
        catch (Exception exception)
        {
            // The option is still the desired authority; the native update
            // interval is applied when the remapper is started. Do not allow a
            // device command failure to discard a valid slider change.
            Trace.TraceWarning(
                $"Unable to apply the Bass Shaker update interval: {exception.Message}");
            Trace.TraceInformation(exception.ToString());
        }
        MarkSettingsChanged();
    }

    private void SetSampleRate(string value)
    {
        // Choice strings carry a " Hz" suffix, matched without regard to case: "48000 Hz" becomes
        // "48000" before parsing. Null or unparseable input leaves the option and the dirty flag
        // unchanged.
        string sampleRateValue = value?.Replace(
            " Hz",
            string.Empty,
            StringComparison.OrdinalIgnoreCase);
        if (!int.TryParse(
            sampleRateValue,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int sampleRate))
        {
            return;
        }

        // Only the stored sample rate changes here, and it is persisted on exit like the other
        // options.
        var options = this.ScreenManager.Options.BassShaker;
        if (options.SampleRate == sampleRate)
            return;

        options.SampleRate = sampleRate;
        MarkSettingsChanged();
    }

    /// <summary>
    /// The order sets the cycle: activating the row while it shows Mono selects Stereo, and vice
    /// versa.
    /// </summary>
    private IReadOnlyList<string> GetChannelChoices()
    {
        return new[] { "Mono", "Stereo" };
    }

    private void SetChannels(string value)
    {
        // Any value other than "Stereo", compared without regard to case, is treated as mono.
        int channels =
            string.Equals(value, "Stereo", StringComparison.OrdinalIgnoreCase)
                ? 2
                : 1;
        var options = this.ScreenManager.Options.BassShaker;
        if (options.Channels == channels)
            return;
        options.Channels = channels;
        MarkSettingsChanged();

        // Stereo rows contribute visible controls immediately, so repaginate
        // before the next paint instead of waiting for screen re-entry.
        scene?.UpdateChannelMode();
    }

    /// <summary>
    /// Any stored value other than 1 counts as stereo, matching the Mono or Stereo text shown in
    /// the Channels row, so layout and display agree on unusual stored values.
    /// </summary>
    private int GetConfiguredChannelCount()
    {
        return this.ScreenManager.Options.BassShaker.Channels == 1
            ? 1
            : 2;
    }

    /// <summary>
    /// The text must match an entry of SampleRateChoices, ignoring case, or activating the row
    /// starts the cycle from the first entry. Invariant culture keeps the digits free of group
    /// separators.
    /// </summary>
    private string GetSampleRateValue()
    {
        return this.ScreenManager.Options.BassShaker.SampleRate.ToString(
            CultureInfo.InvariantCulture) + " Hz";
    }

    /// <summary>
    /// Shows the friendly name of the stored endpoint when it can be resolved, otherwise the raw
    /// stored ID, and the default label when nothing is stored.
    /// </summary>
    private string GetBassShakerDeviceValue()
    {
        string endpointId =
            this.ScreenManager.Options.BassShaker.DeviceID;
        if (string.IsNullOrWhiteSpace(endpointId))
            return DefaultDeviceName;

        try
        {
            // The lookup is by ID only. A missing audio device manager or an unresolved endpoint
            // falls back to showing the stored ID.
            return this.ScreenManager.AudioDeviceManager
                ?.GetMMDeviceByIdOrName(endpointId, null)?.FriendlyName ??
                endpointId;
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                $"Unable to resolve the Bass Shaker device: {exception.Message}");
            Trace.TraceInformation(exception.ToString());

            // Preserve an offline endpoint instead of implying that the system
            // default has been selected.
            return endpointId;
        }
    }

    /// <summary>
    /// The early exit compares the chosen name with the displayed value, ignoring case, so picking
    /// the device already in use neither restarts the manager nor marks the settings dirty.
    /// </summary>
    private void SetBassShakerDevice(string name)
    {
        if (string.Equals(
            name,
            GetBassShakerDeviceValue(),
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The friendly name is translated back to an endpoint ID by scanning active playback
        // endpoints; the first match ignoring case wins, which is why RefreshDeviceChoices lists
        // each name only once.
        string endpointId = null;
        if (!string.Equals(
            name,
            DefaultDeviceName,
            StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                endpointId = enumerator
                    .EnumerateAudioEndPoints(
                        NAudio.CoreAudioApi.DataFlow.Render,
                        NAudio.CoreAudioApi.DeviceState.Active)
                    .FirstOrDefault(device => string.Equals(
                        device.FriendlyName,
                        name,
                        StringComparison.OrdinalIgnoreCase))?.ID;
            }
            catch (Exception exception)
            {
                Trace.TraceWarning(
                    $"Unable to select the Bass Shaker device: {exception.Message}");
                Trace.TraceInformation(exception.ToString());
            }
        }

        var options = this.ScreenManager.Options.BassShaker;
        var bassShakerManager = this.ScreenManager.BassShakerManager;
        // The manager is stopped before the stored ID changes and started after SetDeviceById, so
        // the output reopens on the newly chosen endpoint.
        bassShakerManager?.Stop();

        options.DeviceID = endpointId;
        bassShakerManager?.SetDeviceById(endpointId);
        if (bassShakerManager != null)
            bassShakerManager.Start();

        MarkSettingsChanged();
        // Rebuilding the lists keeps the new selection present even if its endpoint is currently
        // offline.
        RefreshDeviceChoices();
    }

    /// <summary>
    /// Resolution order: the collector's live device, then the stored option, then the cached
    /// endpoint list, then a name lookup through the audio device manager, and finally the raw ID
    /// itself.
    /// </summary>
    private string GetListenDeviceValue()
    {
        string deviceId =
            this.ScreenManager.FastFourierCollector?.CurrentDevice;
        if (string.IsNullOrWhiteSpace(deviceId))
            deviceId = this.ScreenManager.Options.AudioDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId))
            return DefaultDeviceName;

        string directDeviceName = listenDeviceEndpoints
            .Where(endpoint => string.Equals(
                endpoint.ID,
                deviceId,
                StringComparison.OrdinalIgnoreCase))
            .Select(endpoint => endpoint.Name)
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(directDeviceName))
            return directDeviceName;

        try
        {
            // Preserve missing capture endpoints and stored GUIDs instead of
            // silently showing an ambiguous fallback.
            return this.ScreenManager.AudioDeviceManager
                ?.GetMMDeviceByIdOrName(deviceId, null)?.FriendlyName ??
                deviceId;
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                $"Unable to resolve the remapper listen device: {exception.Message}");
            Trace.TraceInformation(exception.ToString());
            return deviceId;
        }
    }

    /// <summary>
    /// Maps a displayed name to a capture endpoint ID. The cached endpoints are tried first, then
    /// the audio device manager by name. The default entry, or a name that resolves to nothing,
    /// leaves the ID null.
    /// </summary>
    private void SetListenDevice(string name)
    {
        string endpointId = null;
        if (!string.Equals(
            name,
            DefaultDeviceName,
            StringComparison.OrdinalIgnoreCase))
        {
            // The displayed choices come from this FFT collector. Match its
            // captured endpoint first, then fall back to AudioDeviceManager.
            endpointId = listenDeviceEndpoints
                .Where(endpoint => string.Equals(
                    endpoint.Name,
                    name,
                    StringComparison.OrdinalIgnoreCase))
                .Select(endpoint => endpoint.ID)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(endpointId))
            {
                try
                {
                    endpointId = this.ScreenManager.AudioDeviceManager
                        ?.GetMMDeviceByIdOrName(null, name)?.ID;
                }
                catch (Exception exception)
                {
                    Trace.TraceWarning(
                        $"Unable to select the remapper listen device: {exception.Message}");
                    Trace.TraceInformation(exception.ToString());
                }
            }
        }

        // The options store the default as an empty string, while the collector receives null for
        // the same choice.
        string delegatedDeviceId = endpointId ?? string.Empty;
        string currentDeviceId =
            this.ScreenManager.FastFourierCollector?.CurrentDevice ?? string.Empty;
        // Returns early only when both the stored option and the live collector already point at
        // the requested device. If either one differs, both are rewritten and the settings are
        // marked dirty.
        if (string.Equals(
                delegatedDeviceId,
                this.ScreenManager.Options.AudioDeviceId ?? string.Empty,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                delegatedDeviceId,
                currentDeviceId,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        this.ScreenManager.Options.AudioDeviceId = delegatedDeviceId;
        if (this.ScreenManager.FastFourierCollector != null)
            this.ScreenManager.FastFourierCollector.CurrentDevice = endpointId;

        MarkSettingsChanged();
    }

    /// <summary>
    /// Rebuilds both choice lists from live enumeration. Enumeration failures are logged and leave
    /// the default entry plus the configured device, so each row can still show and cycle its
    /// current value.
    /// </summary>
    private void RefreshDeviceChoices()
    {
        var bassShakerDevices = new List<string> { DefaultDeviceName };
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(
                         NAudio.CoreAudioApi.DataFlow.Render,
                         NAudio.CoreAudioApi.DeviceState.Active))
            {
                // Friendly names are de-duplicated ignoring case, because SetBassShakerDevice maps
                // a name back to the first endpoint that carries it.
                string productName = device.FriendlyName;
                if (!string.IsNullOrWhiteSpace(productName) &&
                    !bassShakerDevices.Contains(
                        productName,
                        StringComparer.OrdinalIgnoreCase))
                {
                    bassShakerDevices.Add(productName);
                }
            }
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                $"Unable to enumerate Bass Shaker devices: {exception.Message}");
            Trace.TraceInformation(exception.ToString());
        }

        // Preserve a valid stored device even if the playback endpoint is
        // unplugged when this page is entered.
        string configuredBassShakerDevice =
            GetBassShakerDeviceValue();
        if (!bassShakerDevices.Contains(
            configuredBassShakerDevice,
            StringComparer.OrdinalIgnoreCase))
        {
            bassShakerDevices.Add(configuredBassShakerDevice);
        }

        bassShakerDeviceChoices = bassShakerDevices.ToArray();

        try
        {
            // Endpoints that share a name are reduced to the first of each group, then sorted by
            // name ignoring case. A missing collector yields an empty array instead of null.
            listenDeviceEndpoints = this.ScreenManager.FastFourierCollector
                ?.GetAudioEndpoints()
                .GroupBy(
                    endpoint => endpoint.Item2,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(
                    endpoint => endpoint.Item2,
                    StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? Array.Empty<(string ID, string Name)>();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                $"Unable to enumerate remapper listen devices: {exception.Message}");
            Trace.TraceInformation(exception.ToString());
            listenDeviceEndpoints = Array.Empty<(string, string)>();
        }

        // The default entry comes first, then the endpoint names in sorted order, and finally the
        // configured device if it is not among them.
        var listenDevices = new List<string> { DefaultDeviceName };
        listenDevices.AddRange(listenDeviceEndpoints.Select(
            endpoint => endpoint.Name));

        // A stored ID missing from the live capture list is still a concrete
        // route and must be visible/cycleable.
        string configuredListenDevice = GetListenDeviceValue();
        if (!listenDevices.Contains(
            configuredListenDevice,
            StringComparer.OrdinalIgnoreCase))
        {
            listenDevices.Add(configuredListenDevice);
        }
        listenDeviceChoices = listenDevices.ToArray();
    }

    /// <summary>
    /// Used by sliders whose only effect is the stored value, with no immediate manager call. It
    /// writes and marks dirty only when the new value differs exactly from the current one.
    /// </summary>
    private void SetPersistentValue(
        float currentValue,
        float newValue,
        Action<float> setValue)
    {
        if (currentValue == newValue)
            return;

        setValue(newValue);
        MarkSettingsChanged();
    }

    /// <summary>
    /// Only raises the flag. Persistence waits for SaveSettingsOnExit, so slider drags never
    /// trigger repeated writes.
    /// </summary>
    private void MarkSettingsChanged()
    {
        hasSettingsChanged = true;
    }

    /// <summary>
    /// Runs from deactivation, StopScreen and Dispose. Because the flag is cleared, only the first
    /// of these calls after an edit writes anything.
    /// </summary>
    private void SaveSettingsOnExit()
    {
        if (!hasSettingsChanged)
            return;

        // Clear first so a failed save is not repeated on every further exit
        // path.
        hasSettingsChanged = false;
        // Save reports failure through its return value, which is only logged. The edited options
        // stay in memory.
        if (!this.ScreenManager.Options.Save())
            Trace.TraceWarning("Unable to save Bass Shaker settings.");
    }

    /// <summary>
    /// Switching tabs always starts at the first compact slice, then lays out the new page's rows
    /// and asks for a repaint.
    /// </summary>
    private void SelectPage(SettingsPage page)
    {
        selectedPage = page;
        selectedCompactPage = 0;
        scene?.UpdateLayout();
        this.Display.RequestRedraw();
    }

    /// <summary>
    /// Wraps in both directions, because adding pageCount - 1 modulo pageCount is a step back. With
    /// 4 slices, going back from 0 gives (0 + 3) % 4 = 3, and going forward from 3 gives 0.
    /// </summary>
    private void ChangeCompactPage(int direction)
    {
        int pageCount = GetCompactPageCount(
            selectedPage,
            GetConfiguredChannelCount());
        selectedCompactPage = (
            selectedCompactPage + (direction > 0 ? 1 : pageCount - 1)) %
            pageCount;
        scene?.UpdateLayout();
        this.Display.RequestRedraw();
    }

    /// <summary>
    /// Replaces this screen on the same display with the screen registered under that name.
    /// </summary>
    private void OpenTestEffects()
    {
        this.ScreenManager.SwitchScreen(
            this.Display,
            "BassShakerTestEffects");
    }

    /// <summary>
    /// Opens the shared routing menu on top of this screen.
    /// </summary>
    private void OpenWeaponRoutingEditor()
    {
        OpenEditorMenu(Menus.CommonMenu
            .CreateWeaponFireBuzzRoutingMenu(this.ScreenManager));
    }

    /// <summary>
    /// The preset menu edits the presets list held by the options and receives three callbacks: one
    /// to refresh the active menu, one to preview a preset, and one to stop the preview. The
    /// preview callbacks do nothing when no manager is installed.
    /// </summary>
    private void OpenWeaponPresetEditor()
    {
        var menu = Menus.CommonMenu
            .CreateWeaponFireBuzzPresetConfigurationMenu(
                "Configure Weapon Bass Effect Presets…",
                this.ScreenManager.Options.BassShaker
                    .WeaponFireBuzzPresets,
                () => this.Display.MenuScreen
                    ?.RefreshActiveMenu(),
                preset => this.ScreenManager.BassShakerManager
                    ?.PreviewWeaponFireEffect(preset),
                () => this.ScreenManager.BassShakerManager
                    ?.StopWeaponFireEffectPreview());
        OpenEditorMenu(menu);
    }

    /// <summary>
    /// Does nothing when the menu could not be built or the display has no menu screen. Otherwise
    /// it shows the menu layer and opens the menu at its first item.
    /// </summary>
    private void OpenEditorMenu(Menus.Menu menu)
    {
        if (menu == null || this.Display.MenuScreen == null)
            return;

        this.Display.IsShowMenu = true;
        this.Display.MenuScreen.SwitchMenu(menu, 0);
    }

    /// <summary>
    /// Tab order. It must match the SettingsPage enum order because the scene builds its row arrays
    /// in this order and indexes them by enum value.
    /// </summary>
    private static readonly SettingsPage[] PageOrder =
    {
        SettingsPage.Output,
        SettingsPage.Remapping,
        SettingsPage.Telemetry,
        SettingsPage.Weapons
    };

    /// <summary>
    /// Uses the same format as GetSampleRateValue, and SetSampleRate parses each entry after
    /// removing the suffix, so adding a rate needs only a new entry here.
    /// </summary>
    private static readonly string[] SampleRateChoices =
    {
        "20000 Hz",
        "44100 Hz",
        "48000 Hz"
    };

    /// <summary>
    /// Animation root for the controls and their static labels.
    /// </summary>
    private sealed class BassShakerSettingsScene
        : AnimationScene, ILayoutBoundsAware, ISettingsScene
    {
        /// <summary>
        /// Owner screen. The scene reads and writes its selectedPage and selectedCompactPage fields
        /// directly and calls its setters and navigation methods.
        /// </summary>
        private readonly BassShakerSettingsScreen owner;
        private readonly DisplayText titleText;
        private readonly AnimationButton[] pageButtons;
        private readonly AnimationButton previousPageButton;
        private readonly AnimationButton nextPageButton;
        private readonly AnimationButton testEffectsButton;
        /// <summary>
        /// Rows grouped per page in PageOrder order, built once in the constructor. Filtering by
        /// channel count and slicing happen at layout time.
        /// </summary>
        private readonly SettingsRow[][] pageRows;

        /// <summary>
        /// Tracks wheel ownership across pagination, device changes and
        /// delayed layout callbacks instead of relying solely on the shared
        /// display's last touched slider.
        /// </summary>
        private readonly BassShakerSliderWheelSelection<BassShakerSliderControl>
            wheelSelection = new();
        /// <summary>
        /// Assigned by the layout system through SetLayoutBounds. While width or height is zero,
        /// layout and drawing are skipped.
        /// </summary>
        private RectangleF bounds;
        /// <summary>
        /// Rows currently laid out and drawn, already filtered by channel count and, in compact
        /// mode, cut to the current slice. Drag and click handling use indexes into this array.
        /// </summary>
        private SettingsRow[] visibleRows = Array.Empty<SettingsRow>();
        /// <summary>
        /// Index in visibleRows of the slider being dragged, or -1 when no drag is active.
        /// </summary>
        private int draggingSlider = -1;

        public BassShakerSettingsScene(
            Display display,
            BassShakerSettingsScreen owner,
            SettingsRow[] rows)
            : base(display)
        {
            this.owner = owner;
            // Rows are grouped per page in PageOrder order. A row whose page is missing from
            // PageOrder would be dropped, but every row built by CreateSettingsRows uses one of
            // the four listed pages.
            pageRows = PageOrder.Select(
                page => rows.Where(row => row.Page == page).ToArray())
                .ToArray();

            // Initial width for the title and buttons. SetButtonBounds replaces the button widths
            // on every layout pass.
            float buttonWidth = Math.Max(
                120f,
                display.Width);
            titleText = display.CreateText(
                EliteFont.Orbitron,
                FontSize.Small,
                "BASS SHAKER SETTINGS",
                buttonWidth,
                float.MaxValue,
                SharpDX.DirectWrite.TextAlignment.Leading);
            pageButtons = PageOrder.Select(page =>
                CreateButton(display, GetPageLabel(page), buttonWidth))
                .ToArray();
            previousPageButton =
                CreateButton(display, "Previous", buttonWidth);
            nextPageButton = CreateButton(display, "Next", buttonWidth);
            testEffectsButton =
                CreateButton(display, "Test Effects", buttonWidth);
        }

        // The scene does not animate; input and device changes request a
        // redraw.
        public override bool RequiresContinuousRedraw => false;
        public override TimeSpan? RedrawInterval => null;

        /// <summary>
        /// Each new bounds triggers a full layout, so a resize repositions every control before the
        /// next draw.
        /// </summary>
        public void SetLayoutBounds(RectangleF value)
        {
            bounds = value;
            UpdateLayout();
        }

        /// <summary>
        /// Recomputes all geometry from the bounds and the owner's page state. It must run after
        /// any page, slice or channel change, because visibleRows is rebuilt only here.
        /// </summary>
        public void UpdateLayout()
        {
            if (bounds.Width <= 0f || bounds.Height <= 0f)
                return;

            // Content is inset 6 px on each side and 4 px from the top, the same offsets
            // RenderScene uses for the title.
            float left = bounds.Left + 6f;
            float top = bounds.Top + 4f;
            float width = Math.Max(0f, bounds.Width - 12f);
            float titleHeight = Math.Max(16f, titleText.Metrics.Height);
            float buttonTop = top + titleHeight + 3f;
            // Tab height is 7% of the area, kept between 18 and 24 px. A 272 px tall area gives
            // 19.04.
            float pageButtonHeight = Math.Clamp(
                bounds.Height * 0.07f,
                18f,
                24f);

            // Tabs share the width equally, and 2 px is trimmed from each to separate neighbours.
            float pageButtonWidth = width / pageButtons.Length;
            for (int i = 0; i < pageButtons.Length; i++)
            {
                SetButtonBounds(
                    pageButtons[i],
                    left + (i * pageButtonWidth),
                    buttonTop,
                    pageButtonWidth - 2f,
                    pageButtonHeight);
            }

            // The footer row sits 24 px above the bottom edge. The test button is right-aligned
            // and at most 116 px wide.
            float footerButtonTop = bounds.Bottom - 24f;
            float footerButtonWidth = Math.Min(116f, width);
            SetButtonBounds(
                testEffectsButton,
                bounds.Right - 6f - footerButtonWidth,
                footerButtonTop,
                footerButtonWidth,
                21f);

            // Indexing by the enum value relies on pageRows following the enum order.
            var rows = pageRows[(int)owner.selectedPage];
            int channelCount = owner.GetConfiguredChannelCount();
            // Labels are switched before filtering, so the left-band sliders read Mono in mono
            // mode.
            for (int i = 0; i < rows.Length; i++)
                rows[i].SetChannelCount(channelCount);
            visibleRows = rows
                .Where(row => row.IsVisibleForChannels(channelCount))
                .ToArray();
            int pageCount = GetCompactPageCount(
                owner.selectedPage,
                channelCount);
            // Keeps the slice valid after a channel change reduces the count: stereo Output slice
            // 3 becomes slice 2 in mono.
            owner.selectedCompactPage = Math.Clamp(
                owner.selectedCompactPage,
                0,
                pageCount - 1);

            // The rows area spans from 5 px below the tabs to 4 px above the footer.
            float rowsTop = buttonTop + pageButtonHeight + 5f;
            float rowsBottom = footerButtonTop - 4f;
            if (UsesCompactLayout(
                    this.Display.Width,
                    this.Display.Height))
            {
                // Start of the slice. Slice 3 of stereo Output starts at row 9, and min(3, 10 - 9)
                // leaves a single row.
                int firstRow = owner.selectedCompactPage *
                               CompactRowsPerPage;
                int rowCount = Math.Min(
                    CompactRowsPerPage,
                    visibleRows.Length - firstRow);
                visibleRows = rowCount > 0
                    ? visibleRows.Skip(firstRow).Take(rowCount).ToArray()
                    : Array.Empty<SettingsRow>();

                // The pagination buttons take at most 72 px or 28% of the width each, left-aligned
                // in the footer with a 4 px gap.
                float paginationButtonWidth = Math.Min(72f, width * 0.28f);
                SetButtonBounds(
                    previousPageButton,
                    left,
                    footerButtonTop,
                    paginationButtonWidth,
                    21f);
                SetButtonBounds(
                    nextPageButton,
                    left + paginationButtonWidth + 4f,
                    footerButtonTop,
                    paginationButtonWidth,
                    21f);

                LayoutCompactRows(new RectangleF(
                    left,
                    rowsTop,
                    width,
                    Math.Max(0f, rowsBottom - rowsTop)));
            }
            else
            {
                // In wide mode the pagination buttons are never drawn or hit-tested, because both
                // paths check for compact layout first.
                previousPageButton.MaxWidth = 0f;
                nextPageButton.MaxWidth = 0f;
                LayoutWideRows(new RectangleF(
                    left,
                    rowsTop,
                    width,
                    Math.Max(0f, rowsBottom - rowsTop)));
            }
        }

        /// <summary>
        /// Draws in a fixed order: title, tabs, visible rows, the pagination buttons when needed,
        /// then the test button. The incoming vector is returned unchanged.
        /// </summary>
        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            if (bounds.Width <= 0f || bounds.Height <= 0f)
                return vector;

            titleText.Draw(
                new Vector2(bounds.Left + 6f, bounds.Top + 4f),
                this.Display.GetBrush(EliteBrush.Yellow),
                SharpDX.Direct2D1.DrawTextOptions.None);

            for (int i = 0; i < pageButtons.Length; i++)
            {
                // The toggled state of each tab is recomputed every frame from the owner's
                // selected page, so no separate tab state has to be kept in sync.
                pageButtons[i].IsToggled =
                    owner.selectedPage == PageOrder[i];
                pageButtons[i].Draw();
            }

            foreach (var row in visibleRows)
                row.Draw();

            int visiblePageCount = GetCompactPageCount(
                owner.selectedPage,
                owner.GetConfiguredChannelCount());
            if (UsesCompactLayout(
                    this.Display.Width,
                    this.Display.Height) &&
                visiblePageCount > 1)
            {
                previousPageButton.Draw();
                nextPageButton.Draw();
            }
            testEffectsButton.Draw();
            return vector;
        }

        /// <summary>
        /// Hover pass: highlights tabs, footer buttons and value controls under the pointer. Only
        /// button hits set the return value; row highlights do not.
        /// </summary>
        public override bool HandleMouseMove(System.Drawing.Point location)
        {
            bool anyHit = false;
            UpdateButtonHighlights(
                pageButtons,
                location,
                ref anyHit);
            int visiblePageCount = GetCompactPageCount(
                owner.selectedPage,
                owner.GetConfiguredChannelCount());
            // Pagination highlights are allowed only when those buttons are actually drawn, so
            // invisible buttons never light up.
            bool compactLayout = UsesCompactLayout(
                                     this.Display.Width,
                                     this.Display.Height) &&
                                 visiblePageCount > 1;
            previousPageButton.IsHighlighted = compactLayout &&
                                               previousPageButton.IsHit(
                                                   location.X,
                                                   location.Y);
            nextPageButton.IsHighlighted = compactLayout &&
                                           nextPageButton.IsHit(
                                               location.X,
                                               location.Y);
            testEffectsButton.IsHighlighted =
                testEffectsButton.IsHit(location.X, location.Y);
            anyHit |= previousPageButton.IsHighlighted ||
                      nextPageButton.IsHighlighted ||
                      testEffectsButton.IsHighlighted;
            foreach (var row in visibleRows)
                row.UpdateHighlight(location);
            return anyHit;
        }

        /// <summary>
        /// Any press inside the bounds is claimed, even when it misses every slider. A hit slider
        /// starts a drag and jumps to the pressed position straight away.
        /// </summary>
        public bool BeginPointer(System.Drawing.Point location)
        {
            if (!bounds.Contains(location.X, location.Y))
                return false;

            draggingSlider = FindSlider(location.X, location.Y);
            if (draggingSlider >= 0)
            {
                // Start the wheel ownership when the control is grabbed, in
                // addition to drag-move and mouse-up. Otherwise a wheel event
                // arriving before the first movement event can still use an
                // earlier slider left behind by pagination.
                wheelSelection.Select(visibleRows[draggingSlider].SliderControl);
                SetSliderFromX(draggingSlider, location.X);
            }
            return true;
        }

        /// <summary>
        /// Continues only an active drag. Only the x position is mapped to a value, so the drag
        /// keeps working after the pointer leaves the slider vertically.
        /// </summary>
        public bool DragPointer(System.Drawing.Point location)
        {
            if (draggingSlider < 0)
                return false;

            SetSliderFromX(draggingSlider, location.X);
            return true;
        }

        /// <summary>
        /// The return value reports whether a drag was active. The drag index is cleared either
        /// way.
        /// </summary>
        public bool EndPointer(System.Drawing.Point location)
        {
            bool handled = draggingSlider >= 0;
            if (handled)
                SetSliderFromX(draggingSlider, location.X);
            draggingSlider = -1;
            return handled;
        }

        public bool HandleWheel(int delta)
        {
            // The wheel adjusts the slider last grabbed or clicked, provided
            // it is still visible, by its fixed wheel step.
            if (!wheelSelection.CanHandleWheel(
                    delta,
                    IsSliderVisible))
            {
                return false;
            }

            // The new value is computed from the current value, the wheel direction, the range and
            // the slider's own wheel step. The dirty flag is raised only when the value actually
            // moves.
            var slider = wheelSelection.SelectedControl;
            float wheelValue = BassShakerSliderControl.GetValueAfterWheel(
                slider.Value,
                delta,
                slider.Minimum,
                slider.Maximum,
                slider.WheelStep);
            if (wheelValue != slider.Value)
                owner.MarkSettingsChanged();
            slider.SetWheelValue(wheelValue);

            this.Display.RequestRedraw();
            return true;
        }

        /// <summary>
        /// Called by SetChannels so that the right-band rows appear or disappear and the slice
        /// count updates without leaving the screen.
        /// </summary>
        public void UpdateChannelMode()
        {
            UpdateLayout();
            this.Display.RequestRedraw();
        }

        /// <summary>
        /// Checks in priority order: tabs, the test button, pagination (compact layout with more
        /// than one slice only), then the sliders and value controls of the visible rows. A miss
        /// inside the bounds is still reported as handled.
        /// </summary>
        public bool HandleClick(int x, int y)
        {
            for (int i = 0; i < pageButtons.Length; i++)
            {
                if (!pageButtons[i].IsHit(x, y))
                    continue;

                owner.SelectPage(PageOrder[i]);
                return true;
            }

            if (testEffectsButton.IsHit(x, y))
            {
                owner.OpenTestEffects();
                return true;
            }

            int visiblePageCount = GetCompactPageCount(
                owner.selectedPage,
                owner.GetConfiguredChannelCount());
            if (UsesCompactLayout(
                    this.Display.Width,
                    this.Display.Height) &&
                visiblePageCount > 1)
            {
                if (previousPageButton.IsHit(x, y))
                {
                    owner.ChangeCompactPage(-1);
                    return true;
                }
                if (nextPageButton.IsHit(x, y))
                {
                    owner.ChangeCompactPage(1);
                    return true;
                }
            }

            for (int i = 0; i < visibleRows.Length; i++)
            {
                var row = visibleRows[i];
                // Clicking a slider also makes it the wheel target, then sets its value from the
                // click's x position.
                if (row.SliderControl?.IsHit(x, y) == true)
                {
                    wheelSelection.Select(row.SliderControl);
                    SetSliderFromX(i, x);
                    return true;
                }
                if (row.ValueControl?.IsHit(x, y) == true)
                {
                    // Activation toggles the checkbox, cycles to the next choice or runs the row's
                    // action, depending on the control kind.
                    row.ValueControl.Activate();
                    this.Display.RequestRedraw();
                    return true;
                }
            }

            return bounds.Contains(x, y);
        }

        /// <summary>
        /// Disposes the rows of every page, not only the visible ones, because each row owns its
        /// own control and text resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                titleText.Dispose();
                DisposeButtons(pageButtons);
                previousPageButton.Dispose();
                nextPageButton.Dispose();
                testEffectsButton.Dispose();
                foreach (var page in pageRows)
                {
                    foreach (var row in page)
                        row.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Single-column layout for the current slice, except on the weapons page, which uses the
        /// two-row arrangement.
        /// </summary>
        private void LayoutCompactRows(RectangleF area)
        {
            if (UsesWeaponActionsOnSecondRow(
                owner.selectedPage,
                visibleRows.Length))
            {
                LayoutWeaponRows(area, CompactSettingsRowHeight);
                return;
            }

            int rows = visibleRows.Length;
            float rowGap = GetSettingsRowGap(
                area.Height,
                rows,
                SettingsRowGap);
            float rowHeight = GetFittedSettingsRowHeight(
                area.Height,
                rows,
                CompactSettingsRowHeight,
                rowGap);
            for (int i = 0; i < visibleRows.Length; i++)
            {
                // Row tops step by the row height plus the gap: with 52 px rows and an 8 px gap
                // the tops are at 0, 60 and 120.
                visibleRows[i].SetBounds(new RectangleF(
                    area.Left,
                    area.Top + (i * (rowHeight + rowGap)),
                    area.Width,
                    rowHeight));
            }
        }

        /// <summary>
        /// Two-column layout of all visible rows, except on the weapons page, which uses the
        /// two-row arrangement.
        /// </summary>
        private void LayoutWideRows(RectangleF area)
        {
            if (UsesWeaponActionsOnSecondRow(
                owner.selectedPage,
                visibleRows.Length))
            {
                LayoutWeaponRows(area, WideSettingsRowHeight);
                return;
            }

            // Rows fill the left column first, and an odd count puts the extra row on the left.
            // Telemetry's five rows give three on the left and two on the right.
            int leftRows = (visibleRows.Length + 1) / 2;
            int rightRows = visibleRows.Length - leftRows;
            float columnGap = WeaponActionColumnGap;
            float columnWidth = Math.Max(0f, (area.Width - columnGap) / 2f);
            // Height fitting uses the taller column, so both columns share one row height and
            // their rows line up.
            int tallestColumn = Math.Max(leftRows, rightRows);
            float rowGap = GetSettingsRowGap(
                area.Height,
                tallestColumn,
                SettingsRowGap);
            float rowHeight = GetFittedSettingsRowHeight(
                area.Height,
                tallestColumn,
                WideSettingsRowHeight,
                rowGap);
            for (int i = 0; i < visibleRows.Length; i++)
            {
                bool rightColumn = i >= leftRows;
                int rowIndex = rightColumn ? i - leftRows : i;
                float left = area.Left + (rightColumn
                    ? columnWidth + columnGap
                    : 0f);
                visibleRows[i].SetBounds(new RectangleF(
                    left,
                    area.Top + (
                        rowIndex * (rowHeight + rowGap)),
                    columnWidth,
                    rowHeight));
            }
        }

        /// <summary>
        /// Relies on exactly three visible rows, which UsesWeaponActionsOnSecondRow checks before
        /// this is called.
        /// </summary>
        private void LayoutWeaponRows(RectangleF area, float preferredRowHeight)
        {
            var rowBounds = GetWeaponPanelRowBounds(
                area,
                preferredRowHeight,
                SettingsRowGap,
                WeaponActionColumnGap);
            for (int i = 0; i < visibleRows.Length; i++)
                visibleRows[i].SetBounds(rowBounds[i]);
        }

        /// <summary>
        /// The unsigned cast folds negative and too-large indexes into a single check: -1 becomes
        /// 4294967295, which is never below the length.
        /// </summary>
        private void SetSliderFromX(int index, int x)
        {
            if ((uint)index >= (uint)visibleRows.Length ||
                visibleRows[index].SliderControl == null)
            {
                return;
            }

            var slider = visibleRows[index].SliderControl;
            float sliderValue = slider.ValueFromX(x);
            // The dirty flag is raised only when the value mapped from x differs from the slider's
            // current value.
            if (sliderValue != slider.Value)
                owner.MarkSettingsChanged();
            slider.SetValue(sliderValue);

            this.Display.RequestRedraw();
        }

        /// <summary>
        /// Returns the index of the first visible slider under the point, or -1, in the same index
        /// space as visibleRows.
        /// </summary>
        private int FindSlider(int x, int y)
        {
            for (int i = 0; i < visibleRows.Length; i++)
            {
                if (visibleRows[i].SliderControl?.IsHit(x, y) == true)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Compares by reference, so a slider on another page or slice, or hidden in mono, cannot
        /// receive wheel input.
        /// </summary>
        private bool IsSliderVisible(
            BassShakerSliderControl slider)
        {
            for (int i = 0; i < visibleRows.Length; i++)
            {
                if (ReferenceEquals(
                    visibleRows[i].SliderControl,
                    slider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Buttons start 22 px tall. Layout later sets their width, height and position.
        /// </summary>
        private static AnimationButton CreateButton(
            Display display,
            string label,
            float width)
        {
            return new AnimationButton(
                display,
                label,
                EliteFont.EuroCaps,
                FontSize.Small,
                width)
            {
                Height = 22f
            };
        }

        /// <summary>
        /// Enforces minimum sizes of 40 px width and 14 px height, so a 20 px width request still
        /// yields a 40 px button.
        /// </summary>
        private static void SetButtonBounds(
            AnimationButton button,
            float x,
            float y,
            float width,
            float height)
        {
            button.MaxWidth = Math.Max(40f, width);
            button.Height = Math.Max(14f, height);
            button.Position = new Vector2(x, y);
        }

        /// <summary>
        /// anyHit is only ever set, never cleared, so a caller can combine several button groups
        /// into one result.
        /// </summary>
        private static void UpdateButtonHighlights(
            AnimationButton[] buttons,
            System.Drawing.Point location,
            ref bool anyHit)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].IsHighlighted =
                    buttons[i].IsHit(location.X, location.Y);
                anyHit |= buttons[i].IsHighlighted;
            }
        }

        private static void DisposeButtons(AnimationButton[] buttons)
        {
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].Dispose();
        }
    }

    /// <summary>
    /// A settings page row holding either a slider or a value control.
    /// </summary>
    private sealed class SettingsRow : IDisposable
    {
        /// <summary>
        /// Marks the two right-band sliders, which IsVisibleForChannels hides in mono.
        /// </summary>
        private readonly bool isRightFrequencyBand;
        private readonly string label;
        /// <summary>
        /// Alternative label used in mono; null for rows whose label never changes.
        /// </summary>
        private readonly string monoLabel;

        /// <summary>
        /// Slider row. Each row holds exactly one control, and SetBounds and Draw use the slider
        /// when it is present and the value control otherwise.
        /// </summary>
        private SettingsRow(
            SettingsPage page,
            BassShakerSliderControl slider,
            string label = null,
            string monoLabel = null,
            bool isRightFrequencyBand = false)
        {
            Page = page;
            SliderControl = slider;
            this.label = label;
            this.monoLabel = monoLabel;
            this.isRightFrequencyBand = isRightFrequencyBand;
        }

        /// <summary>
        /// Value row for a toggle, a choice or an action. Its slider-only fields keep their
        /// defaults, so it is always visible and ignores channel changes.
        /// </summary>
        private SettingsRow(
            SettingsPage page,
            SettingsValueControl valueControl)
        {
            Page = page;
            ValueControl = valueControl;
        }

        public SettingsPage Page { get; }
        public BassShakerSliderControl SliderControl { get; }
        public SettingsValueControl ValueControl { get; }

        /// <summary>
        /// Right-band rows appear only when the channel count is not 1.
        /// </summary>
        public bool IsVisibleForChannels(int channelCount)
        {
            return !isRightFrequencyBand ||
                   channelCount != 1;
        }

        /// <summary>
        /// Wraps a slider control. The default wheel step of 0.05 applies to rows that pass none,
        /// such as the SRV sliders.
        /// </summary>
        public static SettingsRow Slider(
            Display display,
            SettingsPage page,
            string label,
            float minimum,
            float maximum,
            float step,
            Func<float> getValue,
            Action<float> setValue,
            string valueFormat = "0.00",
            string monoLabel = null,
            bool isRightFrequencyBand = false,
            float wheelStep = 0.05f)
        {
            return new SettingsRow(
                page,
                new BassShakerSliderControl(
                    display,
                    label,
                    minimum,
                    maximum,
                    step,
                    getValue,
                    setValue,
                    valueFormat,
                    wheelStep),
                label,
                monoLabel,
                isRightFrequencyBand);
        }

        public static SettingsRow Toggle(
            Display display,
            SettingsPage page,
            string label,
            Func<bool> getValue,
            Action<bool> setValue)
        {
            return new SettingsRow(
                page,
                SettingsValueControl.Toggle(display, label, getValue, setValue));
        }

        public static SettingsRow Choice(
            Display display,
            SettingsPage page,
            string label,
            Func<string> getValue,
            Func<IReadOnlyList<string>> getChoices,
            Action<string> setValue)
        {
            return new SettingsRow(
                page,
                SettingsValueControl.Choice(
                    display,
                    label,
                    getValue,
                    getChoices,
                    setValue));
        }

        public static SettingsRow Action(
            Display display,
            SettingsPage page,
            string label,
            Action action)
        {
            return new SettingsRow(
                page,
                SettingsValueControl.Action(display, label, action));
        }

        public void SetBounds(RectangleF value)
        {
            if (SliderControl != null)
            {
                SliderControl.SetBounds(value);
                return;
            }

            ValueControl.SetBounds(value);
        }

        /// <summary>
        /// Only rows with a mono label, which are all sliders, change their label; every other row
        /// ignores the call.
        /// </summary>
        public void SetChannelCount(int channelCount)
        {
            if (monoLabel != null)
            {
                SliderControl.SetLabel(channelCount == 1 ? monoLabel : label);
            }
        }

        public void Draw()
        {
            if (SliderControl != null)
            {
                SliderControl.Draw();
                return;
            }

            ValueControl.Draw();
        }

        /// <summary>
        /// Slider rows keep no hover state here; only value controls track the pointer.
        /// </summary>
        public void UpdateHighlight(System.Drawing.Point location)
        {
            ValueControl?.UpdateHighlight(location);
        }

        public void Dispose()
        {
            SliderControl?.Dispose();
            ValueControl?.Dispose();
        }
    }

    /// <summary>
    /// Draws a menu-style checkbox, a choice button that cycles through its
    /// values, or an action button.
    /// </summary>
    private sealed class SettingsValueControl : IDisposable
    {
        private readonly Display display;
        private readonly string label;
        private readonly Func<bool> getToggle;
        private readonly Action<bool> setToggle;
        private readonly Func<string> getValue;
        private readonly Func<IReadOnlyList<string>> getChoices;
        private readonly Action<string> setChoice;
        private readonly Action action;
        /// <summary>
        /// Separates an action button from a plain value button, since both take the final branch
        /// in Draw and Activate.
        /// </summary>
        private readonly bool isAction;
        /// <summary>
        /// Text layouts are cached together with the inputs they were built from and rebuilt only
        /// when those inputs change.
        /// </summary>
        private DisplayText labelText;
        private DisplayText valueText;
        private DisplayText choiceValueText;
        private string lastValueText;
        private string lastChoiceValueText;
        private float lastLabelWidth;
        private float lastValueWidth;
        private float lastChoiceValueWidth;
        /// <summary>
        /// rowBounds is the whole row used for drawing. buttonBounds is the clickable and
        /// highlighted area, which for toggles is the whole row.
        /// </summary>
        private RectangleF rowBounds;
        private RectangleF buttonBounds;
        private bool isHighlighted;

        /// <summary>
        /// The control kind is inferred from which delegates are set: a toggle getter wins, then a
        /// choice list, otherwise a value or action button.
        /// </summary>
        private SettingsValueControl(
            Display display,
            string label,
            Func<bool> getToggle = null,
            Action<bool> setToggle = null,
            Func<string> getValue = null,
            Func<IReadOnlyList<string>> getChoices = null,
            Action<string> setChoice = null,
            Action action = null,
            bool isAction = false)
        {
            this.display = display;
            this.label = label;
            this.getToggle = getToggle;
            this.setToggle = setToggle;
            this.getValue = getValue;
            this.getChoices = getChoices;
            this.setChoice = setChoice;
            this.action = action;
            this.isAction = isAction;
        }

        public static SettingsValueControl Toggle(
            Display display,
            string label,
            Func<bool> getValue,
            Action<bool> setValue)
        {
            return new SettingsValueControl(
                display,
                label,
                getValue,
                setValue);
        }

        public static SettingsValueControl Choice(
            Display display,
            string label,
            Func<string> getValue,
            Func<IReadOnlyList<string>> getChoices,
            Action<string> setValue)
        {
            return new SettingsValueControl(
                display,
                label,
                getValue: getValue,
                getChoices: getChoices,
                setChoice: setValue);
        }

        /// <summary>
        /// The getter returns "Open", but Draw replaces the text with "Open &gt;" for action
        /// buttons.
        /// </summary>
        public static SettingsValueControl Action(
            Display display,
            string label,
            Action action)
        {
            return new SettingsValueControl(
                display,
                label,
                getValue: () => "Open",
                action: action,
                isAction: true);
        }

        public bool IsHit(int x, int y)
        {
            return buttonBounds.Contains(x, y);
        }

        /// <summary>
        /// Computes the clickable area for the control kind and rebuilds the label layout for the
        /// width left to it.
        /// </summary>
        public void SetBounds(RectangleF bounds)
        {
            rowBounds = bounds;
            if (getToggle != null)
            {
                // The toggle intentionally owns its complete row, including the
                // checkbox.
                buttonBounds = bounds;
                // The checkbox column width is computed the same way in DrawToggle, so the label
                // width here and the label offset there stay consistent.
                var menuDisplay = display.MenuCommandDisplay;
                float checkboxWidth = menuDisplay.CheckboxSize.Width *
                                      menuDisplay.CheckboxWidthMultiplier +
                                      menuDisplay.CheckboxWidthAddition;
                // The label gets the row width minus the checkbox column and 12 px, and at least 1
                // px.
                EnsureLabelText(Math.Max(
                    1f,
                    bounds.Width - checkboxWidth - 12f));
            }
            else if (getChoices != null)
            {
                EnsureLabelText(Math.Max(1f, bounds.Width));
                // Choice rows stack a label band over a button. At 52 px tall: label band min(16,
                // 17.7) = 16, gap 3, button min(22, 33) = 22, starting 19 px below the row top.
                float labelMaximumHeight = Math.Min(
                    16f,
                    Math.Max(0f, bounds.Height * 0.34f));
                float labelAndButtonGap = Math.Min(
                    3f,
                    Math.Max(0f, bounds.Height - labelMaximumHeight));
                float buttonHeight = Math.Max(
                    0f,
                    Math.Min(
                        22f,
                        bounds.Height - labelMaximumHeight - labelAndButtonGap));
                buttonBounds = new RectangleF(
                    bounds.Left,
                    bounds.Top + labelMaximumHeight + labelAndButtonGap,
                    bounds.Width,
                    buttonHeight);
            }
            else
            {
                // Keep the non-slider value on the row's right side instead of letting a long
                // label push its control outside the room available on small panels.
                float preferredWidth = Math.Clamp(
                    bounds.Width * 0.54f,
                    80f,
                    220f);
                // A 300 px row gives a preferred 162 px, under the 186 px cap. A 100 px row gives
                // a preferred 80 px, but the 62% cap wins at 62 px.
                float width = Math.Min(
                    preferredWidth,
                    Math.Max(0f, bounds.Width * 0.62f));
                // Button height is min(25, row height - 2), at least 14, centered vertically: a 56
                // px row gives a 25 px button 15.5 px below the top.
                buttonBounds = new RectangleF(
                    bounds.Right - width,
                    bounds.Top + Math.Max(
                        1f,
                        (bounds.Height - Math.Min(25f, bounds.Height - 2f)) /
                        2f),
                    width,
                    Math.Max(
                        14f,
                        Math.Min(25f, bounds.Height - 2f)));
                // The label fills the space left of the button minus 8 px, with at least 28 px so
                // the label layout never gets a zero width.
                EnsureLabelText(Math.Max(28f, buttonBounds.Left - bounds.Left - 8f));
            }
        }

        /// <summary>
        /// Rows that have not been laid out are skipped, and the draw is delegated by control kind.
        /// </summary>
        public void Draw()
        {
            if (rowBounds.Width <= 0f || rowBounds.Height <= 0f)
                return;

            if (getToggle != null)
            {
                DrawToggle();
                return;
            }
            if (getChoices != null)
            {
                DrawChoice();
                return;
            }

            float labelY = rowBounds.Top +
                           Math.Max(0f, (rowBounds.Height - labelText.Metrics.Height) / 2f);
            labelText.Draw(
                new Vector2(rowBounds.Left, labelY),
                display.GetBrush(EliteBrush.Orange),
                SharpDX.Direct2D1.DrawTextOptions.None);

            display.RenderTarget.FillRectangle(
                buttonBounds,
                display.GetBrush(isHighlighted
                    ? EliteBrush.Orange
                    : EliteBrush.DarkOrange));
            display.RenderTarget.DrawRectangle(
                buttonBounds,
                display.GetBrush(EliteBrush.LightBlue),
                1);

            // The value is read again on every draw, so option changes made anywhere appear on the
            // next repaint.
            string valueText = getValue?.Invoke() ?? string.Empty;
            if (isAction)
                valueText = "Open >";
            EnsureValueText(
                valueText,
                Math.Max(24f, buttonBounds.Width - 10f));
            float valueY = buttonBounds.Top +
                           Math.Max(0f, (buttonBounds.Height - this.valueText.Metrics.Height) / 2f);
            this.valueText.Draw(
                new Vector2(buttonBounds.Left + 5f, valueY),
                display.GetBrush(EliteBrush.LightBlue),
                SharpDX.Direct2D1.DrawTextOptions.None);
        }

        /// <summary>
        /// A toggle inverts its getter's value, a choice advances to the next entry, and anything
        /// else runs its action.
        /// </summary>
        public void Activate()
        {
            if (getToggle != null)
            {
                setToggle?.Invoke(!getToggle());
                return;
            }

            if (getChoices != null)
            {
                var choices = getChoices();
                if (choices == null || choices.Count == 0)
                    return;

                string value = getValue?.Invoke();
                int index = -1;
                // Finds the current value, ignoring case. If it is not listed, index stays -1 and
                // (-1 + 1) % count selects the first choice; from the last entry the modulo wraps
                // to the first.
                for (int i = 0; i < choices.Count; i++)
                {
                    if (string.Equals(
                        choices[i],
                        value,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }

                setChoice?.Invoke(choices[(index + 1) % choices.Count]);
                return;
            }

            action?.Invoke();
        }

        public void UpdateHighlight(System.Drawing.Point location)
        {
            isHighlighted = buttonBounds.Contains(location.X, location.Y);
        }

        /// <summary>
        /// Fields are nulled after disposal, so a second Dispose is harmless and the Ensure methods
        /// rebuild the text if the control is drawn again.
        /// </summary>
        public void Dispose()
        {
            labelText?.Dispose();
            valueText?.Dispose();
            choiceValueText?.Dispose();
            labelText = null;
            valueText = null;
            choiceValueText = null;
        }

        /// <summary>
        /// Checkbox row in menu styling; the hover fill covers the whole row because the toggle's
        /// hit area is the whole row.
        /// </summary>
        private void DrawToggle()
        {
            var menuDisplay = display.MenuCommandDisplay;
            var foreground = isHighlighted
                ? menuDisplay.BrushHoveredForeground
                : menuDisplay.BrushUnselectedTextColor;
            if (isHighlighted)
            {
                display.RenderTarget.FillRectangle(
                    rowBounds,
                    menuDisplay.BrushHoveredBackground);
            }

            // The checkbox is centered vertically, then raised 2 px.
            float checkboxY = rowBounds.Top +
                              (rowBounds.Height -
                               menuDisplay.CheckboxSize.Height) / 2f -
                              2f;
            menuDisplay.DrawCheckbox(
                new Vector2(rowBounds.Left + 1f, checkboxY),
                getToggle(),
                false,
                false,
                foreground);

            float checkboxWidth = menuDisplay.CheckboxSize.Width *
                                  menuDisplay.CheckboxWidthMultiplier +
                                  menuDisplay.CheckboxWidthAddition;
            float labelY = rowBounds.Top +
                           Math.Max(
                               0f,
                               (rowBounds.Height -
                                labelText.Metrics.Height) / 2f);
            // The label starts after the checkbox column plus 8 px; with the 12 px subtracted in
            // SetBounds it ends 4 px before the row's right edge.
            labelText.Draw(
                new Vector2(
                    rowBounds.Left + checkboxWidth + 8f,
                    labelY),
                foreground,
                SharpDX.Direct2D1.DrawTextOptions.None);
        }

        /// <summary>
        /// The label is centered in the same 16 px band that SetBounds reserves above the choice
        /// button.
        /// </summary>
        private void DrawChoice()
        {
            float labelY = rowBounds.Top + Math.Max(
                0f,
                (16f - labelText.Metrics.Height) / 2f);
            labelText.Draw(
                new Vector2(rowBounds.Left, labelY),
                display.GetBrush(EliteBrush.Orange),
                SharpDX.Direct2D1.DrawTextOptions.None);

            display.RenderTarget.FillRectangle(
                buttonBounds,
                display.GetBrush(isHighlighted
                    ? EliteBrush.Orange
                    : EliteBrush.DarkOrange));
            display.RenderTarget.DrawRectangle(
                buttonBounds,
                display.GetBrush(EliteBrush.LightBlue),
                1);

            string value = (getValue?.Invoke() ?? string.Empty) + " >";
            // The width leaves 5 px of padding on each side of the button and is kept at least 1
            // px.
            EnsureChoiceValueText(
                value,
                Math.Max(1f, buttonBounds.Width - 10f));
            float valueY = buttonBounds.Top + Math.Max(
                0f,
                (buttonBounds.Height - choiceValueText.Metrics.Height) / 2f);
            choiceValueText.Draw(
                new Vector2(buttonBounds.Left + 5f, valueY),
                display.GetBrush(EliteBrush.LightBlue),
                SharpDX.Direct2D1.DrawTextOptions.None);
        }

        /// <summary>
        /// Rebuilds the no-wrap layout only when the text changes or the width moves by half a
        /// pixel or more, so steady frames reuse one text object.
        /// </summary>
        private void EnsureChoiceValueText(string text, float width)
        {
            if (choiceValueText != null &&
                string.Equals(text, lastChoiceValueText, StringComparison.Ordinal) &&
                Math.Abs(width - lastChoiceValueWidth) < 0.5f)
            {
                return;
            }

            choiceValueText?.Dispose();
            choiceValueText = display.CreateTextNoWrap(
                EliteFont.Sintony,
                FontSize.Small,
                text,
                width,
                float.MaxValue,
                SharpDX.DirectWrite.TextAlignment.Leading);
            lastChoiceValueText = text;
            lastChoiceValueWidth = width;
        }

        /// <summary>
        /// The label text is fixed, so only a width change of half a pixel or more rebuilds it.
        /// </summary>
        private void EnsureLabelText(float width)
        {
            if (labelText != null && Math.Abs(width - lastLabelWidth) < 0.5f)
                return;

            labelText?.Dispose();
            labelText = display.CreateText(
                EliteFont.Sintony,
                FontSize.Small,
                label,
                width,
                float.MaxValue,
                SharpDX.DirectWrite.TextAlignment.Leading);
            lastLabelWidth = width;
        }

        /// <summary>
        /// Same caching rule as the choice text, but with a wrapping layout and a wider minimum
        /// width set by the caller.
        /// </summary>
        private void EnsureValueText(string value, float width)
        {
            if (valueText != null &&
                string.Equals(value, lastValueText, StringComparison.Ordinal) &&
                Math.Abs(width - lastValueWidth) < 0.5f)
            {
                return;
            }

            valueText?.Dispose();
            valueText = display.CreateText(
                EliteFont.Sintony,
                FontSize.Small,
                value,
                width,
                float.MaxValue,
                SharpDX.DirectWrite.TextAlignment.Leading);
            lastValueText = value;
            lastValueWidth = width;
        }
    }

    /// <summary>
    /// Operations the screen needs from its scene: layout refresh, channel changes, clicks, pointer
    /// drags and wheel input.
    /// </summary>
    private interface ISettingsScene
    {
        void UpdateLayout();
        void UpdateChannelMode();
        bool HandleClick(int x, int y);
        bool BeginPointer(System.Drawing.Point location);
        bool DragPointer(System.Drawing.Point location);
        bool EndPointer(System.Drawing.Point location);
        bool HandleWheel(int delta);
    }

    /// <summary>
    /// Member order must match PageOrder, because the scene indexes its per-page row arrays by
    /// these integer values.
    /// </summary>
    internal enum SettingsPage
    {
        Output,
        Remapping,
        Telemetry,
        Weapons
    }
}
