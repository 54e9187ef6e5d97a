/*
 * Loads a voice profile into the form's controls when constructed and writes the edited values
 * back only when the form closes with OK. The form keeps the profile object it was given, so the
 * caller sees the changes in that same object after the form closes; on Cancel it is left
 * untouched.
 */
using System;
using System.Windows.Forms;
using SpaceTrafficControl;

namespace EliteG19s.Windows
{
    /// <summary>
    /// Edits a <see cref="VoiceOptions"/> profile's enabled state and pitch/rate range.
    /// </summary>
    internal partial class VoiceOptionsEditorForm : Form
    {
        private readonly VoiceOptions _options;

        public VoiceOptionsEditorForm(VoiceOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));

            InitializeComponent();

            chkEnabled.Checked = _options.IsEnabled;
            // Setting Value outside a control's Minimum or Maximum throws, as does casting a
            // non-finite double to decimal; then all four fields take a fresh VoiceOptions'
            // defaults, even ones already set.
            try
            {
                numMinPitch.Value = (decimal)_options.MinPitch;
                numMaxPitch.Value = (decimal)_options.MaxPitch;
                numMinRate.Value = (decimal)_options.MinRate;
                numMaxRate.Value = (decimal)_options.MaxRate;
            }
            catch
            {
                var defaults = new VoiceOptions();
                numMinPitch.Value = (decimal)defaults.MinPitch;
                numMaxPitch.Value = (decimal)defaults.MaxPitch;
                numMinRate.Value = (decimal)defaults.MinRate;
                numMaxRate.Value = (decimal)defaults.MaxRate;
            }
            Shown += VoiceOptionsEditorForm_Shown;
        }

        private void VoiceOptionsEditorForm_Shown(object? sender, EventArgs e)
        {
            try
            {
                BringToFront();
                Activate();
                this.TopMost = true;
                // TopMost is set on to pull the form above other windows, then posted off so it
                // stops staying on top once it has appeared.
                BeginInvoke((MethodInvoker)(() => { this.TopMost = false; }));
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The OK button's DialogResult is OK, so only that path copies values back.
            if (this.DialogResult == DialogResult.OK)
            {
                _options.IsEnabled = chkEnabled.Checked;
                _options.MinPitch = (double)numMinPitch.Value;
                _options.MaxPitch = (double)numMaxPitch.Value;
                _options.MinRate = (double)numMinRate.Value;
                _options.MaxRate = (double)numMaxRate.Value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each child is disposed in its own try so one failure does not stop the rest, and
                // its field is cleared afterwards.
                try { this.Shown -= VoiceOptionsEditorForm_Shown; } catch { }
                try { chkEnabled?.Dispose(); } catch { } finally { chkEnabled = null!; }
                try { numMinPitch?.Dispose(); } catch { } finally { numMinPitch = null!; }
                try { numMaxPitch?.Dispose(); } catch { } finally { numMaxPitch = null!; }
                try { numMinRate?.Dispose(); } catch { } finally { numMinRate = null!; }
                try { numMaxRate?.Dispose(); } catch { } finally { numMaxRate = null!; }
                try { btnOk?.Dispose(); } catch { } finally { btnOk = null!; }
                try { btnCancel?.Dispose(); } catch { } finally { btnCancel = null!; }
                // Any controls still in the collection are then disposed and the collection
                // emptied before the base dispose.
                try { foreach (Control c in this.Controls) { try { c.Dispose(); } catch { } } this.Controls.Clear(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
