/*
 * A WinForms settings page that binds the VR overlay part of the options
 * (DisplayOptions.SteamVRDisplay) to a two-column table of checkboxes, dropdowns and number
 * fields. LoadFromOptions copies the stored values into the controls and falls back to the first
 * dropdown item or a fixed default when a value has no match or is out of range. ApplyToOptions
 * reads the controls back into the same options object. Both methods depend on the controls built
 * by InitializeComponent, which the constructor runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using EliteG19s.Options;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;
using EliteG19s.Windows.Controls;

namespace EliteG19s.Windows.Pages
{
    /// <summary>
    /// Implements ISettingsWizardPageBinder so a wizard can load and save this page through the two
    /// binder methods.
    /// </summary>
    internal class SteamVrSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        private Label lblSteamVRPageTitle;
        private InfoControl infoSteamVR;
        private TableLayoutPanel tblSteamVR;
        private Label lblSteamVREnabled;
        private EliteCheckBox chkSteamVREnabled;
        private Label lblSteamVRRuntime;
        private ComboBox cboSteamVRRuntime;
        private Label lblSteamVRTransparent;
        private NumericUpDown numSteamVROpacity;
        private Label lblSteamVRSize;
        private ComboBox cboSteamVRSize;
        private Label lblSteamVRRefreshRate;
        private NumericUpDown numSteamVRRefreshRate;
        private Label lblSteamVRVrOnly;
        private EliteCheckBox chkSteamVRVrOnly;
        private Label lblSteamVRVrOnlyTargetFps;
        private NumericUpDown numSteamVRVrOnlyTargetFps;
        private Label lblSteamVRMonitorSize;
        private ComboBox cboSteamVRMonitorSize;
        private Label lblSteamVRControllerInput;
        private EliteCheckBox chkSteamVRControllerInput;
        private IContainer components;

        public SteamVrSettingsPageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expose the inner controls so outside code can reach them; the binder methods also go
        /// through these properties.
        /// </summary>
        public InfoControl HelpControl => infoSteamVR;
        public EliteCheckBox SteamVREnabledCheckBox => chkSteamVREnabled;
        public ComboBox SteamVRRuntimeComboBox => cboSteamVRRuntime;
        public NumericUpDown SteamVROpacityControl => numSteamVROpacity;
        public ComboBox SteamVRSizeComboBox => cboSteamVRSize;
        public NumericUpDown SteamVRRefreshRateControl => numSteamVRRefreshRate;
        public EliteCheckBox SteamVRVrOnlyCheckBox => chkSteamVRVrOnly;
        public EliteCheckBox SteamVRControllerInputCheckBox => chkSteamVRControllerInput;
        public NumericUpDown SteamVRVrOnlyTargetFpsControl => numSteamVRVrOnlyTargetFps;
        public ComboBox SteamVRMonitorSizeComboBox => cboSteamVRMonitorSize;

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            // d refers to the object inside options, so every assignment below changes the
            // caller's options directly.
            var d = options.DisplayOptions.SteamVRDisplay;
            d.IsEnabled = SteamVREnabledCheckBox.Checked;
            d.VrOnlyMode = SteamVRVrOnlyCheckBox.Checked;
            d.EnableControllerInput = SteamVRControllerInputCheckBox.Checked;
            // The cast truncates the decimal; the control itself limits the value to 10–60.
            d.VrOnlyTargetFps = (int)SteamVRVrOnlyTargetFpsControl.Value;
            d.PreferredRuntime = GetSelectedVrRuntime(SteamVRRuntimeComboBox.SelectedItem);
            // The control limits this to 1–60, so DisplayEveryFrame is always stored in that
            // range.
            d.DisplayEveryFrame = Convert.ToInt32(SteamVRRefreshRateControl.Value);

            // Write opacity into the overlay transform.
            (d.DefaultTransform ??= new()).Opacity = Convert.ToSingle(SteamVROpacityControl.Value) / 100f;

            if (SteamVRSizeComboBox.SelectedItem != null)
            {
                // An item such as "1280x720" splits into "1280" and "720"; anything malformed or
                // smaller than 320x240 leaves Width and Height unchanged.
                var parts = SteamVRSizeComboBox.SelectedItem.ToString()!.Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h) && w >= 320 && h >= 240)
                {
                    d.Width = w;
                    d.Height = h;
                }
            }

            // Same parsing and 320x240 minimum as the overlay size, but written to the
            // monitor-mode dimensions.
            if (SteamVRMonitorSizeComboBox.SelectedItem != null)
            {
                var parts = SteamVRMonitorSizeComboBox.SelectedItem.ToString()!.Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int mw) && int.TryParse(parts[1], out int mh) && mw >= 320 && mh >= 240)
                {
                    d.MonitorModeWidth = mw;
                    d.MonitorModeHeight = mh;
                }
            }
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            SteamVREnabledCheckBox.Checked = options.DisplayOptions.SteamVRDisplay.IsEnabled;
            // If the display text matches no item, the selection stays at -1, and the next line
            // falls back to the first item, "Auto".
            SteamVRRuntimeComboBox.SelectedItem = GetVrRuntimeDisplayText(options.DisplayOptions.SteamVRDisplay.PreferredRuntime);
            if (SteamVRRuntimeComboBox.SelectedIndex == -1) SteamVRRuntimeComboBox.SelectedIndex = 0;

            // Sync opacity from overlay transform (fraction → percent).
            try
            {
                // A missing transform counts as fully opaque. The fraction becomes a percent, for
                // example 0.5 gives 50. A value outside the control's range throws, and the catch
                // resets it to 100.
                float opacity = options.DisplayOptions.SteamVRDisplay.DefaultTransform?.Opacity ?? 1f;
                SteamVROpacityControl.Value = (int)Math.Round(opacity * 100f, 0);
            }
            catch { SteamVROpacityControl.Value = 100; }

            // Sync monitor size dropdown — match what was saved or default to first item
            string monitorSizeString = options.DisplayOptions.SteamVRDisplay.MonitorModeWidth + "x" + options.DisplayOptions.SteamVRDisplay.MonitorModeHeight;
            // A saved size that is not one of the listed items leaves nothing selected, so the
            // first item is chosen.
            SteamVRMonitorSizeComboBox.SelectedItem = monitorSizeString;
            if (SteamVRMonitorSizeComboBox.SelectedIndex == -1)
            {
                SteamVRMonitorSizeComboBox.SelectedIndex = 0; // Default to first item (320x240)
            }

            // Sync display frequency control
            try
            {
                // A stored value outside the control's 1–60 range throws on assignment, and the
                // catch falls back to 1.
                SteamVRRefreshRateControl.Value = Convert.ToDecimal(options.DisplayOptions.SteamVRDisplay.DisplayEveryFrame);
            }
            catch
            {
                SteamVRRefreshRateControl.Value = 1; // fallback
            }

            SteamVRVrOnlyCheckBox.Checked = options.DisplayOptions.SteamVRDisplay.VrOnlyMode;
            SteamVRControllerInputCheckBox.Checked = options.DisplayOptions.SteamVRDisplay.EnableControllerInput;
            try
            {
                // Clamping to the control's own 10–60 limits avoids the range exception; for
                // example, 90 becomes 60.
                SteamVRVrOnlyTargetFpsControl.Value = Math.Clamp(options.DisplayOptions.SteamVRDisplay.VrOnlyTargetFps, 10, 60);
            }
            catch
            {
                SteamVRVrOnlyTargetFpsControl.Value = 30;
            }

            // Sync size dropdown — match what was saved or default to first item (320x240).
            string sizeString = $"{options.DisplayOptions.SteamVRDisplay.Width}x{options.DisplayOptions.SteamVRDisplay.Height}";
            // Built the same way as the monitor size, from the overlay width and height.
            SteamVRSizeComboBox.SelectedItem = sizeString;
            if (SteamVRSizeComboBox.SelectedIndex == -1)
                SteamVRSizeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Must return exactly the runtime dropdown's item texts; any other enum value shows as
        /// "Auto".
        /// </summary>
        private static string GetVrRuntimeDisplayText(VRRuntimePreference runtime)
        {
            return runtime switch
            {
                VRRuntimePreference.OpenVR => "SteamVR",
                VRRuntimePreference.OpenXR => "OpenXR",
                _ => "Auto"
            };
        }

        /// <summary>
        /// Inverse of GetVrRuntimeDisplayText, so a load followed by an apply keeps the runtime
        /// unchanged; a null or unknown item gives Auto.
        /// </summary>
        private static VRRuntimePreference GetSelectedVrRuntime(object? selectedItem)
        {
            return selectedItem?.ToString() switch
            {
                "SteamVR" => VRRuntimePreference.OpenVR,
                "OpenXR" => VRRuntimePreference.OpenXR,
                _ => VRRuntimePreference.Auto
            };
        }

        /// <summary>
        /// Disposes the components container, if present, before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a nine-row table with labels in column 0 and inputs in column 1, where the last
        /// row takes the remaining height. The dropdown item strings are the exact texts that the
        /// parsing and runtime mapping above expect.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblSteamVRPageTitle = new Label();
            this.infoSteamVR = new InfoControl();
            this.tblSteamVR = new TableLayoutPanel();
            this.lblSteamVREnabled = new Label();
            this.chkSteamVREnabled = new EliteCheckBox();
            this.lblSteamVRRuntime = new Label();
            this.cboSteamVRRuntime = new ComboBox();
            this.lblSteamVRTransparent = new Label();
            this.numSteamVROpacity = new NumericUpDown();
            this.lblSteamVRSize = new Label();
            this.cboSteamVRSize = new ComboBox();
            this.lblSteamVRRefreshRate = new Label();
            this.numSteamVRRefreshRate = new NumericUpDown();
            this.lblSteamVRVrOnly = new Label();
            this.chkSteamVRVrOnly = new EliteCheckBox();
            this.lblSteamVRVrOnlyTargetFps = new Label();
            this.numSteamVRVrOnlyTargetFps = new NumericUpDown();
            this.lblSteamVRMonitorSize = new Label();
            this.cboSteamVRMonitorSize = new ComboBox();
            this.lblSteamVRControllerInput = new Label();
            this.chkSteamVRControllerInput = new EliteCheckBox();
            this.tblSteamVR.SuspendLayout();
            this.numSteamVROpacity.BeginInit();
            this.numSteamVRRefreshRate.BeginInit();
            this.numSteamVRVrOnlyTargetFps.BeginInit();
            this.SuspendLayout();
            // lblSteamVRPageTitle
            this.lblSteamVRPageTitle.AutoSize = true;
            this.lblSteamVRPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblSteamVRPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblSteamVRPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblSteamVRPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);
            this.lblSteamVRPageTitle.Name = "lblSteamVRPageTitle";
            this.lblSteamVRPageTitle.Size = new System.Drawing.Size(195, 24);
            this.lblSteamVRPageTitle.TabIndex = 0;
            this.lblSteamVRPageTitle.Text = "VR Overlay Settings";
            // infoSteamVR
            this.infoSteamVR.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.infoSteamVR.BackColor = System.Drawing.Color.Transparent;
            this.infoSteamVR.HelpUrl = "https://docs.example/docs/EliteG19s-Manual.html#VROverlay";
            this.infoSteamVR.Location = new System.Drawing.Point(568, 12);
            this.infoSteamVR.Name = "infoSteamVR";
            this.infoSteamVR.Size = new System.Drawing.Size(24, 24);
            this.infoSteamVR.TabIndex = 1;
            this.infoSteamVR.Text = "Configure VR overlay settings here. Enable or disable the overlay, adjust its size and opacity, and set refresh rates for optimal performance.";
            // tblSteamVR
            this.tblSteamVR.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tblSteamVR.ColumnCount = 2;
            this.tblSteamVR.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblSteamVR.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblSteamVR.Controls.Add(this.lblSteamVREnabled, 0, 0);
            this.tblSteamVR.Controls.Add(this.chkSteamVREnabled, 1, 0);
            this.tblSteamVR.Controls.Add(this.lblSteamVRRuntime, 0, 1);
            this.tblSteamVR.Controls.Add(this.cboSteamVRRuntime, 1, 1);
            this.tblSteamVR.Controls.Add(this.lblSteamVRTransparent, 0, 2);
            this.tblSteamVR.Controls.Add(this.numSteamVROpacity, 1, 2);
            this.tblSteamVR.Controls.Add(this.lblSteamVRSize, 0, 3);
            this.tblSteamVR.Controls.Add(this.cboSteamVRSize, 1, 3);
            this.tblSteamVR.Controls.Add(this.lblSteamVRRefreshRate, 0, 4);
            this.tblSteamVR.Controls.Add(this.numSteamVRRefreshRate, 1, 4);
            this.tblSteamVR.Controls.Add(this.lblSteamVRVrOnly, 0, 5);
            this.tblSteamVR.Controls.Add(this.chkSteamVRVrOnly, 1, 5);
            this.tblSteamVR.Controls.Add(this.lblSteamVRVrOnlyTargetFps, 0, 6);
            this.tblSteamVR.Controls.Add(this.numSteamVRVrOnlyTargetFps, 1, 6);
            this.tblSteamVR.Controls.Add(this.lblSteamVRMonitorSize, 0, 7);
            this.tblSteamVR.Controls.Add(this.cboSteamVRMonitorSize, 1, 7);
            this.tblSteamVR.Controls.Add(this.lblSteamVRControllerInput, 0, 8);
            this.tblSteamVR.Controls.Add(this.chkSteamVRControllerInput, 1, 8);
            this.tblSteamVR.Location = new System.Drawing.Point(12, 48);
            this.tblSteamVR.Name = "tblSteamVR";
            this.tblSteamVR.RowCount = 9;
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSteamVR.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblSteamVR.Size = new System.Drawing.Size(570, 372);
            this.tblSteamVR.TabIndex = 2;
            // lblSteamVREnabled
            this.lblSteamVREnabled.AutoSize = true;
            this.lblSteamVREnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVREnabled.Location = new System.Drawing.Point(3, 8);
            this.lblSteamVREnabled.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVREnabled.Name = "lblSteamVREnabled";
            this.lblSteamVREnabled.Size = new System.Drawing.Size(142, 20);
            this.lblSteamVREnabled.TabIndex = 0;
            this.lblSteamVREnabled.Text = "Enable VR Overlay";
            // chkSteamVREnabled
            this.chkSteamVREnabled.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.chkSteamVREnabled.AutoSize = true;
            this.chkSteamVREnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkSteamVREnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSteamVREnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkSteamVREnabled.Location = new System.Drawing.Point(345, 8);
            this.chkSteamVREnabled.Name = "chkSteamVREnabled";
            this.chkSteamVREnabled.Size = new System.Drawing.Size(19, 19);
            this.chkSteamVREnabled.TabIndex = 1;
            // lblSteamVRRuntime
            this.lblSteamVRRuntime.AutoSize = true;
            this.lblSteamVRRuntime.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRRuntime.Location = new System.Drawing.Point(3, 44);
            this.lblSteamVRRuntime.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRRuntime.Name = "lblSteamVRRuntime";
            this.lblSteamVRRuntime.Size = new System.Drawing.Size(89, 20);
            this.lblSteamVRRuntime.TabIndex = 2;
            this.lblSteamVRRuntime.Text = "VR runtime";
            // cboSteamVRRuntime
            this.cboSteamVRRuntime.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cboSteamVRRuntime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cboSteamVRRuntime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSteamVRRuntime.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboSteamVRRuntime.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cboSteamVRRuntime.FormattingEnabled = true;
            this.cboSteamVRRuntime.Items.AddRange(new object[] { "Auto", "SteamVR", "OpenXR" });
            this.cboSteamVRRuntime.Location = new System.Drawing.Point(345, 39);
            this.cboSteamVRRuntime.Name = "cboSteamVRRuntime";
            this.cboSteamVRRuntime.Size = new System.Drawing.Size(222, 28);
            this.cboSteamVRRuntime.TabIndex = 3;
            // lblSteamVRTransparent
            this.lblSteamVRTransparent.AutoSize = true;
            this.lblSteamVRTransparent.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRTransparent.Location = new System.Drawing.Point(3, 80);
            this.lblSteamVRTransparent.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRTransparent.Name = "lblSteamVRTransparent";
            this.lblSteamVRTransparent.Size = new System.Drawing.Size(62, 20);
            this.lblSteamVRTransparent.TabIndex = 4;
            this.lblSteamVRTransparent.Text = "Opacity";
            // numSteamVROpacity
            this.numSteamVROpacity.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.numSteamVROpacity.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numSteamVROpacity.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numSteamVROpacity.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numSteamVROpacity.Location = new System.Drawing.Point(345, 77);
            this.numSteamVROpacity.Name = "numSteamVROpacity";
            this.numSteamVROpacity.Size = new System.Drawing.Size(222, 26);
            this.numSteamVROpacity.TabIndex = 5;
            this.numSteamVROpacity.Value = new decimal(new int[] { 100, 0, 0, 0 });
            // lblSteamVRSize
            this.lblSteamVRSize.AutoSize = true;
            this.lblSteamVRSize.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRSize.Location = new System.Drawing.Point(3, 116);
            this.lblSteamVRSize.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRSize.Name = "lblSteamVRSize";
            this.lblSteamVRSize.Size = new System.Drawing.Size(134, 20);
            this.lblSteamVRSize.TabIndex = 6;
            this.lblSteamVRSize.Text = "Overlay resolution";
            // cboSteamVRSize
            this.cboSteamVRSize.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cboSteamVRSize.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cboSteamVRSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSteamVRSize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboSteamVRSize.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cboSteamVRSize.FormattingEnabled = true;
            this.cboSteamVRSize.Items.AddRange(new object[] { "320x240", "640x480", "960x720", "1280x720", "1280x960", "1920x1080" });
            this.cboSteamVRSize.Location = new System.Drawing.Point(345, 111);
            this.cboSteamVRSize.Name = "cboSteamVRSize";
            this.cboSteamVRSize.Size = new System.Drawing.Size(222, 28);
            this.cboSteamVRSize.TabIndex = 7;
            // lblSteamVRRefreshRate
            this.lblSteamVRRefreshRate.AutoSize = true;
            this.lblSteamVRRefreshRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRRefreshRate.Location = new System.Drawing.Point(3, 152);
            this.lblSteamVRRefreshRate.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRRefreshRate.Name = "lblSteamVRRefreshRate";
            this.lblSteamVRRefreshRate.Size = new System.Drawing.Size(233, 20);
            this.lblSteamVRRefreshRate.TabIndex = 8;
            this.lblSteamVRRefreshRate.Text = "Update window every Nth frame";
            // numSteamVRRefreshRate
            this.numSteamVRRefreshRate.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.numSteamVRRefreshRate.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numSteamVRRefreshRate.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numSteamVRRefreshRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numSteamVRRefreshRate.Location = new System.Drawing.Point(345, 149);
            this.numSteamVRRefreshRate.Maximum = new decimal(new int[] { 60, 0, 0, 0 });
            this.numSteamVRRefreshRate.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numSteamVRRefreshRate.Name = "numSteamVRRefreshRate";
            this.numSteamVRRefreshRate.Size = new System.Drawing.Size(222, 26);
            this.numSteamVRRefreshRate.TabIndex = 9;
            this.numSteamVRRefreshRate.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // lblSteamVRVrOnly
            this.lblSteamVRVrOnly.AutoSize = true;
            this.lblSteamVRVrOnly.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRVrOnly.Location = new System.Drawing.Point(3, 188);
            this.lblSteamVRVrOnly.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRVrOnly.Name = "lblSteamVRVrOnly";
            this.lblSteamVRVrOnly.Size = new System.Drawing.Size(163, 20);
            this.lblSteamVRVrOnly.TabIndex = 10;
            this.lblSteamVRVrOnly.Text = "Enable VR-only mode";
            // chkSteamVRVrOnly
            this.chkSteamVRVrOnly.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.chkSteamVRVrOnly.AutoSize = true;
            this.chkSteamVRVrOnly.BackColor = System.Drawing.Color.Transparent;
            this.chkSteamVRVrOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSteamVRVrOnly.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkSteamVRVrOnly.Location = new System.Drawing.Point(345, 188);
            this.chkSteamVRVrOnly.Name = "chkSteamVRVrOnly";
            this.chkSteamVRVrOnly.Size = new System.Drawing.Size(19, 19);
            this.chkSteamVRVrOnly.TabIndex = 11;
            // lblSteamVRVrOnlyTargetFps
            this.lblSteamVRVrOnlyTargetFps.AutoSize = true;
            this.lblSteamVRVrOnlyTargetFps.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRVrOnlyTargetFps.Location = new System.Drawing.Point(3, 224);
            this.lblSteamVRVrOnlyTargetFps.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRVrOnlyTargetFps.Name = "lblSteamVRVrOnlyTargetFps";
            this.lblSteamVRVrOnlyTargetFps.Size = new System.Drawing.Size(146, 20);
            this.lblSteamVRVrOnlyTargetFps.TabIndex = 12;
            this.lblSteamVRVrOnlyTargetFps.Text = "VR-only target FPS";
            // numSteamVRVrOnlyTargetFps
            this.numSteamVRVrOnlyTargetFps.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.numSteamVRVrOnlyTargetFps.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numSteamVRVrOnlyTargetFps.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numSteamVRVrOnlyTargetFps.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numSteamVRVrOnlyTargetFps.Location = new System.Drawing.Point(345, 221);
            this.numSteamVRVrOnlyTargetFps.Maximum = new decimal(new int[] { 60, 0, 0, 0 });
            this.numSteamVRVrOnlyTargetFps.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            this.numSteamVRVrOnlyTargetFps.Name = "numSteamVRVrOnlyTargetFps";
            this.numSteamVRVrOnlyTargetFps.Size = new System.Drawing.Size(222, 26);
            this.numSteamVRVrOnlyTargetFps.TabIndex = 13;
            this.numSteamVRVrOnlyTargetFps.Value = new decimal(new int[] { 30, 0, 0, 0 });
            // lblSteamVRMonitorSize
            this.lblSteamVRMonitorSize.AutoSize = true;
            this.lblSteamVRMonitorSize.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRMonitorSize.Location = new System.Drawing.Point(3, 260);
            this.lblSteamVRMonitorSize.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRMonitorSize.Name = "lblSteamVRMonitorSize";
            this.lblSteamVRMonitorSize.Size = new System.Drawing.Size(179, 20);
            this.lblSteamVRMonitorSize.TabIndex = 14;
            this.lblSteamVRMonitorSize.Text = "Monitor Mode resolution";
            // cboSteamVRMonitorSize
            this.cboSteamVRMonitorSize.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cboSteamVRMonitorSize.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cboSteamVRMonitorSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSteamVRMonitorSize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboSteamVRMonitorSize.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cboSteamVRMonitorSize.FormattingEnabled = true;
            this.cboSteamVRMonitorSize.Items.AddRange(new object[] { "320x240", "640x480", "960x720", "1280x720", "1280x960", "1920x1080" });
            this.cboSteamVRMonitorSize.Location = new System.Drawing.Point(345, 255);
            this.cboSteamVRMonitorSize.Name = "cboSteamVRMonitorSize";
            this.cboSteamVRMonitorSize.Size = new System.Drawing.Size(222, 28);
            this.cboSteamVRMonitorSize.TabIndex = 15;
            // lblSteamVRControllerInput
            this.lblSteamVRControllerInput.AutoSize = true;
            this.lblSteamVRControllerInput.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSteamVRControllerInput.Location = new System.Drawing.Point(3, 296);
            this.lblSteamVRControllerInput.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblSteamVRControllerInput.Name = "lblSteamVRControllerInput";
            this.lblSteamVRControllerInput.Size = new System.Drawing.Size(205, 20);
            this.lblSteamVRControllerInput.TabIndex = 16;
            this.lblSteamVRControllerInput.Text = "Use VR Controllers on Startup";
            // chkSteamVRControllerInput
            this.chkSteamVRControllerInput.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.chkSteamVRControllerInput.AutoSize = true;
            this.chkSteamVRControllerInput.BackColor = System.Drawing.Color.Transparent;
            this.chkSteamVRControllerInput.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSteamVRControllerInput.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkSteamVRControllerInput.Location = new System.Drawing.Point(345, 296);
            this.chkSteamVRControllerInput.Name = "chkSteamVRControllerInput";
            this.chkSteamVRControllerInput.Size = new System.Drawing.Size(19, 19);
            this.chkSteamVRControllerInput.TabIndex = 17;
            // SteamVrSettingsPageControl
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblSteamVRPageTitle);
            this.Controls.Add(this.infoSteamVR);
            this.Controls.Add(this.tblSteamVR);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "SteamVrSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 420);
            this.tblSteamVR.ResumeLayout(false);
            this.tblSteamVR.PerformLayout();
            this.numSteamVROpacity.EndInit();
            this.numSteamVRRefreshRate.EndInit();
            this.numSteamVRVrOnlyTargetFps.EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
