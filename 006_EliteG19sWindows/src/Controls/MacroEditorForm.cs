using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Input;
using EliteG19s.Macros;
using EliteG19s.Windows.Controls.StepEditors;

namespace EliteG19s.Windows.Controls
{
    /// <summary>
    /// Edits a macro's name, enabled flag, hotkey and steps. The macro is changed in place on OK
    /// only.
    /// </summary>
    internal class MacroEditorForm : Form
    {
        private static readonly Color Back = Color.FromArgb(29, 16, 14);
        private static readonly Color Fore = Color.FromArgb(255, 127, 0);
        private readonly Macro macro;
        private readonly TextBox txtName = new() { Dock = DockStyle.Top, BackColor = Back, ForeColor = Fore };
        private readonly EliteCheckBox chkEnabled = new() { Dock = DockStyle.Top, Text = "Enabled", Height = 30 };
        private readonly HotkeyEditor hotkeyEditor = new() { Dock = DockStyle.Top };
        private readonly ListBox lstSteps = new() { Dock = DockStyle.Fill, BackColor = Back, ForeColor = Fore, DisplayMember = nameof(ActionStep.StepType), IntegralHeight = false };
        private readonly Panel editorHost = new() { Dock = DockStyle.Fill, AutoScroll = true };
        private StepEditorBase editor;
        private int editorIndex = -1;
        private bool updating;

        public MacroEditorForm(Macro macro)
        {
            this.macro = macro;
            Text = "Edit macro";
            BackColor = Color.FromArgb(10, 8, 9);
            ForeColor = Fore;
            Font = new Font("Microsoft Sans Serif", 12F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(820, 600);

            var stepButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
            AddButton(stepButtons, "Add", AddStep);
            AddButton(stepButtons, "Remove", () => ChangeSteps(i => lstSteps.Items.RemoveAt(i), 0));
            AddButton(stepButtons, "Up", () => ChangeSteps(i => MoveStep(i, -1), -1));
            AddButton(stepButtons, "Down", () => ChangeSteps(i => MoveStep(i, 1), 1));
            var stepsPanel = new Panel { Dock = DockStyle.Left, Width = 350, Padding = new Padding(0, 0, 8, 0) };
            stepsPanel.Controls.Add(lstSteps);
            stepsPanel.Controls.Add(stepButtons);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new EliteButton { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var ok = new EliteButton { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            bar.Controls.AddRange(new Control[] { cancel, ok });
            AcceptButton = ok;
            CancelButton = cancel;

            // Docked controls are laid out last-added first: header rows top-down, then the steps.
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            body.Controls.Add(editorHost);
            body.Controls.Add(stepsPanel);
            body.Controls.Add(new Label { Text = "Steps", Dock = DockStyle.Top, Height = 28 });
            body.Controls.Add(hotkeyEditor);
            body.Controls.Add(new Label { Text = "Hotkey", Dock = DockStyle.Top, Height = 28 });
            body.Controls.Add(chkEnabled);
            body.Controls.Add(txtName);
            body.Controls.Add(new Label { Text = "Name", Dock = DockStyle.Top, Height = 28 });
            Controls.Add(body);
            Controls.Add(bar);

            txtName.Text = macro.Name;
            chkEnabled.Checked = macro.IsEnabled;
            hotkeyEditor.Hotkey = macro.Hotkey;
            foreach (ActionStep step in macro.Steps ?? Enumerable.Empty<ActionStep>()) lstSteps.Items.Add(step);
            lstSteps.SelectedIndexChanged += (_, _) => ShowStep();
            if (lstSteps.Items.Count > 0) lstSteps.SelectedIndex = 0;
        }

        public void SetDevicePickerService(IDevicePickerService service) => hotkeyEditor.SetDevicePickerService(service);

        private static void AddButton(Control bar, string text, Action action)
        {
            var button = new EliteButton { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            bar.Controls.Add(button);
        }

        private void AddStep()
        {
            using var picker = new StepTypePickerForm();
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            using StepEditorBase fresh = ConditionalEditor.CreateEditor(picker.SelectedType);
            if (fresh == null) return;
            ChangeSteps(_ => lstSteps.Items.Add(fresh.GetStep()), int.MaxValue);
        }

        private void MoveStep(int index, int delta)
        {
            int to = index + delta;
            if (to < 0 || to >= lstSteps.Items.Count) return;
            object step = lstSteps.Items[index];
            lstSteps.Items.RemoveAt(index);
            lstSteps.Items.Insert(to, step);
        }

        /// <summary>
        /// Keeps the open editor's step, changes the list and selects the step at the selected
        /// index plus <paramref name="selectDelta"/> (clamped; int.MaxValue selects the last).
        /// </summary>
        private void ChangeSteps(Action<int> change, int selectDelta)
        {
            int selected = lstSteps.SelectedIndex;
            if (selected < 0 && selectDelta != int.MaxValue) return;
            StoreEditor();
            updating = true;
            change(selected);
            int target = selectDelta == int.MaxValue ? lstSteps.Items.Count - 1 : selected + selectDelta;
            lstSteps.SelectedIndex = Math.Max(-1, Math.Min(lstSteps.Items.Count - 1, Math.Max(0, target)));
            updating = false;
            editorIndex = -1;
            ShowStep();
        }

        private void StoreEditor()
        {
            if (editor == null || editorIndex < 0 || editorIndex >= lstSteps.Items.Count) return;
            bool wasUpdating = updating;
            updating = true;
            lstSteps.Items[editorIndex] = editor.GetStep();
            updating = wasUpdating;
        }

        private void ShowStep()
        {
            if (updating) return;
            StoreEditor();
            editorHost.Controls.Clear();
            editor?.Dispose();
            editor = null;
            editorIndex = lstSteps.SelectedIndex;
            if (editorIndex < 0 || lstSteps.Items[editorIndex] is not ActionStep step) return;
            editor = ConditionalEditor.CreateEditor(step.StepType);
            if (editor == null) return;
            editor.SetStep(step);
            editor.Dock = DockStyle.Fill;
            editorHost.Controls.Add(editor);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult != DialogResult.OK) return;
            StoreEditor();
            macro.Name = txtName.Text;
            macro.IsEnabled = chkEnabled.Checked;
            macro.Hotkey = hotkeyEditor.Hotkey;
            macro.Steps = lstSteps.Items.Cast<ActionStep>().ToList();
        }
    }
}
