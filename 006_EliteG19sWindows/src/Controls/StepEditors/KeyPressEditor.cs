/*
 * Edits a key-press macro step: the user focuses the text box and presses a key, and the editor
 * records that key and mirrors the held Ctrl, Shift, Alt and Win state into four checkboxes. The
 * checkboxes are the only store of modifiers, and _selectedKey holds the main key. Any checkbox
 * change rebuilds the displayed combo text. GetStep and SetStep turn that state into a
 * KeyPressActionStep and back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InputSimulator;
using StepModifierKeys = InputSimulator.ModifierKeys;

namespace EliteG19s.Windows.Controls.StepEditors
{
    public class KeyPressEditor : StepEditorBase
    {
        private TextBox txtKeyCombo=null!;
        private Label lblKeyCombo=null!;
        private CheckBox chkShift=null!;
        private CheckBox chkCtrl=null!;
        private CheckBox chkAlt=null!;
        private CheckBox chkWin=null!;
        private VirtualKeyShort _selectedKey;

        public KeyPressEditor()
        {
            InitializeComponent();

            // Handle key input
            txtKeyCombo.KeyDown += TxtKeyCombo_KeyDown;
            txtKeyCombo.KeyPress += TxtKeyCombo_KeyPress;
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                txtKeyCombo?.Dispose();
                lblKeyCombo?.Dispose();
                chkShift?.Dispose();
                chkCtrl?.Dispose();
                chkAlt?.Dispose();
                chkWin?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void TxtKeyCombo_KeyDown(object? sender, KeyEventArgs e)
        {
            // Stops the keystroke from being typed into the box, so its text comes only from
            // UpdateDisplayText.
            e.SuppressKeyPress=true;

            // Ignore modifier keys themselves
            if(e.KeyCode==Keys.ShiftKey||e.KeyCode==Keys.ControlKey||e.KeyCode==Keys.Menu||
                e.KeyCode==Keys.LShiftKey||e.KeyCode==Keys.RShiftKey||
                e.KeyCode==Keys.LControlKey||e.KeyCode==Keys.RControlKey||
                e.KeyCode==Keys.LMenu||e.KeyCode==Keys.RMenu||
                e.KeyCode==Keys.LWin||e.KeyCode==Keys.RWin)
            {
                // Pressing a modifier alone keeps the previous key and checkbox states, so a combo
                // such as Ctrl + A is recorded when A arrives.
                return;
            }

            // KeyCode holds the key without the modifier flag bits, so only the bare key is
            // stored.
            _selectedKey=(VirtualKeyShort)e.KeyCode;
            chkShift.Checked=e.Shift;
            chkCtrl.Checked=e.Control;
            chkAlt.Checked=e.Alt;

            // Check for Win keys using Windows API
            var winPressed=(NativeMethods.GetKeyState(0x5B)&0x8000)!=0||
                          (NativeMethods.GetKeyState(0x5C)&0x8000)!=0;
            // KeyEventArgs has no Win flag, so both Win key codes are polled with GetKeyState,
            // whose high bit (0x8000) is set while that key is down.
            chkWin.Checked=winPressed;

            // Each Checked change above may already have refreshed the text, but a new key with
            // unchanged modifiers fires no event, so this call is still needed.
            UpdateDisplayText();
        }

        private void UpdateDisplayText()
        {
            // Modifiers appear in a fixed order before the key; for example, Shift and Ctrl held
            // with A gives "Ctrl + Shift + A".
            var parts = new System.Collections.Generic.List<string>();
            if(chkCtrl.Checked) parts.Add("Ctrl");
            if(chkShift.Checked) parts.Add("Shift");
            if(chkAlt.Checked) parts.Add("Alt");
            if(chkWin.Checked) parts.Add("Win");
            parts.Add(_selectedKey.ToString());
            txtKeyCombo.Text=string.Join(" + ", parts);
        }

        private void InitializeComponent()
        {
            lblKeyCombo=new Label();
            txtKeyCombo=new TextBox();
            chkShift=new CheckBox();
            chkCtrl=new CheckBox();
            chkAlt=new CheckBox();
            chkWin=new CheckBox();
            SuspendLayout();
            // 
            // lblKeyCombo
            // 
            lblKeyCombo.AutoSize=true;
            lblKeyCombo.Location=new System.Drawing.Point(3, 6);
            lblKeyCombo.Name="lblKeyCombo";
            lblKeyCombo.Size=new System.Drawing.Size(94, 20);
            lblKeyCombo.TabIndex=0;
            lblKeyCombo.Text="Key Combo:";
            // 
            // txtKeyCombo
            // 
            txtKeyCombo.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            txtKeyCombo.BackColor=Color.FromArgb(29, 16, 14);
            txtKeyCombo.ForeColor=Color.FromArgb(255, 127, 0);
            txtKeyCombo.Location=new System.Drawing.Point(103, 3);
            txtKeyCombo.Name="txtKeyCombo";
            txtKeyCombo.Size=new System.Drawing.Size(346, 26);
            txtKeyCombo.TabIndex=1;
            txtKeyCombo.Text= "Click here and press a key..." ;
            // 
            // chkShift
            // 
            chkShift.AutoSize=true;
            chkShift.Location=new System.Drawing.Point(103, 29);
            chkShift.Name="chkShift";
            chkShift.Size=new Size(61, 24);
            chkShift.TabIndex=2;
            chkShift.Text="Shift";
            chkShift.UseVisualStyleBackColor=true;
            chkShift.CheckedChanged+=ChkModifier_CheckedChanged;
            // 
            // chkCtrl
            // 
            chkCtrl.AutoSize=true;
            chkCtrl.Location=new System.Drawing.Point(165, 29);
            chkCtrl.Name="chkCtrl";
            chkCtrl.Size=new Size(52, 24);
            chkCtrl.TabIndex=3;
            chkCtrl.Text="Ctrl";
            chkCtrl.UseVisualStyleBackColor=true;
            chkCtrl.CheckedChanged+=ChkModifier_CheckedChanged;
            // 
            // chkAlt
            // 
            chkAlt.AutoSize=true;
            chkAlt.Location=new System.Drawing.Point(218, 29);
            chkAlt.Name="chkAlt";
            chkAlt.Size=new Size(47, 24);
            chkAlt.TabIndex=4;
            chkAlt.Text="Alt";
            chkAlt.UseVisualStyleBackColor=true;
            chkAlt.CheckedChanged+=ChkModifier_CheckedChanged;
            // 
            // chkWin
            // 
            chkWin.AutoSize=true;
            chkWin.Location=new System.Drawing.Point(266, 29);
            chkWin.Name="chkWin";
            chkWin.Size=new Size(55, 24);
            chkWin.TabIndex=5;
            chkWin.Text="Win";
            chkWin.UseVisualStyleBackColor=true;
            chkWin.CheckedChanged+=ChkModifier_CheckedChanged;
            // 
            // KeyPressEditor
            // 
            BackColor=Color.FromArgb(10, 8, 9);
            Controls.Add(chkWin);
            Controls.Add(chkAlt);
            Controls.Add(chkCtrl);
            Controls.Add(chkShift);
            Controls.Add(txtKeyCombo);
            Controls.Add(lblKeyCombo);
            Font=new System.Drawing.Font("Microsoft Sans Serif", 12F);
            ForeColor=System.Drawing.Color.FromArgb(255, 127, 0);
            Name="KeyPressEditor";
            Size=new Size(452, 60);
            ResumeLayout(false);
            PerformLayout();
        }

        public override Macros.ActionStep GetStep()
        {
            // Each checked box ORs in its flag, so Ctrl and Alt give Control | Alt.
            var modifiers = StepModifierKeys.None;
            if (chkCtrl.Checked) modifiers |= StepModifierKeys.Control;
            if (chkShift.Checked) modifiers |= StepModifierKeys.Shift;
            if (chkAlt.Checked) modifiers |= StepModifierKeys.Alt;
            if (chkWin.Checked) modifiers |= StepModifierKeys.Windows;

            return new Macros.KeyPressActionStep
            {
                VirtualKey = _selectedKey,
                Modifiers = modifiers
            };
        }

        public override void SetStep(Macros.ActionStep step)
        {
            // Steps of any other type are ignored and leave the editor unchanged.
            if (step is Macros.KeyPressActionStep kpStep)
            {
                _selectedKey = kpStep.VirtualKey;
                chkCtrl.Checked = (kpStep.Modifiers & StepModifierKeys.Control) == StepModifierKeys.Control;
                chkShift.Checked = (kpStep.Modifiers & StepModifierKeys.Shift) == StepModifierKeys.Shift;
                chkAlt.Checked = (kpStep.Modifiers & StepModifierKeys.Alt) == StepModifierKeys.Alt;
                chkWin.Checked = (kpStep.Modifiers & StepModifierKeys.Windows) == StepModifierKeys.Windows;
                UpdateDisplayText();
            }
        }

        private void TxtKeyCombo_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Discards the character so nothing typed reaches the text box.
            e.Handled = true;
        }

        private void ChkModifier_CheckedChanged(object? sender, EventArgs e)
        {
            UpdateDisplayText();
        }
    }
}
