/*
 * Binds the bass shaker section of the options to a WinForms settings page. LoadFromOptions fills
 * the audio device list first, then brings each stored value into its control's range, using
 * defaults when options are missing. ApplyToOptions creates the options object if needed and
 * copies every control back. Each left and right minimum and maximum frequency pair is kept in
 * order by ValueChanged handlers that ask BassShakerFrequencyBandPolicy for the allowed value. The
 * updatingFrequencyControls flag stops those handlers from reacting while the code itself writes a
 * frequency value. Exceptions in loading and applying are traced and swallowed, so the page never
 * throws to its caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using EliteG19s.Memories;
using EliteG19s.Options;
using EliteG19s.Windows.PageBinders;
using EliteG19s.Windows.Controls;
using NAudio.CoreAudioApi;
using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows.Pages;

internal class BassShakerSettingsPageControl : UserControl, ISettingsWizardPageBinder
{
    /// <summary>
    /// True while this class writes frequency values itself. The ValueChanged handlers then return
    /// at once, which stops them from re-entering and from clamping against a partner control that
    /// still holds its old value.
    /// </summary>
    private bool updatingFrequencyControls;

    public BassShakerSettingsPageControl()
    {
        InitializeComponent();
        // The handlers are attached only after InitializeComponent, so the designer's starting
        // values of 35 and 65 do not run any clamping.
        ConfigureFrequencyControls();
        CompactSettingsRows();
    }

    public InfoControl HelpControl => infoBassShakerHelp;
    
    public EliteCheckBox BassShakerEnabledCheckBox => chkBassShakerEnabled;
    public EliteCheckBox BassRemapperCheckBox => chkBassRemapper;
    public ComboBox BassAudioDeviceComboBox => cmbBassAudioDevice;
    public NumericUpDown BassShakerMaxGainControl => numBassShakerMaxGain;
    public NumericUpDown MainShipTelemetryGainControl => numMainShipTelemetryGain;
    public NumericUpDown ShipLaunchedFighterTelemetryGainControl => numShipLaunchedFighterTelemetryGain;
    public NumericUpDown ShipLaunchedVesselTelemetryGainControl => numShipLaunchedVesselTelemetryGain;
    public NumericUpDown SrvTelemetryGainControl => numSrvTelemetryGain;
    public NumericUpDown SrvSurgeSensitivityControl => numSrvSurgeSensitivity;
    public NumericUpDown BassLeftMinFrequencyControl => numBassLeftMinFreq;
    public NumericUpDown BassLeftMaxFrequencyControl => numBassLeftMaxFreq;
    public NumericUpDown BassRightMinFrequencyControl => numBassRightMinFreq;
    public NumericUpDown BassRightMaxFrequencyControl => numBassRightMaxFreq;
    public NumericUpDown BassRemapMultiplierControl => numBassRemapMultiplier;
    public NumericUpDown BassUpdateIntervalControl => numBassUpdateInterval;
    public ComboBox BassSampleRateComboBox => cmbBassSampleRate;
    public ComboBox BassChannelsComboBox => cmbBassChannels;
    public NumericUpDown BassStereoBalanceControl => numBassStereoBalance;

    public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
    {
        // Runs outside the main try block and has its own catch, so a failure while listing
        // devices does not stop the other fields from loading.
        PopulateBassAudioDevice(options);
        
        // One try block covers every assignment. NumericUpDown.Value throws when given a value
        // outside Minimum..Maximum, and the catch then leaves every later control at its previous
        // value.
        try
        {
            BassShakerEnabledCheckBox.Checked = options.BassShaker?.IsEnabled ?? false;
            BassShakerMaxGainControl.Value = Convert.ToDecimal(options.BassShaker?.MaxGain ?? 1.0f);
            // The telemetry gains are clamped to 0..3, the designer Maximum of these controls.
            // Each fallback matches its designer default: 1, 1, 1.25 and 1.5.
            MainShipTelemetryGainControl.Value = ToTelemetryControlValue(
                options.BassShaker?.MainShipTelemetry?.GainMultiplier ?? 1.0f,
                fallback: 1.0f,
                minimum: 0.0f,
                maximum: 3.0f);
            ShipLaunchedFighterTelemetryGainControl.Value = ToTelemetryControlValue(
                options.BassShaker?.ShipLaunchedFighterTelemetry?.GainMultiplier ?? 1.0f,
                fallback: 1.0f,
                minimum: 0.0f,
                maximum: 3.0f);
            ShipLaunchedVesselTelemetryGainControl.Value = ToTelemetryControlValue(
                options.BassShaker?.ShipLaunchedVesselTelemetry?.GainMultiplier ?? 1.25f,
                fallback: 1.25f,
                minimum: 0.0f,
                maximum: 3.0f);
            SrvTelemetryGainControl.Value = ToTelemetryControlValue(
                options.BassShaker?.SrvTelemetry?.GainMultiplier ?? 1.5f,
                fallback: 1.5f,
                minimum: 0.0f,
                maximum: 3.0f);
            // The lower bound is 0.25, which matches the control's Minimum. Example: a stored 0.1
            // shows as 0.25, and NaN shows as 1.
            SrvSurgeSensitivityControl.Value = ToTelemetryControlValue(
                options.BassShaker?.SrvTelemetry?.SurgeSensitivityMultiplier ?? 1.0f,
                fallback: 1.0f,
                minimum: 0.25f,
                maximum: 3.0f);
            LoadFrequencyBandControls(options.BassShaker);
            BassRemapperCheckBox.Checked = options.BassShaker?.IsBassRemappingEnabled ?? false;
            BassRemapMultiplierControl.Value = Convert.ToDecimal(options.BassShaker?.BassRemapRumbleMultiplier ?? 1.0f);
            BassUpdateIntervalControl.Value = Convert.ToDecimal(options.BassShaker?.UpdateIntervalMs ?? 100);
            // Clamped to -1..1 and rounded to the control's two decimal places. Example: 0.456
            // becomes 0.46, and -3 becomes -1.
            BassStereoBalanceControl.Value = Convert.ToDecimal(Math.Round(Math.Clamp(options.BassShaker?.StereoBalance ?? 0f, -1f, 1f), 2));
            if (options.BassShaker != null)
            {
                // The items are strings, so the stored integer is compared as text. An unlisted
                // rate such as 22050 leaves SelectedIndex at -1, and the next line then falls back
                // to the first item, 44100.
                BassSampleRateComboBox.SelectedItem = options.BassShaker.SampleRate.ToString();
                if (BassSampleRateComboBox.SelectedIndex == -1) BassSampleRateComboBox.SelectedIndex = 0;
                // Example: a stored 5 clamps to 2 and selects "Stereo", while 0 clamps to 1 and
                // selects "Mono".
                var ch = Math.Clamp(options.BassShaker.Channels, 1, 2);
                BassChannelsComboBox.SelectedIndex = ch == 2 ? 1 : 0;
            } else {
                BassSampleRateComboBox.SelectedIndex = 0;
                BassChannelsComboBox.SelectedIndex = 0;
            }
        }
        catch (Exception e)
        {
            Trace.TraceInformation(e.ToString());
        }
    }

    private void PopulateBassAudioDevice(EliteG19sOptions options)
    {
        try
        {
            // The enumerator is disposed when the method returns. The combo box binds to anonymous
            // objects built from each device's ID and FriendlyName, not to the device objects
            // themselves.
            using var mmdeviceEnumerator = new MMDeviceEnumerator();
            var mmdeviceCollection = mmdeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            // ValueMember and DisplayMember are set before DataSource, so once bound,
            // SelectedValue yields the device ID string.
            BassAudioDeviceComboBox.ValueMember = "ID";
            BassAudioDeviceComboBox.DisplayMember = "FriendlyName";
            BassAudioDeviceComboBox.DataSource = mmdeviceCollection.Select(d => new { d.ID, d.FriendlyName }).ToList();
            // When no ID is stored, the selection that data binding makes by default is left as it
            // is.
            if (!string.IsNullOrEmpty(options.BassShaker?.DeviceID))
            {
                BassAudioDeviceComboBox.SelectedValue = options.BassShaker.DeviceID;
            }
        }
        catch (Exception e)
        {
            Trace.TraceInformation(e.ToString());
        }
    }

    public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
    {
        try
        {
            // Creates the options section when it is absent, so the assignments below have a
            // target.
            options.BassShaker ??= new BassShakerOptions();
            options.BassShaker.IsEnabled = BassShakerEnabledCheckBox.Checked;
            // The `as` cast gives null when nothing is selected, for example when no active render
            // device was found.
            options.BassShaker.DeviceID = BassAudioDeviceComboBox.SelectedValue as string;
            options.BassShaker.MaxGain = Convert.ToSingle(BassShakerMaxGainControl.Value);
            options.BassShaker.GetTelemetryProfile(BassShakerTelemetryVehicleClass.MainShip).GainMultiplier = Convert.ToSingle(MainShipTelemetryGainControl.Value);
            options.BassShaker.GetTelemetryProfile(BassShakerTelemetryVehicleClass.ShipLaunchedFighter).GainMultiplier = Convert.ToSingle(ShipLaunchedFighterTelemetryGainControl.Value);
            options.BassShaker.GetTelemetryProfile(BassShakerTelemetryVehicleClass.ShipLaunchedVessel).GainMultiplier = Convert.ToSingle(ShipLaunchedVesselTelemetryGainControl.Value);
            // Fetches the SRV profile once, so that gain and surge sensitivity are written to the
            // same profile object.
            var srvTelemetry = options.BassShaker.GetTelemetryProfile(BassShakerTelemetryVehicleClass.Srv);
            srvTelemetry.GainMultiplier = Convert.ToSingle(SrvTelemetryGainControl.Value);
            srvTelemetry.SurgeSensitivityMultiplier = Convert.ToSingle(SrvSurgeSensitivityControl.Value);
            options.BassShaker.LeftMinFrequency = Convert.ToSingle(BassLeftMinFrequencyControl.Value);
            options.BassShaker.LeftMaxFrequency = Convert.ToSingle(BassLeftMaxFrequencyControl.Value);
            options.BassShaker.RightMinFrequency = Convert.ToSingle(BassRightMinFrequencyControl.Value);
            options.BassShaker.RightMaxFrequency = Convert.ToSingle(BassRightMaxFrequencyControl.Value);
            options.BassShaker.IsBassRemappingEnabled = BassRemapperCheckBox.Checked;
            options.BassShaker.BassRemapRumbleMultiplier = Convert.ToSingle(BassRemapMultiplierControl.Value);
            options.BassShaker.UpdateIntervalMs = Convert.ToInt32(BassUpdateIntervalControl.Value);
            options.BassShaker.StereoBalance = Convert.ToSingle(BassStereoBalanceControl.Value);

            // The stored rate is replaced only when the selected text parses as an integer;
            // otherwise the previous SampleRate is kept.
            if (BassSampleRateComboBox.SelectedItem != null && int.TryParse(BassSampleRateComboBox.SelectedItem.ToString(), out var sr))
                options.BassShaker.SampleRate = sr;
            // Index 1 ("Stereo") maps to 2 channels. Any other index, including -1 for no
            // selection, maps to 1.
            options.BassShaker.Channels = BassChannelsComboBox.SelectedIndex == 1 ? 2 : 1;
        }
        catch (Exception e)
        {
            Trace.TraceInformation(e.ToString());
        }
    }

    /// <summary>
    /// Replaces NaN or infinity with the fallback before clamping. Math.Clamp passes NaN through,
    /// and Convert.ToDecimal throws an OverflowException for NaN. Example: 4.2 becomes 3, and NaN
    /// with a fallback of 1.25 becomes 1.25.
    /// </summary>
    private static decimal ToTelemetryControlValue(
        float value,
        float fallback,
        float minimum,
        float maximum)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            value = fallback;
        }

        return Convert.ToDecimal(Math.Clamp(value, minimum, maximum));
    }

    /// <summary>
    /// Pairs each minimum with the maximum of the same channel. Editing a minimum clamps it against
    /// its maximum, and editing a maximum clamps it against its minimum. Only the edited control is
    /// ever changed.
    /// </summary>
    private void ConfigureFrequencyControls()
    {
        BassLeftMinFrequencyControl.ValueChanged += (_, _) => ClampFrequencyMinimum(BassLeftMinFrequencyControl, BassLeftMaxFrequencyControl);
        BassLeftMaxFrequencyControl.ValueChanged += (_, _) => ClampFrequencyMaximum(BassLeftMaxFrequencyControl, BassLeftMinFrequencyControl);
        BassRightMinFrequencyControl.ValueChanged += (_, _) => ClampFrequencyMinimum(BassRightMinFrequencyControl, BassRightMaxFrequencyControl);
        BassRightMaxFrequencyControl.ValueChanged += (_, _) => ClampFrequencyMaximum(BassRightMaxFrequencyControl, BassRightMinFrequencyControl);
    }

    private void LoadFrequencyBandControls(BassShakerOptions? options)
    {
        // The defaults of 35 and 65 Hz match the designer values used when no options are stored.
        var left = NormalizeFrequencyBand(options?.LeftMinFrequency ?? 35f, options?.LeftMaxFrequency ?? 65f);
        var right = NormalizeFrequencyBand(options?.RightMinFrequency ?? 35f, options?.RightMaxFrequency ?? 65f);
        // Without the flag, writing the left minimum before the left maximum would clamp it
        // against the maximum still on screen.
        updatingFrequencyControls = true;
        try
        {
            BassLeftMinFrequencyControl.Value = left.Minimum;
            BassLeftMaxFrequencyControl.Value = left.Maximum;
            BassRightMinFrequencyControl.Value = right.Minimum;
            BassRightMaxFrequencyControl.Value = right.Maximum;
        }
        finally
        {
            // Cleared in finally, so a Value assignment that throws does not leave the handlers
            // disabled.
            updatingFrequencyControls = false;
        }
    }

    /// <summary>
    /// Reduces the vertical margin from the designer's 8 to 4 on labels that sit directly in
    /// tblBassShaker. Controls holds only direct children, so the labels inside pnlBassFreq keep
    /// their own settings.
    /// </summary>
    private void CompactSettingsRows()
    {
        foreach (var label in tblBassShaker.Controls.OfType<Label>())
        {
            label.Margin = new Padding(3, 4, 3, 4);
        }

        tblBassShaker.PerformLayout();
    }

    /// <summary>
    /// The minimum is checked against the raw maximum first. The maximum is then checked against
    /// that adjusted minimum, so the two results are checked against each other.
    /// </summary>
    private static (decimal Minimum, decimal Maximum) NormalizeFrequencyBand(float minimum, float maximum)
    {
        var normalizedMinimum = BassShakerFrequencyBandPolicy.ClampMinimum(minimum, maximum);
        var normalizedMaximum = BassShakerFrequencyBandPolicy.ClampMaximum(maximum, normalizedMinimum);
        return (Convert.ToDecimal(normalizedMinimum), Convert.ToDecimal(normalizedMaximum));
    }

    /// <summary>
    /// Returns early when the policy leaves the value unchanged, which avoids a needless write and
    /// ValueChanged event. Otherwise it writes under the flag, so this handler does not run again
    /// for its own change.
    /// </summary>
    private void ClampFrequencyMinimum(NumericUpDown minimumControl, NumericUpDown maximumControl)
    {
        if (updatingFrequencyControls) return;

        var normalized = Convert.ToDecimal(BassShakerFrequencyBandPolicy.ClampMinimum(
            Convert.ToSingle(minimumControl.Value),
            Convert.ToSingle(maximumControl.Value)));
        if (normalized == minimumControl.Value) return;

        updatingFrequencyControls = true;
        minimumControl.Value = normalized;
        updatingFrequencyControls = false;
    }

    /// <summary>
    /// This handler mirrors ClampFrequencyMinimum, with the roles reversed: the maximum is clamped
    /// using its partner minimum.
    /// </summary>
    private void ClampFrequencyMaximum(NumericUpDown maximumControl, NumericUpDown minimumControl)
    {
        if (updatingFrequencyControls) return;

        var normalized = Convert.ToDecimal(BassShakerFrequencyBandPolicy.ClampMaximum(
            Convert.ToSingle(maximumControl.Value),
            Convert.ToSingle(minimumControl.Value)));
        if (normalized == maximumControl.Value) return;

        updatingFrequencyControls = true;
        maximumControl.Value = normalized;
        updatingFrequencyControls = false;
    }

    /// <summary>
    /// Holds the designer's components and is disposed in Dispose. The null! fields below are all
    /// assigned in InitializeComponent before the constructor continues.
    /// </summary>
    private IContainer components = null!;
    private Label lblPageTitle = null!;
    private InfoControl infoBassShakerHelp = null!;
    private TableLayoutPanel tblBassShaker = null!;
    private Label lblBassShakerEnabled = null!;
    private EliteCheckBox chkBassShakerEnabled = null!;
    private Label lblBassRemapper = null!;
    private EliteCheckBox chkBassRemapper = null!;
    private Label lblBassShakerDeviceId = null!;
    private ComboBox cmbBassAudioDevice = null!;
    private Label lblBassShakerMaxGain = null!;
    private NumericUpDown numBassShakerMaxGain = null!;
    private Label lblMainShipTelemetryGain = null!;
    private NumericUpDown numMainShipTelemetryGain = null!;
    private Label lblShipLaunchedFighterTelemetryGain = null!;
    private NumericUpDown numShipLaunchedFighterTelemetryGain = null!;
    private Label lblShipLaunchedVesselTelemetryGain = null!;
    private NumericUpDown numShipLaunchedVesselTelemetryGain = null!;
    private Label lblSrvTelemetryGain = null!;
    private NumericUpDown numSrvTelemetryGain = null!;
    private Label lblSrvSurgeSensitivity = null!;
    private NumericUpDown numSrvSurgeSensitivity = null!;
    private Label lblBassMinFreq = null!;
    private TableLayoutPanel pnlBassFreq = null!;
    private Label lblBassLeftMinFreq = null!;
    private Label lblBassLeftMaxFreq = null!;
    private Label lblBassRightMinFreq = null!;
    private Label lblBassRightMaxFreq = null!;
    private NumericUpDown numBassLeftMinFreq = null!;
    private NumericUpDown numBassLeftMaxFreq = null!;
    private NumericUpDown numBassRightMinFreq = null!;
    private NumericUpDown numBassRightMaxFreq = null!;
    private Label lblBassRemapMultiplier = null!;
    private NumericUpDown numBassRemapMultiplier = null!;
    private Label lblBassUpdateInterval = null!;
    private NumericUpDown numBassUpdateInterval = null!;
    private Label lblBassSampleRate = null!;
    private FlowLayoutPanel pnlBassFormat = null!;
    private ComboBox cmbBassSampleRate = null!;
    private ComboBox cmbBassChannels = null!;
    private Label lblBassStereoBalance = null!;
    private NumericUpDown numBassStereoBalance = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the page layout. tblBassShaker has 16 rows, and its last row takes the remaining
    /// height at 100 percent. Each setting's label and control share one row, from row 1 to row 14,
    /// with the telemetry rows 10 to 14 placed below the stereo balance row. The decimal arrays
    /// encode the control ranges: for example, the gain steps are 0.05 and the stereo balance runs
    /// from -1 to 1.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(BassShakerSettingsPageControl));
        lblPageTitle = new Label();
        infoBassShakerHelp = new InfoControl();
        tblBassShaker = new TableLayoutPanel();
        lblBassShakerEnabled = new Label();
        chkBassShakerEnabled = new EliteCheckBox();
        lblBassRemapper = new Label();
        chkBassRemapper = new EliteCheckBox();
        lblBassShakerDeviceId = new Label();
        cmbBassAudioDevice = new ComboBox();
        lblBassShakerMaxGain = new Label();
        numBassShakerMaxGain = new NumericUpDown();
        lblMainShipTelemetryGain = new Label();
        numMainShipTelemetryGain = new NumericUpDown();
        lblShipLaunchedFighterTelemetryGain = new Label();
        numShipLaunchedFighterTelemetryGain = new NumericUpDown();
        lblShipLaunchedVesselTelemetryGain = new Label();
        numShipLaunchedVesselTelemetryGain = new NumericUpDown();
        lblSrvTelemetryGain = new Label();
        numSrvTelemetryGain = new NumericUpDown();
        lblSrvSurgeSensitivity = new Label();
        numSrvSurgeSensitivity = new NumericUpDown();
        lblBassMinFreq = new Label();
        pnlBassFreq = new TableLayoutPanel();
        lblBassLeftMinFreq = new Label();
        lblBassLeftMaxFreq = new Label();
        lblBassRightMinFreq = new Label();
        lblBassRightMaxFreq = new Label();
        numBassLeftMinFreq = new NumericUpDown();
        numBassLeftMaxFreq = new NumericUpDown();
        numBassRightMinFreq = new NumericUpDown();
        numBassRightMaxFreq = new NumericUpDown();
        lblBassRemapMultiplier = new Label();
        numBassRemapMultiplier = new NumericUpDown();
        lblBassUpdateInterval = new Label();
        numBassUpdateInterval = new NumericUpDown();
        lblBassSampleRate = new Label();
        pnlBassFormat = new FlowLayoutPanel();
        cmbBassSampleRate = new ComboBox();
        cmbBassChannels = new ComboBox();
        lblBassStereoBalance = new Label();
        numBassStereoBalance = new NumericUpDown();
        tblBassShaker.SuspendLayout();
        ((ISupportInitialize)numBassShakerMaxGain).BeginInit();
        ((ISupportInitialize)numMainShipTelemetryGain).BeginInit();
        ((ISupportInitialize)numShipLaunchedFighterTelemetryGain).BeginInit();
        ((ISupportInitialize)numShipLaunchedVesselTelemetryGain).BeginInit();
        ((ISupportInitialize)numSrvTelemetryGain).BeginInit();
        ((ISupportInitialize)numSrvSurgeSensitivity).BeginInit();
        pnlBassFreq.SuspendLayout();
        ((ISupportInitialize)numBassLeftMinFreq).BeginInit();
        ((ISupportInitialize)numBassLeftMaxFreq).BeginInit();
        ((ISupportInitialize)numBassRightMinFreq).BeginInit();
        ((ISupportInitialize)numBassRightMaxFreq).BeginInit();
        ((ISupportInitialize)numBassRemapMultiplier).BeginInit();
        ((ISupportInitialize)numBassUpdateInterval).BeginInit();
        pnlBassFormat.SuspendLayout();
        ((ISupportInitialize)numBassStereoBalance).BeginInit();
        SuspendLayout();
        // 
        // lblPageTitle
        // 
        lblPageTitle.AutoSize = true;
        lblPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
        lblPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
        lblPageTitle.Location = new Point(12, 12);
        lblPageTitle.Margin = new Padding(3, 0, 3, 8);
        lblPageTitle.Name = "lblPageTitle";
        lblPageTitle.Size = new Size(205, 24);
        lblPageTitle.TabIndex = 0;
        lblPageTitle.Text = "Bass Shaker Settings";
        // 
        // infoBassShakerHelp
        // 
        infoBassShakerHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        infoBassShakerHelp.Location = new Point(568, 12);
        infoBassShakerHelp.Name = "infoBassShakerHelp";
        infoBassShakerHelp.Size = new Size(24, 24);
        infoBassShakerHelp.TabIndex = 1;
        infoBassShakerHelp.Text = resources.GetString("infoBassShakerHelp.Text");
        // 
        // tblBassShaker
        // 
        tblBassShaker.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tblBassShaker.ColumnCount = 2;
        tblBassShaker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
        tblBassShaker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
        tblBassShaker.Controls.Add(lblBassShakerEnabled, 0, 1);
        tblBassShaker.Controls.Add(chkBassShakerEnabled, 1, 1);
        tblBassShaker.Controls.Add(lblBassRemapper, 0, 2);
        tblBassShaker.Controls.Add(chkBassRemapper, 1, 2);
        tblBassShaker.Controls.Add(lblBassShakerDeviceId, 0, 3);
        tblBassShaker.Controls.Add(cmbBassAudioDevice, 1, 3);
        tblBassShaker.Controls.Add(lblBassShakerMaxGain, 0, 4);
        tblBassShaker.Controls.Add(numBassShakerMaxGain, 1, 4);
        tblBassShaker.Controls.Add(lblMainShipTelemetryGain, 0, 10);
        tblBassShaker.Controls.Add(numMainShipTelemetryGain, 1, 10);
        tblBassShaker.Controls.Add(lblShipLaunchedFighterTelemetryGain, 0, 11);
        tblBassShaker.Controls.Add(numShipLaunchedFighterTelemetryGain, 1, 11);
        tblBassShaker.Controls.Add(lblShipLaunchedVesselTelemetryGain, 0, 12);
        tblBassShaker.Controls.Add(numShipLaunchedVesselTelemetryGain, 1, 12);
        tblBassShaker.Controls.Add(lblSrvTelemetryGain, 0, 13);
        tblBassShaker.Controls.Add(numSrvTelemetryGain, 1, 13);
        tblBassShaker.Controls.Add(lblSrvSurgeSensitivity, 0, 14);
        tblBassShaker.Controls.Add(numSrvSurgeSensitivity, 1, 14);
        tblBassShaker.Controls.Add(lblBassMinFreq, 0, 5);
        tblBassShaker.Controls.Add(pnlBassFreq, 1, 5);
        tblBassShaker.Controls.Add(lblBassRemapMultiplier, 0, 6);
        tblBassShaker.Controls.Add(numBassRemapMultiplier, 1, 6);
        tblBassShaker.Controls.Add(lblBassUpdateInterval, 0, 7);
        tblBassShaker.Controls.Add(numBassUpdateInterval, 1, 7);
        tblBassShaker.Controls.Add(lblBassSampleRate, 0, 8);
        tblBassShaker.Controls.Add(pnlBassFormat, 1, 8);
        tblBassShaker.Controls.Add(lblBassStereoBalance, 0, 9);
        tblBassShaker.Controls.Add(numBassStereoBalance, 1, 9);
        tblBassShaker.Location = new Point(12, 48);
        tblBassShaker.Name = "tblBassShaker";
        tblBassShaker.RowCount = 16;
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle());
        tblBassShaker.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tblBassShaker.Size = new Size(570, 503);
        tblBassShaker.TabIndex = 2;
        // 
        // lblBassShakerEnabled
        // 
        lblBassShakerEnabled.AutoSize = true;
        lblBassShakerEnabled.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassShakerEnabled.Location = new Point(3, 8);
        lblBassShakerEnabled.Margin = new Padding(3, 8, 3, 8);
        lblBassShakerEnabled.Name = "lblBassShakerEnabled";
        lblBassShakerEnabled.Size = new Size(68, 20);
        lblBassShakerEnabled.TabIndex = 0;
        lblBassShakerEnabled.Text = "Enabled";
        // 
        // chkBassShakerEnabled
        // 
        chkBassShakerEnabled.Anchor = AnchorStyles.Left;
        chkBassShakerEnabled.AutoSize = true;
        chkBassShakerEnabled.BackColor = Color.Transparent;
        chkBassShakerEnabled.Font = new Font("Microsoft Sans Serif", 12F);
        chkBassShakerEnabled.ForeColor = Color.FromArgb(255, 127, 0);
        chkBassShakerEnabled.Location = new Point(345, 8);
        chkBassShakerEnabled.Name = "chkBassShakerEnabled";
        chkBassShakerEnabled.Size = new Size(19, 19);
        chkBassShakerEnabled.TabIndex = 1;
        // 
        // lblBassRemapper
        // 
        lblBassRemapper.AutoSize = true;
        lblBassRemapper.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassRemapper.Location = new Point(3, 44);
        lblBassRemapper.Margin = new Padding(3, 8, 3, 8);
        lblBassRemapper.Name = "lblBassRemapper";
        lblBassRemapper.Size = new Size(220, 20);
        lblBassRemapper.TabIndex = 2;
        lblBassRemapper.Text = "Dynamic bass shaking effects";
        // 
        // chkBassRemapper
        // 
        chkBassRemapper.Anchor = AnchorStyles.Left;
        chkBassRemapper.AutoSize = true;
        chkBassRemapper.BackColor = Color.Transparent;
        chkBassRemapper.Font = new Font("Microsoft Sans Serif", 12F);
        chkBassRemapper.ForeColor = Color.FromArgb(255, 127, 0);
        chkBassRemapper.Location = new Point(345, 44);
        chkBassRemapper.Name = "chkBassRemapper";
        chkBassRemapper.Size = new Size(19, 19);
        chkBassRemapper.TabIndex = 3;
        // 
        // lblBassShakerDeviceId
        // 
        lblBassShakerDeviceId.AutoSize = true;
        lblBassShakerDeviceId.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassShakerDeviceId.Location = new Point(3, 80);
        lblBassShakerDeviceId.Margin = new Padding(3, 8, 3, 8);
        lblBassShakerDeviceId.Name = "lblBassShakerDeviceId";
        lblBassShakerDeviceId.Size = new Size(220, 20);
        lblBassShakerDeviceId.TabIndex = 4;
        lblBassShakerDeviceId.Text = "Audio Device for Bass Shaker";
        // 
        // cmbBassAudioDevice
        // 
        cmbBassAudioDevice.BackColor = Color.FromArgb(29, 16, 14);
        cmbBassAudioDevice.Dock = DockStyle.Fill;
        cmbBassAudioDevice.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbBassAudioDevice.FlatStyle = FlatStyle.Flat;
        cmbBassAudioDevice.ForeColor = Color.FromArgb(255, 127, 0);
        cmbBassAudioDevice.FormattingEnabled = true;
        cmbBassAudioDevice.Location = new Point(345, 75);
        cmbBassAudioDevice.Name = "cmbBassAudioDevice";
        cmbBassAudioDevice.Size = new Size(222, 28);
        cmbBassAudioDevice.TabIndex = 5;
        // 
        // lblBassShakerMaxGain
        // 
        lblBassShakerMaxGain.AutoSize = true;
        lblBassShakerMaxGain.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassShakerMaxGain.Location = new Point(3, 116);
        lblBassShakerMaxGain.Margin = new Padding(3, 8, 3, 8);
        lblBassShakerMaxGain.Name = "lblBassShakerMaxGain";
        lblBassShakerMaxGain.Size = new Size(179, 20);
        lblBassShakerMaxGain.TabIndex = 6;
        lblBassShakerMaxGain.Text = "Global bass shaker gain";
        // 
        // numBassShakerMaxGain
        // 
        numBassShakerMaxGain.BackColor = Color.FromArgb(29, 16, 14);
        numBassShakerMaxGain.DecimalPlaces = 2;
        numBassShakerMaxGain.ForeColor = Color.FromArgb(255, 127, 0);
        numBassShakerMaxGain.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numBassShakerMaxGain.Location = new Point(345, 111);
        numBassShakerMaxGain.Maximum = new decimal(new int[] { 2, 0, 0, 0 });
        numBassShakerMaxGain.Name = "numBassShakerMaxGain";
        numBassShakerMaxGain.Size = new Size(222, 26);
        numBassShakerMaxGain.TabIndex = 7;
        numBassShakerMaxGain.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // lblMainShipTelemetryGain
        // 
        lblMainShipTelemetryGain.AutoSize = true;
        lblMainShipTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        lblMainShipTelemetryGain.Location = new Point(3, 332);
        lblMainShipTelemetryGain.Margin = new Padding(3, 8, 3, 8);
        lblMainShipTelemetryGain.Name = "lblMainShipTelemetryGain";
        lblMainShipTelemetryGain.Size = new Size(220, 20);
        lblMainShipTelemetryGain.TabIndex = 18;
        lblMainShipTelemetryGain.Text = "Main Ship telemetry gain";
        // 
        // numMainShipTelemetryGain
        // 
        numMainShipTelemetryGain.BackColor = Color.FromArgb(29, 16, 14);
        numMainShipTelemetryGain.DecimalPlaces = 2;
        numMainShipTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        numMainShipTelemetryGain.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numMainShipTelemetryGain.Location = new Point(345, 327);
        numMainShipTelemetryGain.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
        numMainShipTelemetryGain.Name = "numMainShipTelemetryGain";
        numMainShipTelemetryGain.Size = new Size(222, 26);
        numMainShipTelemetryGain.TabIndex = 19;
        numMainShipTelemetryGain.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // lblShipLaunchedFighterTelemetryGain
        // 
        lblShipLaunchedFighterTelemetryGain.AutoSize = true;
        lblShipLaunchedFighterTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        lblShipLaunchedFighterTelemetryGain.Location = new Point(3, 368);
        lblShipLaunchedFighterTelemetryGain.Margin = new Padding(3, 8, 3, 8);
        lblShipLaunchedFighterTelemetryGain.Name = "lblShipLaunchedFighterTelemetryGain";
        lblShipLaunchedFighterTelemetryGain.Size = new Size(270, 20);
        lblShipLaunchedFighterTelemetryGain.TabIndex = 20;
        lblShipLaunchedFighterTelemetryGain.Text = "Ship-Launched Fighter gain";
        // 
        // numShipLaunchedFighterTelemetryGain
        // 
        numShipLaunchedFighterTelemetryGain.BackColor = Color.FromArgb(29, 16, 14);
        numShipLaunchedFighterTelemetryGain.DecimalPlaces = 2;
        numShipLaunchedFighterTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        numShipLaunchedFighterTelemetryGain.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numShipLaunchedFighterTelemetryGain.Location = new Point(345, 363);
        numShipLaunchedFighterTelemetryGain.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
        numShipLaunchedFighterTelemetryGain.Name = "numShipLaunchedFighterTelemetryGain";
        numShipLaunchedFighterTelemetryGain.Size = new Size(222, 26);
        numShipLaunchedFighterTelemetryGain.TabIndex = 21;
        numShipLaunchedFighterTelemetryGain.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // lblShipLaunchedVesselTelemetryGain
        // 
        lblShipLaunchedVesselTelemetryGain.AutoSize = true;
        lblShipLaunchedVesselTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        lblShipLaunchedVesselTelemetryGain.Location = new Point(3, 404);
        lblShipLaunchedVesselTelemetryGain.Margin = new Padding(3, 8, 3, 8);
        lblShipLaunchedVesselTelemetryGain.Name = "lblShipLaunchedVesselTelemetryGain";
        lblShipLaunchedVesselTelemetryGain.Size = new Size(250, 20);
        lblShipLaunchedVesselTelemetryGain.TabIndex = 22;
        lblShipLaunchedVesselTelemetryGain.Text = "Ship-Launched Vessel gain";
        // 
        // numShipLaunchedVesselTelemetryGain
        // 
        numShipLaunchedVesselTelemetryGain.BackColor = Color.FromArgb(29, 16, 14);
        numShipLaunchedVesselTelemetryGain.DecimalPlaces = 2;
        numShipLaunchedVesselTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        numShipLaunchedVesselTelemetryGain.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numShipLaunchedVesselTelemetryGain.Location = new Point(345, 399);
        numShipLaunchedVesselTelemetryGain.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
        numShipLaunchedVesselTelemetryGain.Name = "numShipLaunchedVesselTelemetryGain";
        numShipLaunchedVesselTelemetryGain.Size = new Size(222, 26);
        numShipLaunchedVesselTelemetryGain.TabIndex = 23;
        numShipLaunchedVesselTelemetryGain.Value = new decimal(new int[] { 125, 0, 0, 131072 });
        // 
        // lblSrvTelemetryGain
        // 
        lblSrvTelemetryGain.AutoSize = true;
        lblSrvTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        lblSrvTelemetryGain.Location = new Point(3, 440);
        lblSrvTelemetryGain.Margin = new Padding(3, 8, 3, 8);
        lblSrvTelemetryGain.Name = "lblSrvTelemetryGain";
        lblSrvTelemetryGain.Size = new Size(180, 20);
        lblSrvTelemetryGain.TabIndex = 24;
        lblSrvTelemetryGain.Text = "SRV telemetry gain";
        // 
        // numSrvTelemetryGain
        // 
        numSrvTelemetryGain.BackColor = Color.FromArgb(29, 16, 14);
        numSrvTelemetryGain.DecimalPlaces = 2;
        numSrvTelemetryGain.ForeColor = Color.FromArgb(255, 127, 0);
        numSrvTelemetryGain.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numSrvTelemetryGain.Location = new Point(345, 435);
        numSrvTelemetryGain.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
        numSrvTelemetryGain.Name = "numSrvTelemetryGain";
        numSrvTelemetryGain.Size = new Size(222, 26);
        numSrvTelemetryGain.TabIndex = 25;
        numSrvTelemetryGain.Value = new decimal(new int[] { 150, 0, 0, 131072 });
        // 
        // lblSrvSurgeSensitivity
        // 
        lblSrvSurgeSensitivity.AutoSize = true;
        lblSrvSurgeSensitivity.ForeColor = Color.FromArgb(255, 127, 0);
        lblSrvSurgeSensitivity.Location = new Point(3, 476);
        lblSrvSurgeSensitivity.Margin = new Padding(3, 8, 3, 8);
        lblSrvSurgeSensitivity.Name = "lblSrvSurgeSensitivity";
        lblSrvSurgeSensitivity.Size = new Size(210, 20);
        lblSrvSurgeSensitivity.TabIndex = 26;
        lblSrvSurgeSensitivity.Text = "SRV surge sensitivity";
        // 
        // numSrvSurgeSensitivity
        // 
        numSrvSurgeSensitivity.BackColor = Color.FromArgb(29, 16, 14);
        numSrvSurgeSensitivity.DecimalPlaces = 2;
        numSrvSurgeSensitivity.ForeColor = Color.FromArgb(255, 127, 0);
        numSrvSurgeSensitivity.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numSrvSurgeSensitivity.Location = new Point(345, 471);
        numSrvSurgeSensitivity.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
        numSrvSurgeSensitivity.Minimum = new decimal(new int[] { 25, 0, 0, 131072 });
        numSrvSurgeSensitivity.Name = "numSrvSurgeSensitivity";
        numSrvSurgeSensitivity.Size = new Size(222, 26);
        numSrvSurgeSensitivity.TabIndex = 27;
        numSrvSurgeSensitivity.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // lblBassMinFreq
        // 
        lblBassMinFreq.AutoSize = true;
        lblBassMinFreq.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassMinFreq.Location = new Point(3, 152);
        lblBassMinFreq.Margin = new Padding(3, 8, 3, 8);
        lblBassMinFreq.Name = "lblBassMinFreq";
        lblBassMinFreq.Size = new Size(138, 20);
        lblBassMinFreq.TabIndex = 8;
        lblBassMinFreq.Text = "Frequency Bands (Hz)";
        // 
        // pnlBassFreq
        // 
        pnlBassFreq.ColumnCount = 4;
        pnlBassFreq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        pnlBassFreq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        pnlBassFreq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        pnlBassFreq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        pnlBassFreq.Controls.Add(lblBassLeftMinFreq, 0, 0);
        pnlBassFreq.Controls.Add(lblBassLeftMaxFreq, 1, 0);
        pnlBassFreq.Controls.Add(lblBassRightMinFreq, 2, 0);
        pnlBassFreq.Controls.Add(lblBassRightMaxFreq, 3, 0);
        pnlBassFreq.Controls.Add(numBassLeftMinFreq, 0, 1);
        pnlBassFreq.Controls.Add(numBassLeftMaxFreq, 1, 1);
        pnlBassFreq.Controls.Add(numBassRightMinFreq, 2, 1);
        pnlBassFreq.Controls.Add(numBassRightMaxFreq, 3, 1);
        pnlBassFreq.Dock = DockStyle.Fill;
        pnlBassFreq.Margin = new Padding(0);
        pnlBassFreq.Location = new Point(342, 144);
        pnlBassFreq.Name = "pnlBassFreq";
        pnlBassFreq.RowCount = 2;
        pnlBassFreq.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
        pnlBassFreq.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        pnlBassFreq.Size = new Size(228, 42);
        pnlBassFreq.TabIndex = 9;
        // 
        // lblBassLeftMinFreq
        // 
        lblBassLeftMinFreq.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblBassLeftMinFreq.Font = new Font("Microsoft Sans Serif", 8.25F);
        lblBassLeftMinFreq.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassLeftMinFreq.Name = "lblBassLeftMinFreq";
        lblBassLeftMinFreq.Size = new Size(57, 16);
        lblBassLeftMinFreq.TabIndex = 0;
        lblBassLeftMinFreq.Text = "Left Min";
        lblBassLeftMinFreq.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lblBassLeftMaxFreq
        // 
        lblBassLeftMaxFreq.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblBassLeftMaxFreq.Font = new Font("Microsoft Sans Serif", 8.25F);
        lblBassLeftMaxFreq.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassLeftMaxFreq.Name = "lblBassLeftMaxFreq";
        lblBassLeftMaxFreq.Size = new Size(57, 16);
        lblBassLeftMaxFreq.TabIndex = 1;
        lblBassLeftMaxFreq.Text = "Left Max";
        lblBassLeftMaxFreq.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lblBassRightMinFreq
        // 
        lblBassRightMinFreq.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblBassRightMinFreq.Font = new Font("Microsoft Sans Serif", 8.25F);
        lblBassRightMinFreq.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassRightMinFreq.Name = "lblBassRightMinFreq";
        lblBassRightMinFreq.Size = new Size(57, 16);
        lblBassRightMinFreq.TabIndex = 2;
        lblBassRightMinFreq.Text = "Right Min";
        lblBassRightMinFreq.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lblBassRightMaxFreq
        // 
        lblBassRightMaxFreq.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblBassRightMaxFreq.Font = new Font("Microsoft Sans Serif", 8.25F);
        lblBassRightMaxFreq.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassRightMaxFreq.Name = "lblBassRightMaxFreq";
        lblBassRightMaxFreq.Size = new Size(57, 16);
        lblBassRightMaxFreq.TabIndex = 3;
        lblBassRightMaxFreq.Text = "Right Max";
        lblBassRightMaxFreq.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // numBassLeftMinFreq
        // 
        numBassLeftMinFreq.AccessibleName = "Left minimum production frequency";
        numBassLeftMinFreq.BackColor = Color.FromArgb(29, 16, 14);
        numBassLeftMinFreq.Dock = DockStyle.Fill;
        numBassLeftMinFreq.ForeColor = Color.FromArgb(255, 127, 0);
        numBassLeftMinFreq.Increment = new decimal(new int[] { 1, 0, 0, 0 });
        numBassLeftMinFreq.Margin = new Padding(1, 0, 1, 0);
        numBassLeftMinFreq.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
        numBassLeftMinFreq.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
        numBassLeftMinFreq.Name = "numBassLeftMinFreq";
        numBassLeftMinFreq.Size = new Size(55, 26);
        numBassLeftMinFreq.TabIndex = 4;
        numBassLeftMinFreq.Value = new decimal(new int[] { 35, 0, 0, 0 });
        // 
        // numBassLeftMaxFreq
        // 
        numBassLeftMaxFreq.AccessibleName = "Left maximum production frequency";
        numBassLeftMaxFreq.BackColor = Color.FromArgb(29, 16, 14);
        numBassLeftMaxFreq.Dock = DockStyle.Fill;
        numBassLeftMaxFreq.ForeColor = Color.FromArgb(255, 127, 0);
        numBassLeftMaxFreq.Increment = new decimal(new int[] { 1, 0, 0, 0 });
        numBassLeftMaxFreq.Margin = new Padding(1, 0, 1, 0);
        numBassLeftMaxFreq.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
        numBassLeftMaxFreq.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
        numBassLeftMaxFreq.Name = "numBassLeftMaxFreq";
        numBassLeftMaxFreq.Size = new Size(55, 26);
        numBassLeftMaxFreq.TabIndex = 5;
        numBassLeftMaxFreq.Value = new decimal(new int[] { 65, 0, 0, 0 });
        // 
        // numBassRightMinFreq
        // 
        numBassRightMinFreq.AccessibleName = "Right minimum production frequency";
        numBassRightMinFreq.BackColor = Color.FromArgb(29, 16, 14);
        numBassRightMinFreq.Dock = DockStyle.Fill;
        numBassRightMinFreq.ForeColor = Color.FromArgb(255, 127, 0);
        numBassRightMinFreq.Increment = new decimal(new int[] { 1, 0, 0, 0 });
        numBassRightMinFreq.Margin = new Padding(1, 0, 1, 0);
        numBassRightMinFreq.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
        numBassRightMinFreq.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
        numBassRightMinFreq.Name = "numBassRightMinFreq";
        numBassRightMinFreq.Size = new Size(55, 26);
        numBassRightMinFreq.TabIndex = 6;
        numBassRightMinFreq.Value = new decimal(new int[] { 35, 0, 0, 0 });
        // 
        // numBassRightMaxFreq
        // 
        numBassRightMaxFreq.AccessibleName = "Right maximum production frequency";
        numBassRightMaxFreq.BackColor = Color.FromArgb(29, 16, 14);
        numBassRightMaxFreq.Dock = DockStyle.Fill;
        numBassRightMaxFreq.ForeColor = Color.FromArgb(255, 127, 0);
        numBassRightMaxFreq.Increment = new decimal(new int[] { 1, 0, 0, 0 });
        numBassRightMaxFreq.Margin = new Padding(1, 0, 1, 0);
        numBassRightMaxFreq.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
        numBassRightMaxFreq.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
        numBassRightMaxFreq.Name = "numBassRightMaxFreq";
        numBassRightMaxFreq.Size = new Size(55, 26);
        numBassRightMaxFreq.TabIndex = 7;
        numBassRightMaxFreq.Value = new decimal(new int[] { 65, 0, 0, 0 });
        // 
        // lblBassRemapMultiplier
        // 
        lblBassRemapMultiplier.AutoSize = true;
        lblBassRemapMultiplier.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassRemapMultiplier.Location = new Point(3, 188);
        lblBassRemapMultiplier.Margin = new Padding(3, 8, 3, 8);
        lblBassRemapMultiplier.Name = "lblBassRemapMultiplier";
        lblBassRemapMultiplier.Size = new Size(213, 20);
        lblBassRemapMultiplier.TabIndex = 10;
        lblBassRemapMultiplier.Text = "Audio remap rumble intensity";
        // 
        // numBassRemapMultiplier
        // 
        numBassRemapMultiplier.BackColor = Color.FromArgb(29, 16, 14);
        numBassRemapMultiplier.DecimalPlaces = 2;
        numBassRemapMultiplier.ForeColor = Color.FromArgb(255, 127, 0);
        numBassRemapMultiplier.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
        numBassRemapMultiplier.Location = new Point(345, 183);
        numBassRemapMultiplier.Maximum = new decimal(new int[] { 20, 0, 0, 0 });
        numBassRemapMultiplier.Name = "numBassRemapMultiplier";
        numBassRemapMultiplier.Size = new Size(222, 26);
        numBassRemapMultiplier.TabIndex = 11;
        numBassRemapMultiplier.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // lblBassUpdateInterval
        // 
        lblBassUpdateInterval.AutoSize = true;
        lblBassUpdateInterval.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassUpdateInterval.Location = new Point(3, 224);
        lblBassUpdateInterval.Margin = new Padding(3, 8, 3, 8);
        lblBassUpdateInterval.Name = "lblBassUpdateInterval";
        lblBassUpdateInterval.Size = new Size(151, 20);
        lblBassUpdateInterval.TabIndex = 12;
        lblBassUpdateInterval.Text = "Update interval (ms)";
        // 
        // numBassUpdateInterval
        // 
        numBassUpdateInterval.BackColor = Color.FromArgb(29, 16, 14);
        numBassUpdateInterval.ForeColor = Color.FromArgb(255, 127, 0);
        numBassUpdateInterval.Increment = new decimal(new int[] { 50, 0, 0, 0 });
        numBassUpdateInterval.Location = new Point(345, 219);
        numBassUpdateInterval.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
        numBassUpdateInterval.Name = "numBassUpdateInterval";
        numBassUpdateInterval.Size = new Size(222, 26);
        numBassUpdateInterval.TabIndex = 13;
        numBassUpdateInterval.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // lblBassSampleRate
        // 
        lblBassSampleRate.AutoSize = true;
        lblBassSampleRate.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassSampleRate.Location = new Point(3, 260);
        lblBassSampleRate.Margin = new Padding(3, 8, 3, 8);
        lblBassSampleRate.Name = "lblBassSampleRate";
        lblBassSampleRate.Size = new Size(181, 20);
        lblBassSampleRate.TabIndex = 14;
        lblBassSampleRate.Text = "Sample Rate / Channels";
        // 
        // pnlBassFormat
        // 
        pnlBassFormat.AutoSize = true;
        pnlBassFormat.Controls.Add(cmbBassSampleRate);
        pnlBassFormat.Controls.Add(cmbBassChannels);
        pnlBassFormat.Dock = DockStyle.Fill;
        pnlBassFormat.Location = new Point(342, 252);
        pnlBassFormat.Margin = new Padding(0);
        pnlBassFormat.Name = "pnlBassFormat";
        pnlBassFormat.Size = new Size(228, 36);
        pnlBassFormat.TabIndex = 15;
        // 
        // cmbBassSampleRate
        // 
        cmbBassSampleRate.BackColor = Color.FromArgb(29, 16, 14);
        cmbBassSampleRate.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbBassSampleRate.FlatStyle = FlatStyle.Flat;
        cmbBassSampleRate.ForeColor = Color.FromArgb(255, 127, 0);
        cmbBassSampleRate.FormattingEnabled = true;
        cmbBassSampleRate.Items.AddRange(new object[] { "44100", "48000", "96000", "192000" });
        cmbBassSampleRate.Location = new Point(3, 3);
        cmbBassSampleRate.Name = "cmbBassSampleRate";
        cmbBassSampleRate.Size = new Size(108, 28);
        cmbBassSampleRate.TabIndex = 0;
        // 
        // cmbBassChannels
        // 
        cmbBassChannels.BackColor = Color.FromArgb(29, 16, 14);
        cmbBassChannels.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbBassChannels.FlatStyle = FlatStyle.Flat;
        cmbBassChannels.ForeColor = Color.FromArgb(255, 127, 0);
        cmbBassChannels.FormattingEnabled = true;
        cmbBassChannels.Items.AddRange(new object[] { "Mono", "Stereo" });
        cmbBassChannels.Location = new Point(117, 3);
        cmbBassChannels.Name = "cmbBassChannels";
        cmbBassChannels.Size = new Size(108, 28);
        cmbBassChannels.TabIndex = 1;
        // 
        // lblBassStereoBalance
        // 
        lblBassStereoBalance.AutoSize = true;
        lblBassStereoBalance.ForeColor = Color.FromArgb(255, 127, 0);
        lblBassStereoBalance.Location = new Point(3, 296);
        lblBassStereoBalance.Margin = new Padding(3, 8, 3, 8);
        lblBassStereoBalance.Name = "lblBassStereoBalance";
        lblBassStereoBalance.Size = new Size(240, 20);
        lblBassStereoBalance.TabIndex = 16;
        lblBassStereoBalance.Text = "Stereo Balance (-1 left … +1 right)";
        // 
        // numBassStereoBalance
        // 
        numBassStereoBalance.BackColor = Color.FromArgb(29, 16, 14);
        numBassStereoBalance.DecimalPlaces = 2;
        numBassStereoBalance.ForeColor = Color.FromArgb(255, 127, 0);
        numBassStereoBalance.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
        numBassStereoBalance.Location = new Point(345, 291);
        numBassStereoBalance.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
        numBassStereoBalance.Minimum = new decimal(new int[] { 1, 0, 0, -2147483648 });
        numBassStereoBalance.Name = "numBassStereoBalance";
        numBassStereoBalance.Size = new Size(222, 26);
        numBassStereoBalance.TabIndex = 17;
        // 
        // BassShakerSettingsPageControl
        // 
        AutoScaleDimensions = new SizeF(9F, 20F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.Transparent;
        Controls.Add(lblPageTitle);
        Controls.Add(infoBassShakerHelp);
        Controls.Add(tblBassShaker);
        Font = new Font("Microsoft Sans Serif", 12F);
        Name = "BassShakerSettingsPageControl";
        Size = new Size(593, 560);
        tblBassShaker.ResumeLayout(false);
        tblBassShaker.PerformLayout();
        ((ISupportInitialize)numBassShakerMaxGain).EndInit();
        ((ISupportInitialize)numMainShipTelemetryGain).EndInit();
        ((ISupportInitialize)numShipLaunchedFighterTelemetryGain).EndInit();
        ((ISupportInitialize)numShipLaunchedVesselTelemetryGain).EndInit();
        ((ISupportInitialize)numSrvTelemetryGain).EndInit();
        ((ISupportInitialize)numSrvSurgeSensitivity).EndInit();
        pnlBassFreq.ResumeLayout(false);
        ((ISupportInitialize)numBassLeftMinFreq).EndInit();
        ((ISupportInitialize)numBassLeftMaxFreq).EndInit();
        ((ISupportInitialize)numBassRightMinFreq).EndInit();
        ((ISupportInitialize)numBassRightMaxFreq).EndInit();
        ((ISupportInitialize)numBassRemapMultiplier).EndInit();
        ((ISupportInitialize)numBassUpdateInterval).EndInit();
        pnlBassFormat.ResumeLayout(false);
        ((ISupportInitialize)numBassStereoBalance).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
