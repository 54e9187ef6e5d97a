/*
 * Provides a WinForms settings page for LAN-camera options: the transport, the stream URLs, the
 * credentials, RTSP audio gain, auto-show timing, and motion and sound detection thresholds.
 * LoadFromOptions copies an EliteG19sOptions object into the controls, and ApplyToOptions copies
 * the control values back. Both accept the memories dictionary but never read it. Four checkbox
 * handlers share one routine that enables each numeric control only while its toggle is checked.
 * ApplyToOptions depends on the nested option objects that LoadFromOptions creates when they are
 * missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using EliteG19s.CameraFeed;
using EliteG19s.Options;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    /// <summary>
    /// Acts as one wizard page binder, exchanging the camera section of the options through
    /// LoadFromOptions and ApplyToOptions.
    /// </summary>
    internal class CameraSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        private readonly IContainer components = null;
        private Label lblPageTitle;
        private Controls.InfoControl infoCameraSettingsHelp;
        private Controls.EliteScrollPanel scrollPanelCamera;
        private TableLayoutPanel tblCameraSettings;
        private Label lblCameraTransport;
        private ComboBox cmbCameraTransport;
        private Label lblCameraRtspUrl;
        private TextBox txtCameraRtspUrl;
        private Label lblCameraMjpegUrl;
        private TextBox txtCameraMjpegUrl;
        private Label lblCameraUsername;
        private TextBox txtCameraUsername;
        private Label lblCameraPassword;
        private TextBox txtCameraPassword;
        private Label lblCameraRtspAudioEnabled;
        private CheckBox chkCameraRtspAudioEnabled;
        private Label lblCameraRtspAudioGain;
        private NumericUpDown numCameraRtspAudioGain;
        private Label lblCameraAutoShowActivity;
        private CheckBox chkCameraAutoShowActivity;
        private Label lblCameraAutoShowDebounce;
        private NumericUpDown numCameraAutoShowDebounce;
        private Label lblCameraAutoShowHold;
        private NumericUpDown numCameraAutoShowHold;
        private Label lblCameraMotionDetectionEnabled;
        private CheckBox chkCameraMotionDetectionEnabled;
        private Label lblCameraMotionThreshold;
        private NumericUpDown numCameraMotionThreshold;
        private Label lblCameraSoundDetectionEnabled;
        private CheckBox chkCameraSoundDetectionEnabled;
        private Label lblCameraSoundThreshold;
        private NumericUpDown numCameraSoundThreshold;

        /// <summary>
        /// Initializes a new control and the generated LAN-camera pane.
        /// </summary>
        public CameraSettingsPageControl()
        {
            // Every control field and every accessor below stays null until this call builds the
            // controls, so nothing may read them before the constructor finishes.
            InitializeComponent();
        }

        /// <summary>
        /// Gets the help affordance shown beside the LAN-camera page title.
        /// </summary>
        public Controls.InfoControl HelpControl
        {
            get { return infoCameraSettingsHelp; }
        }

        /// <summary>
        /// Gets the dropdown used to choose RTSP or MJPEG as the configured LAN-camera transport.
        /// </summary>
        public ComboBox CameraTransportComboBox
        {
            get { return cmbCameraTransport; }
        }

        /// <summary>
        /// Gets the RTSP URL used when the configured transport is RTSP.
        /// </summary>
        public TextBox CameraRtspUrlTextBox
        {
            get { return txtCameraRtspUrl; }
        }

        /// <summary>
        /// Gets the MJPEG URL used when the configured transport is MJPEG.
        /// </summary>
        public TextBox CameraMjpegUrlTextBox
        {
            get { return txtCameraMjpegUrl; }
        }

        /// <summary>
        /// Gets the optional username stored alongside the LAN-camera stream URLs.
        /// </summary>
        public TextBox CameraUsernameTextBox
        {
            get { return txtCameraUsername; }
        }

        /// <summary>
        /// Gets the optional password stored alongside the LAN-camera stream URLs.
        /// </summary>
        public TextBox CameraPasswordTextBox
        {
            get { return txtCameraPassword; }
        }

        /// <summary>
        /// Gets the checkbox that toggles RTSP audio playback.
        /// </summary>
        public CheckBox CameraRtspAudioEnabledCheckBox
        {
            get { return chkCameraRtspAudioEnabled; }
        }

        /// <summary>
        /// Gets the gain control for RTSP audio playback.
        /// </summary>
        public NumericUpDown CameraRtspAudioGainControl
        {
            get { return numCameraRtspAudioGain; }
        }

        /// <summary>
        /// Gets the checkbox that enables automatic show behavior when audio or motion activity occurs.
        /// </summary>
        public CheckBox CameraAutoShowActivityCheckBox
        {
            get { return chkCameraAutoShowActivity; }
        }

        /// <summary>
        /// Gets the debounce duration used before auto-show activates.
        /// </summary>
        public NumericUpDown CameraAutoShowDebounceControl
        {
            get { return numCameraAutoShowDebounce; }
        }

        /// <summary>
        /// Gets the hold duration used before auto-show deactivates after activity ends.
        /// </summary>
        public NumericUpDown CameraAutoShowHoldControl
        {
            get { return numCameraAutoShowHold; }
        }

        /// <summary>
        /// Gets the checkbox that toggles motion detection.
        /// </summary>
        public CheckBox CameraMotionDetectionEnabledCheckBox
        {
            get { return chkCameraMotionDetectionEnabled; }
        }

        /// <summary>
        /// Gets the threshold control for motion detection.
        /// </summary>
        public NumericUpDown CameraMotionThresholdControl
        {
            get { return numCameraMotionThreshold; }
        }

        /// <summary>
        /// Gets the checkbox that toggles threshold-based sound detection.
        /// </summary>
        public CheckBox CameraSoundDetectionEnabledCheckBox
        {
            get { return chkCameraSoundDetectionEnabled; }
        }

        /// <summary>
        /// Gets the threshold control for sound detection.
        /// </summary>
        public NumericUpDown CameraSoundThresholdControl
        {
            get { return numCameraSoundThreshold; }
        }

        /// <summary>
        /// Enables each dependent camera control according to the state of its toggle.
        /// </summary>
        private void UpdateCameraDisplayControlState()
        {
            // The auto-show toggle governs two controls, debounce and hold, while every other
            // toggle governs one. Disabling a control keeps its value, and ApplyToOptions still
            // saves that value.
            CameraRtspAudioGainControl.Enabled = CameraRtspAudioEnabledCheckBox.Checked;
            CameraAutoShowDebounceControl.Enabled = CameraAutoShowActivityCheckBox.Checked;
            CameraAutoShowHoldControl.Enabled = CameraAutoShowActivityCheckBox.Checked;
            CameraMotionThresholdControl.Enabled = CameraMotionDetectionEnabledCheckBox.Checked;
            CameraSoundThresholdControl.Enabled = CameraSoundDetectionEnabledCheckBox.Checked;
        }

        /// <summary>
        /// Refreshes the dependent camera audio controls when RTSP playback is toggled.
        /// </summary>
        private void chkCameraRtspAudioEnabled_CheckedChanged(object sender, EventArgs e)
        {
            // All four handlers run the same refresh, so a change to any one toggle re-evaluates
            // all five dependent controls.
            UpdateCameraDisplayControlState();
        }

        /// <summary>
        /// Refreshes the dependent auto-show timing controls when activity-triggered display is toggled.
        /// </summary>
        private void chkCameraAutoShowActivity_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCameraDisplayControlState();
        }

        /// <summary>
        /// Refreshes the dependent motion-threshold control when motion detection is toggled.
        /// </summary>
        private void chkCameraMotionDetectionEnabled_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCameraDisplayControlState();
        }

        /// <summary>
        /// Refreshes the dependent sound-threshold control when sound detection is toggled.
        /// </summary>
        private void chkCameraSoundDetectionEnabled_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCameraDisplayControlState();
        }

        /// <summary>
        /// Fills the page from the options by normalising missing sections, selecting the
        /// transport, copying text and numbers, and then syncing the enabled states. Any exception
        /// stops the fill at the failing control.
        /// </summary>
        public void LoadFromOptions(
            EliteG19sOptions options,
            Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // These null-coalescing assignments create default sections inside the caller's
                // options object itself. Later reads therefore cannot hit null, and the defaults
                // remain in that object afterward.
                options.Camera ??= new CameraOptions();
                options.Camera.Audio ??= new CameraAudioOptions();
                options.Camera.Activity ??= new CameraActivityOptions();
                options.Camera.Activity.Motion ??= new CameraActivityDetectionOptions();
                options.Camera.Activity.Sound ??= new CameraActivityDetectionOptions();

                // Index 1 is "MJPEG" and index 0 is "RTSP", matching the order of the combo items,
                // so any transport other than Mjpeg is shown as RTSP.
                CameraTransportComboBox.SelectedIndex = options.Camera.Transport == CameraTransportSelection.Mjpeg ? 1 : 0;
                CameraRtspUrlTextBox.Text = options.Camera.RtspStreamUrl ?? string.Empty;
                CameraMjpegUrlTextBox.Text = options.Camera.MjpegStreamUrl ?? string.Empty;
                CameraUsernameTextBox.Text = options.Camera.Username ?? string.Empty;
                CameraPasswordTextBox.Text = options.Camera.Password ?? string.Empty;
                CameraRtspAudioEnabledCheckBox.Checked = options.Camera.Audio.IsRtspAudioEnabled;
                // NumericUpDown.Value throws when given a value outside Minimum..Maximum. The
                // limits here are gain 0–200, debounce 0–30, hold 0–300, and 0–100 for each
                // threshold (the control's defaults). For example, a stored gain of 250 throws,
                // and every assignment after it is skipped.
                CameraRtspAudioGainControl.Value = options.Camera.Audio.PlaybackGainPercent;
                CameraAutoShowActivityCheckBox.Checked = options.Camera.Activity.IsAutoShowEnabled;
                CameraAutoShowDebounceControl.Value = options.Camera.Activity.AutoShowDebounceSeconds;
                CameraAutoShowHoldControl.Value = options.Camera.Activity.AutoShowHoldSeconds;
                CameraMotionDetectionEnabledCheckBox.Checked = options.Camera.Activity.Motion.IsEnabled;
                CameraMotionThresholdControl.Value = options.Camera.Activity.Motion.ThresholdPercent;
                CameraSoundDetectionEnabledCheckBox.Checked = options.Camera.Activity.Sound.IsEnabled;
                CameraSoundThresholdControl.Value = options.Camera.Activity.Sound.ThresholdPercent;
                // Setting Checked raises CheckedChanged only when the value actually changes, so
                // this explicit call also covers checkboxes whose state stayed the same.
                UpdateCameraDisplayControlState();
            }
            catch (Exception me)
            {
                // A failure is only traced at information level. The controls keep whatever was
                // assigned before the throw, and the caller is not told.
                Trace.TraceInformation(me.ToString());
            }
        }

        /// <summary>
        /// Writes the control values into the options. It assumes options.Camera and its nested
        /// Audio, Activity, Motion and Sound objects exist, which LoadFromOptions guarantees.
        /// </summary>
        public void ApplyToOptions(
            EliteG19sOptions options,
            Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // Any index other than 1, including -1 when nothing is selected, is saved as RTSP.
                options.Camera.Transport = CameraTransportComboBox.SelectedIndex == 1
                    ? CameraTransportSelection.Mjpeg
                    : CameraTransportSelection.Rtsp;
                options.Camera.RtspStreamUrl = string.IsNullOrWhiteSpace(CameraRtspUrlTextBox.Text)
                    ? null
                    : CameraRtspUrlTextBox.Text.Trim();
                options.Camera.MjpegStreamUrl = string.IsNullOrWhiteSpace(CameraMjpegUrlTextBox.Text)
                    ? null
                    : CameraMjpegUrlTextBox.Text.Trim();
                // Unlike the URLs, the credentials are stored untrimmed. Only an all-whitespace
                // entry becomes null, so " user" keeps its leading space.
                options.Camera.Username = string.IsNullOrWhiteSpace(CameraUsernameTextBox.Text)
                    ? null
                    : CameraUsernameTextBox.Text;
                options.Camera.Password = string.IsNullOrWhiteSpace(CameraPasswordTextBox.Text)
                    ? null
                    : CameraPasswordTextBox.Text;
                options.Camera.Audio.IsRtspAudioEnabled = CameraRtspAudioEnabledCheckBox.Checked;
                // Value is a decimal, and the cast drops any fraction. DecimalPlaces is left at
                // its default of 0, so the spin boxes produce whole numbers such as 150.
                options.Camera.Audio.PlaybackGainPercent = (int)CameraRtspAudioGainControl.Value;
                options.Camera.Activity.IsAutoShowEnabled = CameraAutoShowActivityCheckBox.Checked;
                options.Camera.Activity.AutoShowDebounceSeconds = (int)CameraAutoShowDebounceControl.Value;
                options.Camera.Activity.AutoShowHoldSeconds = (int)CameraAutoShowHoldControl.Value;
                options.Camera.Activity.Motion.IsEnabled = CameraMotionDetectionEnabledCheckBox.Checked;
                options.Camera.Activity.Motion.ThresholdPercent = (int)CameraMotionThresholdControl.Value;
                options.Camera.Activity.Sound.IsEnabled = CameraSoundDetectionEnabledCheckBox.Checked;
                options.Camera.Activity.Sound.ThresholdPercent = (int)CameraSoundThresholdControl.Value;
            }
            catch (Exception me)
            {
                // When an assignment throws, for example on a missing nested section, the fields
                // written before it keep their new values. Only the remaining fields stay
                // unchanged.
                Trace.TraceInformation(me.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            // The base disposal also releases the child controls that InitializeComponent added to
            // this control.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the page in code. The title and help icon sit at the top, and a scroll panel
        /// holds a two-column table with a 60/40 split. That table has fifteen auto-sized rows and
        /// a final 100 % row that absorbs spare height. Row 7 is left empty, so the auto-show group
        /// starts at row 8. The BeginInit and EndInit pairs on each NumericUpDown defer range
        /// checks until Maximum and Increment are set. SuspendLayout and ResumeLayout batch the
        /// layout passes. The four CheckedChanged handlers are attached here, so they fire during
        /// LoadFromOptions.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            lblPageTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 176, 0),
                Location = new Point(12, 12),
                Margin = new Padding(3, 0, 3, 8),
                Name = "lblPageTitle",
                Size = new Size(128, 24),
                TabIndex = 0,
                Text = "LAN Camera",
            };

            infoCameraSettingsHelp = new Controls.InfoControl
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.Transparent,
                HelpUrl = "https://apps.example/docs/EliteG19s-Manual.html#LanCamera",
                Location = new Point(568, 12),
                Name = "infoCameraSettingsHelp",
                Size = new Size(24, 24),
                TabIndex = 1,
                Text = "Configure LAN camera audio playback, activity detection, background processing, and auto-show behavior here.",
            };

            scrollPanelCamera = new Controls.EliteScrollPanel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent,
                Location = new Point(0, 48),
                Name = "scrollPanelCamera",
                Size = new Size(593, 333),
                TabIndex = 2,
            };
            scrollPanelCamera.SuspendLayout();

            tblCameraSettings = new TableLayoutPanel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = false,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent,
                ColumnCount = 2,
                Location = new Point(12, 4),
                Margin = new Padding(0),
                Name = "tblCameraSettings",
                RowCount = 16,
                Size = new Size(560, 520),
                TabIndex = 0,
            };
            tblCameraSettings.SuspendLayout();

            tblCameraSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            tblCameraSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            for (var i = 0; i < 15; i++)
            {
                tblCameraSettings.RowStyles.Add(new RowStyle());
            }

            tblCameraSettings.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            lblCameraTransport = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 8),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraTransport",
                Size = new Size(77, 20),
                TabIndex = 0,
                Text = "Transport",
            };
            cmbCameraTransport = new ComboBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(29, 16, 14),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(255, 127, 0),
                FormattingEnabled = true,
                Location = new Point(339, 4),
                Margin = new Padding(3, 4, 3, 4),
                Name = "cmbCameraTransport",
                Size = new Size(218, 28),
                TabIndex = 1,
            };
            cmbCameraTransport.Items.AddRange(new object[] { "RTSP", "MJPEG" });

            lblCameraRtspUrl = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 44),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraRtspUrl",
                Size = new Size(141, 20),
                TabIndex = 2,
                Text = "RTSP stream URL",
            };
            txtCameraRtspUrl = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(29, 16, 14),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 41),
                Margin = new Padding(3, 4, 3, 4),
                Name = "txtCameraRtspUrl",
                Size = new Size(218, 26),
                TabIndex = 3,
            };

            lblCameraMjpegUrl = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 80),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraMjpegUrl",
                Size = new Size(154, 20),
                TabIndex = 4,
                Text = "MJPEG stream URL",
            };
            txtCameraMjpegUrl = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(29, 16, 14),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 77),
                Margin = new Padding(3, 4, 3, 4),
                Name = "txtCameraMjpegUrl",
                Size = new Size(218, 26),
                TabIndex = 5,
            };

            lblCameraUsername = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 116),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraUsername",
                Size = new Size(83, 20),
                TabIndex = 6,
                Text = "Username",
            };
            txtCameraUsername = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(29, 16, 14),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 113),
                Margin = new Padding(3, 4, 3, 4),
                Name = "txtCameraUsername",
                Size = new Size(218, 26),
                TabIndex = 7,
            };

            lblCameraPassword = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 152),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraPassword",
                Size = new Size(78, 20),
                TabIndex = 8,
                Text = "Password",
            };
            txtCameraPassword = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(29, 16, 14),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 149),
                Margin = new Padding(3, 4, 3, 4),
                Name = "txtCameraPassword",
                PasswordChar = '●',
                Size = new Size(218, 26),
                TabIndex = 9,
            };

            lblCameraRtspAudioEnabled = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 188),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraRtspAudioEnabled",
                Size = new Size(160, 20),
                TabIndex = 10,
                Text = "RTSP audio playback",
            };
            chkCameraRtspAudioEnabled = new CheckBox
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 188),
                Margin = new Padding(3, 6, 3, 6),
                Name = "chkCameraRtspAudioEnabled",
                Size = new Size(87, 24),
                TabIndex = 11,
                Text = "Enabled",
                UseVisualStyleBackColor = true,
            };
            chkCameraRtspAudioEnabled.CheckedChanged += chkCameraRtspAudioEnabled_CheckedChanged;

            lblCameraRtspAudioGain = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 228),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraRtspAudioGain",
                Size = new Size(134, 20),
                TabIndex = 12,
                Text = "Playback gain (%)",
            };
            numCameraRtspAudioGain = new NumericUpDown();
            ((ISupportInitialize)numCameraRtspAudioGain).BeginInit();
            numCameraRtspAudioGain.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numCameraRtspAudioGain.BackColor = Color.FromArgb(29, 16, 14);
            numCameraRtspAudioGain.BorderStyle = BorderStyle.FixedSingle;
            numCameraRtspAudioGain.ForeColor = Color.FromArgb(255, 127, 0);
            numCameraRtspAudioGain.Increment = 5;
            numCameraRtspAudioGain.Location = new Point(339, 225);
            numCameraRtspAudioGain.Margin = new Padding(3, 4, 3, 4);
            numCameraRtspAudioGain.Maximum = 200;
            numCameraRtspAudioGain.Name = "numCameraRtspAudioGain";
            numCameraRtspAudioGain.Size = new Size(218, 26);
            numCameraRtspAudioGain.TabIndex = 13;

            lblCameraAutoShowActivity = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 264),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraAutoShowActivity",
                Size = new Size(158, 20),
                TabIndex = 16,
                Text = "Auto-show on activity",
            };
            chkCameraAutoShowActivity = new CheckBox
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 264),
                Margin = new Padding(3, 6, 3, 6),
                Name = "chkCameraAutoShowActivity",
                Size = new Size(87, 24),
                TabIndex = 17,
                Text = "Enabled",
                UseVisualStyleBackColor = true,
            };
            chkCameraAutoShowActivity.CheckedChanged += chkCameraAutoShowActivity_CheckedChanged;

            lblCameraAutoShowDebounce = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 304),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraAutoShowDebounce",
                Size = new Size(199, 20),
                TabIndex = 18,
                Text = "Auto-show debounce (sec)",
            };
            numCameraAutoShowDebounce = new NumericUpDown();
            ((ISupportInitialize)numCameraAutoShowDebounce).BeginInit();
            numCameraAutoShowDebounce.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numCameraAutoShowDebounce.BackColor = Color.FromArgb(29, 16, 14);
            numCameraAutoShowDebounce.BorderStyle = BorderStyle.FixedSingle;
            numCameraAutoShowDebounce.ForeColor = Color.FromArgb(255, 127, 0);
            numCameraAutoShowDebounce.Location = new Point(339, 301);
            numCameraAutoShowDebounce.Margin = new Padding(3, 4, 3, 4);
            numCameraAutoShowDebounce.Maximum = 30;
            numCameraAutoShowDebounce.Name = "numCameraAutoShowDebounce";
            numCameraAutoShowDebounce.Size = new Size(218, 26);
            numCameraAutoShowDebounce.TabIndex = 19;

            lblCameraAutoShowHold = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 340),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraAutoShowHold",
                Size = new Size(220, 20),
                TabIndex = 20,
                Text = "Auto-show hold duration (sec)",
            };
            numCameraAutoShowHold = new NumericUpDown();
            ((ISupportInitialize)numCameraAutoShowHold).BeginInit();
            numCameraAutoShowHold.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numCameraAutoShowHold.BackColor = Color.FromArgb(29, 16, 14);
            numCameraAutoShowHold.BorderStyle = BorderStyle.FixedSingle;
            numCameraAutoShowHold.ForeColor = Color.FromArgb(255, 127, 0);
            numCameraAutoShowHold.Increment = 5;
            numCameraAutoShowHold.Location = new Point(339, 337);
            numCameraAutoShowHold.Margin = new Padding(3, 4, 3, 4);
            numCameraAutoShowHold.Maximum = 300;
            numCameraAutoShowHold.Name = "numCameraAutoShowHold";
            numCameraAutoShowHold.Size = new Size(218, 26);
            numCameraAutoShowHold.TabIndex = 21;

            lblCameraMotionDetectionEnabled = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 376),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraMotionDetectionEnabled",
                Size = new Size(127, 20),
                TabIndex = 22,
                Text = "Motion detection",
            };
            chkCameraMotionDetectionEnabled = new CheckBox
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 376),
                Margin = new Padding(3, 6, 3, 6),
                Name = "chkCameraMotionDetectionEnabled",
                Size = new Size(87, 24),
                TabIndex = 23,
                Text = "Enabled",
                UseVisualStyleBackColor = true,
            };
            chkCameraMotionDetectionEnabled.CheckedChanged += chkCameraMotionDetectionEnabled_CheckedChanged;

            lblCameraMotionThreshold = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 416),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraMotionThreshold",
                Size = new Size(155, 20),
                TabIndex = 24,
                Text = "Motion threshold (%)",
            };
            numCameraMotionThreshold = new NumericUpDown();
            ((ISupportInitialize)numCameraMotionThreshold).BeginInit();
            numCameraMotionThreshold.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numCameraMotionThreshold.BackColor = Color.FromArgb(29, 16, 14);
            numCameraMotionThreshold.BorderStyle = BorderStyle.FixedSingle;
            numCameraMotionThreshold.ForeColor = Color.FromArgb(255, 127, 0);
            numCameraMotionThreshold.Increment = 5;
            numCameraMotionThreshold.Location = new Point(339, 413);
            numCameraMotionThreshold.Margin = new Padding(3, 4, 3, 4);
            numCameraMotionThreshold.Name = "numCameraMotionThreshold";
            numCameraMotionThreshold.Size = new Size(218, 26);
            numCameraMotionThreshold.TabIndex = 25;

            lblCameraSoundDetectionEnabled = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 452),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraSoundDetectionEnabled",
                Size = new Size(126, 20),
                TabIndex = 26,
                Text = "Sound detection",
            };
            chkCameraSoundDetectionEnabled = new CheckBox
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(339, 452),
                Margin = new Padding(3, 6, 3, 6),
                Name = "chkCameraSoundDetectionEnabled",
                Size = new Size(87, 24),
                TabIndex = 27,
                Text = "Enabled",
                UseVisualStyleBackColor = true,
            };
            chkCameraSoundDetectionEnabled.CheckedChanged += chkCameraSoundDetectionEnabled_CheckedChanged;

            lblCameraSoundThreshold = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 127, 0),
                Location = new Point(3, 492),
                Margin = new Padding(3, 6, 3, 6),
                Name = "lblCameraSoundThreshold",
                Size = new Size(154, 20),
                TabIndex = 28,
                Text = "Sound threshold (%)",
            };
            numCameraSoundThreshold = new NumericUpDown();
            ((ISupportInitialize)numCameraSoundThreshold).BeginInit();
            numCameraSoundThreshold.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numCameraSoundThreshold.BackColor = Color.FromArgb(29, 16, 14);
            numCameraSoundThreshold.BorderStyle = BorderStyle.FixedSingle;
            numCameraSoundThreshold.ForeColor = Color.FromArgb(255, 127, 0);
            numCameraSoundThreshold.Increment = 5;
            numCameraSoundThreshold.Location = new Point(339, 489);
            numCameraSoundThreshold.Margin = new Padding(3, 4, 3, 4);
            numCameraSoundThreshold.Name = "numCameraSoundThreshold";
            numCameraSoundThreshold.Size = new Size(218, 26);
            numCameraSoundThreshold.TabIndex = 29;

            tblCameraSettings.Controls.Add(lblCameraTransport, 0, 0);
            tblCameraSettings.Controls.Add(cmbCameraTransport, 1, 0);
            tblCameraSettings.Controls.Add(lblCameraRtspUrl, 0, 1);
            tblCameraSettings.Controls.Add(txtCameraRtspUrl, 1, 1);
            tblCameraSettings.Controls.Add(lblCameraMjpegUrl, 0, 2);
            tblCameraSettings.Controls.Add(txtCameraMjpegUrl, 1, 2);
            tblCameraSettings.Controls.Add(lblCameraUsername, 0, 3);
            tblCameraSettings.Controls.Add(txtCameraUsername, 1, 3);
            tblCameraSettings.Controls.Add(lblCameraPassword, 0, 4);
            tblCameraSettings.Controls.Add(txtCameraPassword, 1, 4);
            tblCameraSettings.Controls.Add(lblCameraRtspAudioEnabled, 0, 5);
            tblCameraSettings.Controls.Add(chkCameraRtspAudioEnabled, 1, 5);
            tblCameraSettings.Controls.Add(lblCameraRtspAudioGain, 0, 6);
            tblCameraSettings.Controls.Add(numCameraRtspAudioGain, 1, 6);
            tblCameraSettings.Controls.Add(lblCameraAutoShowActivity, 0, 8);
            tblCameraSettings.Controls.Add(chkCameraAutoShowActivity, 1, 8);
            tblCameraSettings.Controls.Add(lblCameraAutoShowDebounce, 0, 9);
            tblCameraSettings.Controls.Add(numCameraAutoShowDebounce, 1, 9);
            tblCameraSettings.Controls.Add(lblCameraAutoShowHold, 0, 10);
            tblCameraSettings.Controls.Add(numCameraAutoShowHold, 1, 10);
            tblCameraSettings.Controls.Add(lblCameraMotionDetectionEnabled, 0, 11);
            tblCameraSettings.Controls.Add(chkCameraMotionDetectionEnabled, 1, 11);
            tblCameraSettings.Controls.Add(lblCameraMotionThreshold, 0, 12);
            tblCameraSettings.Controls.Add(numCameraMotionThreshold, 1, 12);
            tblCameraSettings.Controls.Add(lblCameraSoundDetectionEnabled, 0, 13);
            tblCameraSettings.Controls.Add(chkCameraSoundDetectionEnabled, 1, 13);
            tblCameraSettings.Controls.Add(lblCameraSoundThreshold, 0, 14);
            tblCameraSettings.Controls.Add(numCameraSoundThreshold, 1, 14);

            scrollPanelCamera.Controls.Add(tblCameraSettings);

            AutoScaleDimensions = new SizeF(9f, 20f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Transparent;
            Controls.Add(lblPageTitle);
            Controls.Add(infoCameraSettingsHelp);
            Controls.Add(scrollPanelCamera);
            Font = new Font("Microsoft Sans Serif", 12f);
            Name = "CameraSettingsPageControl";
            Size = new Size(593, 381);
            scrollPanelCamera.ResumeLayout(false);
            scrollPanelCamera.PerformLayout();
            tblCameraSettings.ResumeLayout(false);
            tblCameraSettings.PerformLayout();
            ((ISupportInitialize)numCameraRtspAudioGain).EndInit();
            ((ISupportInitialize)numCameraAutoShowDebounce).EndInit();
            ((ISupportInitialize)numCameraAutoShowHold).EndInit();
            ((ISupportInitialize)numCameraMotionThreshold).EndInit();
            ((ISupportInitialize)numCameraSoundThreshold).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
