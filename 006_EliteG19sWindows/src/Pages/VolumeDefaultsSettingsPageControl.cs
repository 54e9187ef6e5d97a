/*
 * Settings-wizard page that copies four default speech volumes, a Windows-media toggle and an
 * output audio device between EliteG19sOptions and its controls. LoadFromOptions fills the
 * controls from the options and keeps the options object, and ApplyToOptions writes the control
 * values back. The Test buttons read that stored object, so they depend on LoadFromOptions having
 * run first. Each Test button builds a sample sentence with EdgeTTS and maps the spinner value to
 * a gain. It then plays the returned MP3 on a worker task through NAudio. Errors are written to
 * Trace instead of being shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EliteG19s;
using EliteG19s.Memories;
using EliteG19s.Utilities;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EdgeTTS;
using SpaceTrafficControl;

namespace EliteG19s.Windows.Pages
{
    internal class VolumeDefaultsSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        /// <summary>
        /// Set by LoadFromOptions; read by the Test handlers and PlayTestVoiceAsync for voice
        /// settings, locales and the TTS data folder.
        /// </summary>
        private EliteG19sOptions options;
        private System.ComponentModel.IContainer components;

        public VolumeDefaultsSettingsPageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expose the designer-created controls so code outside this class can reach them without
        /// touching the private fields.
        /// </summary>
        public InfoControl HelpControl => infoVolumeDefaultsHelp;
        public ComboBox GeneralAudioDeviceComboBox => cmbGeneralAudioDevice;
        public EliteCheckBox ControlWindowsMediaCheckBox => chkControlWindowsMedia;
        public NumericUpDown DefaultTrafficVolumeControl => numDefaultTrafficVolume;
        public NumericUpDown DefaultNpcVolumeControl => numDefaultNPCVolume;
        public NumericUpDown DefaultCmdrVolumeControl => numDefaultCMDRVolume;
        public NumericUpDown DefaultShipComputerVolumeControl => numDefaultShipComputerVolume;
        public Button TestDefaultTrafficVolumeButton => btnTestDefaultTrafficVolume;
        public Button TestDefaultNpcVolumeButton => btnTestDefaultNPCVolume;
        public Button TestDefaultCmdrVolumeButton => btnTestDefaultCMDRVolume;
        public Button TestDefaultShipComputerVolumeButton => btnTestDefaultShipComputerVolume;

        /// <summary>
        /// Plays a short voice sample for the Traffic Control voice using EdgeTTS
        /// with the saved default voice and the Traffic Control volume level.
        /// </summary>
        private void btnTestDefaultTrafficVolume_Click(object sender, EventArgs e)
        {
            try
            {
                string sample = "This is a short traffic sample to test volume and voice.";
                var voiceName = this.options.SpaceTrafficControlOptions?.DefaultVoiceName;
                // The task is discarded, so the click returns at once and the UI thread never
                // waits for synthesis or playback; this try only sees errors raised while building
                // the arguments, such as reading the stored options.
                _ = PlayTestVoiceAsync(sample, preferredVoiceShortName: voiceName, rate: 0d, pitch: 0d, userVolume: Convert.ToDouble(DefaultTrafficVolumeControl.Value));
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Plays a short voice sample for the NPC voice using EdgeTTS
        /// with the NPC volume level.
        /// </summary>
        private void btnTestDefaultNPCVolume_Click(object sender, EventArgs e)
        {
            try
            {
                string sample = "Hello, this is an NPC test message to exercise the NPC voice.";
                // A null voice name makes PlayTestVoiceAsync fall back to a multilingual or first
                // selectable voice; zero rate and pitch leave the speech unchanged.
                _ = PlayTestVoiceAsync(sample, preferredVoiceShortName: null, rate: 0d, pitch: 0d, userVolume: Convert.ToDouble(DefaultNpcVolumeControl.Value));
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Plays a short voice sample for the Commander voice using EdgeTTS
        /// with the Commander volume level.
        /// </summary>
        private void btnTestDefaultCMDRVolume_Click(object sender, EventArgs e)
        {
            try
            {
                string sample = "Commander test: this is a message to test the Commander voice.";
                _ = PlayTestVoiceAsync(sample, preferredVoiceShortName: null, rate: 0d, pitch: 0d, userVolume: Convert.ToDouble(DefaultCmdrVolumeControl.Value));
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Plays a short test sample for the Ship Computer (Ship AI) voice using saved settings
        /// (voice name, rate, pitch) and the specified user volume.
        /// </summary>
        private void btnTestDefaultShipComputerVolume_Click(object sender, EventArgs e)
        {
            try
            {
                string sample = "This is a test of the Ship AI voice. If you can hear this, the voice is working correctly.";
                var trafficOptions = this.options.SpaceTrafficControlOptions;
                // Voice, rate and pitch come from the saved Ship AI settings; if
                // SpaceTrafficControlOptions is null the voice name becomes null and rate and
                // pitch fall back to 0.
                _ = PlayTestVoiceAsync(sample, preferredVoiceShortName: trafficOptions?.ShipAI.VoiceName, rate: trafficOptions?.ShipAI.SpeechRate ?? 0f, pitch: trafficOptions?.ShipAI.SpeechPitch ?? 0f, userVolume: Convert.ToDouble(DefaultShipComputerVolumeControl.Value));
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Plays an MP3 byte array using NAudio on a background thread.
        /// The returned Task completes when playback has finished.
        /// WaveOut and the reader are disposed when playback finishes.
        /// </summary>
        private Task PlayMp3BytesInBackground(byte[] data, float volume = 1.0f)
        {
            // Playback blocks until the device stops, so it runs on a thread-pool thread rather
            // than the caller's thread.
            return Task.Run(() =>
            {
                try
                {
                    using (var ms = new MemoryStream(data))
                    using (var mp3 = new Mp3FileReader(ms))
                    {
                        // Apply user-requested volume.
                        var sampleProvider = new VolumeSampleProvider(mp3.ToSampleProvider()) { Volume = volume };
                        using (var waveOut = new WaveOut())
                        {
                            // The source completes from PlaybackStopped, and the Wait below holds
                            // the worker until then so the using blocks do not dispose the
                            // WaveOut, reader and stream while audio is still playing.
                            var tcs = new TaskCompletionSource<bool>();
                            waveOut.PlaybackStopped += (s, e) => { tcs.TrySetResult(true); };
                            // WaveOut is fed 16-bit PCM converted from the volume-scaled float
                            // samples.
                            waveOut.Init(new SampleToWaveProvider16(sampleProvider));
                            waveOut.Play();
                            tcs.Task.Wait();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Creates a TTS manager, picks a voice, renders the sample to MP3 bytes and awaits
        /// playback at a gain derived from userVolume; every failure along the way ends silently
        /// with a trace.
        /// </summary>
        private async Task PlayTestVoiceAsync(string sample, string preferredVoiceShortName = null, double rate = 0.0, double pitch = 0.0, double? userVolume = null)
        {
            // An empty or null sample returns before any TTS work starts.
            if (string.IsNullOrEmpty(sample))
            {
                return;
            }

            try
            {
                // A new manager is created on each test call, using the options' data folder and
                // English culture.
                var manager = EdgeTTS.TTSManager.Create(this.options.DataFolder, System.Globalization.CultureInfo.GetCultureInfo("en"), null);
                var voices = await manager.GetVoices();
                // Candidate voices are narrowed by the current UI culture and the configured
                // preferred locales.
                var selectable = VoiceCatalog.GetSelectableVoices(voices, System.Globalization.CultureInfo.CurrentUICulture, this.options.SpaceTrafficControlOptions?.PreferredVoiceLocales);

                EdgeTTS.AzureVoice selected = null;
                if (!string.IsNullOrEmpty(preferredVoiceShortName))
                {
                    try
                    {
                        // Exact match on ShortName; any exception while searching is swallowed and
                        // the default choice below applies.
                        selected = selectable.FirstOrDefault(v => v.ShortName == preferredVoiceShortName);
                    }
                    catch { }
                }

                // choose multilingual voice when available, otherwise first
                if (selected == null)
                {
                    selected = selectable.FirstOrDefault(v => v.IsMultilingual) ?? selectable.FirstOrDefault();
                }

                // No selectable voice at all means nothing is played.
                if (selected == null)
                {
                    return;
                }

                var speech = EliteG19s.Utilities.Speech.CreateSpeech(sample, selected.ShortName, rate: rate, pitch: pitch, culture: System.Globalization.CultureInfo.GetCultureInfo("en"), random: new System.Random(), emergency: false, allowedSubsts: null);
                var ssml = speech.GetSsml();

                var data = await manager.SpeakAsync(ssml);
                // Null or empty audio from the service ends the call without opening a device.
                if (data == null || data.Length == 0)
                {
                    return;
                }

                // Piecewise gain: 0 to 0.8 is scaled by 0.625 so 0.8 gives 0.5, and above 0.8
                // rises with slope 2.5 so 1.0 gives 1.0; for example 0.4 gives 0.25 and 0.9 gives
                // 0.75. Zero or negative input gives silence, and no input keeps full gain.
                float volume = 1.0f;
                if (userVolume.HasValue)
                {
                    var v = userVolume.Value;
                    if (v <= 0.0) volume = 0f;
                    else if (v <= 0.8) volume = (float)(v * 0.625);
                    else volume = (float)(0.5 + (v - 0.8) * 2.5);
                }

                // ConfigureAwait(false) lets the continuation run off the UI thread, which is fine
                // because nothing after it touches controls.
                await PlayMp3BytesInBackground(data, volume).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// SpaceTrafficControlOptions and its ShipAI must be non-null here, since they are
        /// dereferenced directly.
        /// </summary>
        public void LoadFromOptions(EliteG19sOptions options, System.Collections.Generic.Dictionary<EliteG19s.Memories.MemoryKey, EliteG19s.Memories.Memory> memories)
        {
            // Helper to ensure control-bound values are within the control's allowed range.
            decimal SafeVolume(float value, float defaultValue)
            {
                // Convert.ToDecimal throws on NaN or infinity, and NumericUpDown.Value throws when
                // a value lies outside Minimum..Maximum, so both kinds of bad values are replaced
                // by the default; for example a stored 1.5 shows the default instead of raising.
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    return Convert.ToDecimal(defaultValue);
                }
                if (value < 0f || value > 1f)
                {
                    return Convert.ToDecimal(defaultValue);
                }
                return Convert.ToDecimal(value);
            }

            this.options = options;
            PopulateGeneralAudioDevice(options);
            ControlWindowsMediaCheckBox.Checked = options.ControlWindowsMedia;
            // A freshly constructed options object supplies the fallback values that SafeVolume
            // uses.
            var defaults = new SpaceTrafficControlOptions();
            DefaultTrafficVolumeControl.Value = SafeVolume(options.SpaceTrafficControlOptions.Volume, defaults.Volume);
            DefaultNpcVolumeControl.Value = SafeVolume(options.SpaceTrafficControlOptions.NPCVolume, defaults.NPCVolume);
            DefaultCmdrVolumeControl.Value = SafeVolume(options.SpaceTrafficControlOptions.CMDRVolume, defaults.CMDRVolume);
            DefaultShipComputerVolumeControl.Value = SafeVolume(options.SpaceTrafficControlOptions.ShipAI.SpeechVolume, defaults.ShipAI.SpeechVolume);
        }

        /// <summary>
        /// Reverse of LoadFromOptions; the spinner limits keep each written volume within the range
        /// LoadFromOptions accepts.
        /// </summary>
        public void ApplyToOptions(EliteG19sOptions options, System.Collections.Generic.Dictionary<EliteG19s.Memories.MemoryKey, EliteG19s.Memories.Memory> memories)
        {
            options.ControlWindowsMedia = ControlWindowsMediaCheckBox.Checked;

            options.SpaceTrafficControlOptions.Volume = Convert.ToSingle(DefaultTrafficVolumeControl.Value);
            options.SpaceTrafficControlOptions.NPCVolume = Convert.ToSingle(DefaultNpcVolumeControl.Value);
            options.SpaceTrafficControlOptions.CMDRVolume = Convert.ToSingle(DefaultCmdrVolumeControl.Value);
            options.SpaceTrafficControlOptions.ShipAI.SpeechVolume = Convert.ToSingle(DefaultShipComputerVolumeControl.Value);

            // The Default Device entry carries an empty ID and no selection yields null, so both
            // are stored as an empty string.
            var selectedDeviceId = cmbGeneralAudioDevice.SelectedValue as string;
            options.AudioDeviceId = selectedDeviceId ?? string.Empty;
        }

        /// <summary>
        /// Lists active playback endpoints with a Default Device entry first and reselects the
        /// saved device; an enumeration failure is traced and leaves the combo box as it was.
        /// </summary>
        private void PopulateGeneralAudioDevice(EliteG19sOptions options)
        {
            try
            {
                using (var devEnum = new MMDeviceEnumerator())
                {
                    var devices = devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                    // ValueMember and DisplayMember are set before DataSource so the binding uses
                    // ID as the value and FriendlyName as the text.
                    cmbGeneralAudioDevice.ValueMember = "ID";
                    cmbGeneralAudioDevice.DisplayMember = "FriendlyName";
                    var list = devices.Select(d => new { d.ID, d.FriendlyName }).ToList();
                    // Index 0 holds the empty-ID entry that ApplyToOptions stores as the default
                    // device.
                    list.Insert(0, new { ID = "", FriendlyName = "Default Device" });
                    cmbGeneralAudioDevice.DataSource = list;

                    // An empty saved ID skips the lookup and keeps the first entry.
                    if (!string.IsNullOrEmpty(options.AudioDeviceId))
                    {
                        cmbGeneralAudioDevice.SelectedValue = options.AudioDeviceId;
                    }

                    // If no entry ends up selected, for example because the saved device is no
                    // longer listed, the Default Device entry is chosen.
                    if (cmbGeneralAudioDevice.SelectedIndex < 0)
                    {
                        cmbGeneralAudioDevice.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit dispose, not during
            // finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer-created controls; the binder properties above expose some of them.
        /// </summary>
        private Label lblPageTitle;
        private InfoControl infoVolumeDefaultsHelp;
        private TableLayoutPanel tblVolumeDefaults;
        private Label lblGeneralAudioDevice;
        private ComboBox cmbGeneralAudioDevice;
        private Label lblControlWindowsMedia;
        private EliteCheckBox chkControlWindowsMedia;
        private Label lblDefaultTrafficVolume;
        private NumericUpDown numDefaultTrafficVolume;
        private Button btnTestDefaultTrafficVolume;
        private Label lblDefaultNPCVolume;
        private NumericUpDown numDefaultNPCVolume;
        private Button btnTestDefaultNPCVolume;
        private Label lblDefaultCMDRVolume;
        private NumericUpDown numDefaultCMDRVolume;
        private Button btnTestDefaultCMDRVolume;
        private Label lblDefaultShipComputerVolume;
        private NumericUpDown numDefaultShipComputerVolume;
        private Button btnTestDefaultShipComputerVolume;

        /// <summary>
        /// Builds a three-column table (label 55%, input 30%, Test button 15%) with one row per
        /// setting. Layout is suspended and the spinners are wrapped in BeginInit/EndInit, so their
        /// properties are applied together before any value is checked against Minimum and Maximum.
        /// Each spinner shows two decimal places, and each Test button's Click is wired to its
        /// handler here.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPageTitle = new Label();
            this.infoVolumeDefaultsHelp = new InfoControl();
            this.tblVolumeDefaults = new TableLayoutPanel();
            this.lblGeneralAudioDevice = new Label();
            this.cmbGeneralAudioDevice = new ComboBox();
            this.lblControlWindowsMedia = new Label();
            this.chkControlWindowsMedia = new EliteCheckBox();
            this.lblDefaultTrafficVolume = new Label();
            this.numDefaultTrafficVolume = new NumericUpDown();
            this.btnTestDefaultTrafficVolume = new Button();
            this.lblDefaultNPCVolume = new Label();
            this.numDefaultNPCVolume = new NumericUpDown();
            this.btnTestDefaultNPCVolume = new Button();
            this.lblDefaultCMDRVolume = new Label();
            this.numDefaultCMDRVolume = new NumericUpDown();
            this.btnTestDefaultCMDRVolume = new Button();
            this.lblDefaultShipComputerVolume = new Label();
            this.numDefaultShipComputerVolume = new NumericUpDown();
            this.btnTestDefaultShipComputerVolume = new Button();
            this.tblVolumeDefaults.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultTrafficVolume)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultNPCVolume)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultCMDRVolume)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultShipComputerVolume)).BeginInit();
            this.SuspendLayout();
            // 
            // lblPageTitle
            // 
            this.lblPageTitle.AutoSize = true;
            this.lblPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
            this.lblPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
            this.lblPageTitle.Location = new Point(12, 12);
            this.lblPageTitle.Margin = new Padding(3, 0, 3, 8);
            this.lblPageTitle.Name = "lblPageTitle";
            this.lblPageTitle.Size = new Size(218, 24);
            this.lblPageTitle.TabIndex = 0;
            this.lblPageTitle.Text = "Default Volume Levels";
            // 
            // infoVolumeDefaultsHelp
            // 
            this.infoVolumeDefaultsHelp.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.infoVolumeDefaultsHelp.BackColor = Color.Transparent;
            this.infoVolumeDefaultsHelp.Location = new Point(568, 12);
            this.infoVolumeDefaultsHelp.Name = "infoVolumeDefaultsHelp";
            this.infoVolumeDefaultsHelp.Size = new Size(24, 24);
            this.infoVolumeDefaultsHelp.TabIndex = 1;
            this.infoVolumeDefaultsHelp.Text = "Set default volume levels for various audio sources here. These defaults will be used when no specific volume settings are configured for a particular source.";
            // 
            // tblVolumeDefaults
            // 
            this.tblVolumeDefaults.Anchor = ((AnchorStyles)(((AnchorStyles.Top
                | AnchorStyles.Left)
                | AnchorStyles.Right)));
            this.tblVolumeDefaults.ColumnCount = 3;
            this.tblVolumeDefaults.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            this.tblVolumeDefaults.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            this.tblVolumeDefaults.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            this.tblVolumeDefaults.Controls.Add(this.lblGeneralAudioDevice, 0, 1);
            this.tblVolumeDefaults.Controls.Add(this.cmbGeneralAudioDevice, 1, 1);
            this.tblVolumeDefaults.Controls.Add(this.lblControlWindowsMedia, 0, 2);
            this.tblVolumeDefaults.Controls.Add(this.chkControlWindowsMedia, 1, 2);
            this.tblVolumeDefaults.Controls.Add(this.lblDefaultTrafficVolume, 0, 3);
            this.tblVolumeDefaults.Controls.Add(this.numDefaultTrafficVolume, 1, 3);
            this.tblVolumeDefaults.Controls.Add(this.btnTestDefaultTrafficVolume, 2, 3);
            this.tblVolumeDefaults.Controls.Add(this.lblDefaultNPCVolume, 0, 4);
            this.tblVolumeDefaults.Controls.Add(this.numDefaultNPCVolume, 1, 4);
            this.tblVolumeDefaults.Controls.Add(this.btnTestDefaultNPCVolume, 2, 4);
            this.tblVolumeDefaults.Controls.Add(this.lblDefaultCMDRVolume, 0, 5);
            this.tblVolumeDefaults.Controls.Add(this.numDefaultCMDRVolume, 1, 5);
            this.tblVolumeDefaults.Controls.Add(this.btnTestDefaultCMDRVolume, 2, 5);
            this.tblVolumeDefaults.Controls.Add(this.lblDefaultShipComputerVolume, 0, 6);
            this.tblVolumeDefaults.Controls.Add(this.numDefaultShipComputerVolume, 1, 6);
            this.tblVolumeDefaults.Controls.Add(this.btnTestDefaultShipComputerVolume, 2, 6);
            this.tblVolumeDefaults.Location = new Point(12, 48);
            this.tblVolumeDefaults.Name = "tblVolumeDefaults";
            this.tblVolumeDefaults.RowCount = 9;
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle());
            this.tblVolumeDefaults.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tblVolumeDefaults.Size = new Size(582, 300);
            this.tblVolumeDefaults.TabIndex = 2;
            // 
            // lblGeneralAudioDevice
            // 
            this.lblGeneralAudioDevice.AutoSize = true;
            this.lblGeneralAudioDevice.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblGeneralAudioDevice.Location = new Point(3, 8);
            this.lblGeneralAudioDevice.Margin = new Padding(3, 8, 3, 8);
            this.lblGeneralAudioDevice.Name = "lblGeneralAudioDevice";
            this.lblGeneralAudioDevice.Size = new Size(141, 20);
            this.lblGeneralAudioDevice.TabIndex = 1;
            this.lblGeneralAudioDevice.Text = "General Audio Out";
            // 
            // cmbGeneralAudioDevice
            // 
            this.cmbGeneralAudioDevice.BackColor = Color.FromArgb(29, 16, 14);
            this.tblVolumeDefaults.SetColumnSpan(this.cmbGeneralAudioDevice, 2);
            this.cmbGeneralAudioDevice.Dock = DockStyle.Fill;
            this.cmbGeneralAudioDevice.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbGeneralAudioDevice.FlatStyle = FlatStyle.Flat;
            this.cmbGeneralAudioDevice.ForeColor = Color.FromArgb(255, 127, 0);
            this.cmbGeneralAudioDevice.FormattingEnabled = true;
            this.cmbGeneralAudioDevice.Location = new Point(323, 3);
            this.cmbGeneralAudioDevice.Name = "cmbGeneralAudioDevice";
            this.cmbGeneralAudioDevice.Size = new Size(256, 28);
            this.cmbGeneralAudioDevice.TabIndex = 2;
            // 
            // lblControlWindowsMedia
            // 
            this.lblControlWindowsMedia.AutoSize = true;
            this.lblControlWindowsMedia.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblControlWindowsMedia.Location = new Point(3, 44);
            this.lblControlWindowsMedia.Margin = new Padding(3, 8, 3, 8);
            this.lblControlWindowsMedia.Name = "lblControlWindowsMedia";
            this.lblControlWindowsMedia.Size = new Size(186, 20);
            this.lblControlWindowsMedia.TabIndex = 2;
            this.lblControlWindowsMedia.Text = "Control Windows Media";
            // 
            // chkControlWindowsMedia
            // 
            this.chkControlWindowsMedia.Anchor = AnchorStyles.Left;
            this.chkControlWindowsMedia.AutoSize = true;
            this.chkControlWindowsMedia.BackColor = Color.Transparent;
            this.chkControlWindowsMedia.Font = new Font("Microsoft Sans Serif", 12F);
            this.chkControlWindowsMedia.ForeColor = Color.FromArgb(255, 127, 0);
            this.chkControlWindowsMedia.Location = new Point(323, 44);
            this.chkControlWindowsMedia.Name = "chkControlWindowsMedia";
            this.chkControlWindowsMedia.Size = new Size(19, 19);
            this.chkControlWindowsMedia.TabIndex = 3;
            // 
            // lblDefaultTrafficVolume
            // 
            this.lblDefaultTrafficVolume.AutoSize = true;
            this.lblDefaultTrafficVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblDefaultTrafficVolume.Location = new Point(3, 80);
            this.lblDefaultTrafficVolume.Margin = new Padding(3, 8, 3, 8);
            this.lblDefaultTrafficVolume.Name = "lblDefaultTrafficVolume";
            this.lblDefaultTrafficVolume.Size = new Size(166, 20);
            this.lblDefaultTrafficVolume.TabIndex = 4;
            this.lblDefaultTrafficVolume.Text = "Traffic Control Volume";
            // 
            // numDefaultTrafficVolume
            // 
            this.numDefaultTrafficVolume.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom));
            this.numDefaultTrafficVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.numDefaultTrafficVolume.DecimalPlaces = 2;
            this.numDefaultTrafficVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.numDefaultTrafficVolume.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numDefaultTrafficVolume.Location = new Point(323, 78);
            this.numDefaultTrafficVolume.Margin = new Padding(3, 6, 3, 6);
            this.numDefaultTrafficVolume.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numDefaultTrafficVolume.Name = "numDefaultTrafficVolume";
            this.numDefaultTrafficVolume.Size = new Size(168, 26);
            this.numDefaultTrafficVolume.TabIndex = 4;
            // 
            // btnTestDefaultTrafficVolume
            // 
            this.btnTestDefaultTrafficVolume.AutoSize = true;
            this.btnTestDefaultTrafficVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.btnTestDefaultTrafficVolume.FlatStyle = FlatStyle.Flat;
            this.btnTestDefaultTrafficVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnTestDefaultTrafficVolume.Location = new Point(497, 75);
            this.btnTestDefaultTrafficVolume.Name = "btnTestDefaultTrafficVolume";
            this.btnTestDefaultTrafficVolume.Size = new Size(81, 32);
            this.btnTestDefaultTrafficVolume.TabIndex = 6;
            this.btnTestDefaultTrafficVolume.Text = "Test";
            this.btnTestDefaultTrafficVolume.UseVisualStyleBackColor = false;
            this.btnTestDefaultTrafficVolume.Click += this.btnTestDefaultTrafficVolume_Click;
            // 
            // lblDefaultNPCVolume
            // 
            this.lblDefaultNPCVolume.AutoSize = true;
            this.lblDefaultNPCVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblDefaultNPCVolume.Location = new Point(3, 122);
            this.lblDefaultNPCVolume.Margin = new Padding(3, 8, 3, 8);
            this.lblDefaultNPCVolume.Name = "lblDefaultNPCVolume";
            this.lblDefaultNPCVolume.Size = new Size(143, 20);
            this.lblDefaultNPCVolume.TabIndex = 5;
            this.lblDefaultNPCVolume.Text = "NPC Voice Volume";
            // 
            // numDefaultNPCVolume
            // 
            this.numDefaultNPCVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.numDefaultNPCVolume.DecimalPlaces = 2;
            this.numDefaultNPCVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.numDefaultNPCVolume.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numDefaultNPCVolume.Location = new Point(323, 120);
            this.numDefaultNPCVolume.Margin = new Padding(3, 6, 3, 6);
            this.numDefaultNPCVolume.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numDefaultNPCVolume.Name = "numDefaultNPCVolume";
            this.numDefaultNPCVolume.Size = new Size(168, 26);
            this.numDefaultNPCVolume.TabIndex = 5;
            // 
            // btnTestDefaultNPCVolume
            // 
            this.btnTestDefaultNPCVolume.AutoSize = true;
            this.btnTestDefaultNPCVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.btnTestDefaultNPCVolume.FlatStyle = FlatStyle.Flat;
            this.btnTestDefaultNPCVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnTestDefaultNPCVolume.Location = new Point(497, 117);
            this.btnTestDefaultNPCVolume.Name = "btnTestDefaultNPCVolume";
            this.btnTestDefaultNPCVolume.Size = new Size(81, 32);
            this.btnTestDefaultNPCVolume.TabIndex = 7;
            this.btnTestDefaultNPCVolume.Text = "Test";
            this.btnTestDefaultNPCVolume.UseVisualStyleBackColor = false;
            this.btnTestDefaultNPCVolume.Click += this.btnTestDefaultNPCVolume_Click;
            // 
            // lblDefaultCMDRVolume
            // 
            this.lblDefaultCMDRVolume.AutoSize = true;
            this.lblDefaultCMDRVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblDefaultCMDRVolume.Location = new Point(3, 160);
            this.lblDefaultCMDRVolume.Margin = new Padding(3, 8, 3, 8);
            this.lblDefaultCMDRVolume.Name = "lblDefaultCMDRVolume";
            this.lblDefaultCMDRVolume.Size = new Size(154, 20);
            this.lblDefaultCMDRVolume.TabIndex = 6;
            this.lblDefaultCMDRVolume.Text = "Commander Volume";
            // 
            // numDefaultCMDRVolume
            // 
            this.numDefaultCMDRVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.numDefaultCMDRVolume.DecimalPlaces = 2;
            this.numDefaultCMDRVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.numDefaultCMDRVolume.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numDefaultCMDRVolume.Location = new Point(323, 158);
            this.numDefaultCMDRVolume.Margin = new Padding(3, 6, 3, 6);
            this.numDefaultCMDRVolume.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numDefaultCMDRVolume.Name = "numDefaultCMDRVolume";
            this.numDefaultCMDRVolume.Size = new Size(168, 26);
            this.numDefaultCMDRVolume.TabIndex = 6;
            // 
            // btnTestDefaultCMDRVolume
            // 
            this.btnTestDefaultCMDRVolume.AutoSize = true;
            this.btnTestDefaultCMDRVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.btnTestDefaultCMDRVolume.FlatStyle = FlatStyle.Flat;
            this.btnTestDefaultCMDRVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnTestDefaultCMDRVolume.Location = new Point(497, 155);
            this.btnTestDefaultCMDRVolume.Name = "btnTestDefaultCMDRVolume";
            this.btnTestDefaultCMDRVolume.Size = new Size(81, 32);
            this.btnTestDefaultCMDRVolume.TabIndex = 8;
            this.btnTestDefaultCMDRVolume.Text = "Test";
            this.btnTestDefaultCMDRVolume.UseVisualStyleBackColor = false;
            this.btnTestDefaultCMDRVolume.Click += this.btnTestDefaultCMDRVolume_Click;
            // 
            // lblDefaultShipComputerVolume
            // 
            this.lblDefaultShipComputerVolume.AutoSize = true;
            this.lblDefaultShipComputerVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblDefaultShipComputerVolume.Location = new Point(3, 198);
            this.lblDefaultShipComputerVolume.Margin = new Padding(3, 8, 3, 8);
            this.lblDefaultShipComputerVolume.Name = "lblDefaultShipComputerVolume";
            this.lblDefaultShipComputerVolume.Size = new Size(217, 20);
            this.lblDefaultShipComputerVolume.TabIndex = 7;
            this.lblDefaultShipComputerVolume.Text = "Ship Computer Voice Volume";
            // 
            // numDefaultShipComputerVolume
            // 
            this.numDefaultShipComputerVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.numDefaultShipComputerVolume.DecimalPlaces = 2;
            this.numDefaultShipComputerVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.numDefaultShipComputerVolume.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numDefaultShipComputerVolume.Location = new Point(323, 196);
            this.numDefaultShipComputerVolume.Margin = new Padding(3, 6, 3, 6);
            this.numDefaultShipComputerVolume.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numDefaultShipComputerVolume.Name = "numDefaultShipComputerVolume";
            this.numDefaultShipComputerVolume.Size = new Size(168, 26);
            this.numDefaultShipComputerVolume.TabIndex = 7;
            // 
            // btnTestDefaultShipComputerVolume
            // 
            this.btnTestDefaultShipComputerVolume.AutoSize = true;
            this.btnTestDefaultShipComputerVolume.BackColor = Color.FromArgb(29, 16, 14);
            this.btnTestDefaultShipComputerVolume.FlatStyle = FlatStyle.Flat;
            this.btnTestDefaultShipComputerVolume.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnTestDefaultShipComputerVolume.Location = new Point(497, 193);
            this.btnTestDefaultShipComputerVolume.Name = "btnTestDefaultShipComputerVolume";
            this.btnTestDefaultShipComputerVolume.Size = new Size(81, 32);
            this.btnTestDefaultShipComputerVolume.TabIndex = 9;
            this.btnTestDefaultShipComputerVolume.Text = "Test";
            this.btnTestDefaultShipComputerVolume.UseVisualStyleBackColor = false;
            this.btnTestDefaultShipComputerVolume.Click += this.btnTestDefaultShipComputerVolume_Click;
            // 
            // VolumeDefaultsSettingsPageControl
            // 
            this.AutoScaleDimensions = new SizeF(9F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.lblPageTitle);
            this.Controls.Add(this.infoVolumeDefaultsHelp);
            this.Controls.Add(this.tblVolumeDefaults);
            this.Font = new Font("Microsoft Sans Serif", 12F);
            this.Name = "VolumeDefaultsSettingsPageControl";
            this.Size = new Size(593, 381);
            this.tblVolumeDefaults.ResumeLayout(false);
            this.tblVolumeDefaults.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultTrafficVolume)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultNPCVolume)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultCMDRVolume)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDefaultShipComputerVolume)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
