using System;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Macros;
using EliteJournalReader.Events;

namespace EliteG19s.Windows.Controls.StepEditors
{
    /// <summary>
    /// Picks a game action by its binding name; names not in the list can be typed.
    /// </summary>
    public class GameActionEditor : StepEditorBase
    {
        private readonly ComboBox cmbAction;

        public GameActionEditor()
        {
            cmbAction = AddRow(CreateTable(), "Game action:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown });
            cmbAction.Items.AddRange(Utilities.GameActions.All.Cast<object>().ToArray());
        }

        public override ActionStep GetStep() => new GameActionStep { ActionName = cmbAction.Text };

        public override void SetStep(ActionStep step)
        {
            if (step is GameActionStep game) cmbAction.Text = game.ActionName;
        }
    }

    /// <summary>
    /// Waits for one of several journal events (comma separated) or the timeout.
    /// </summary>
    public class WaitForJournalEventEditor : StepEditorBase
    {
        private readonly TextBox txtEvents;
        private readonly NumericUpDown numTimeout;

        public WaitForJournalEventEditor()
        {
            var table = CreateTable();
            txtEvents = AddRow(table, "Events:", new TextBox());
            numTimeout = AddRow(table, "Timeout (ms):", CreateNumber(600000));
        }

        public override ActionStep GetStep() => new WaitForJournalEventActionStep
        {
            EventNames = txtEvents.Text.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList(),
            TimeoutMs = (int)numTimeout.Value
        };

        public override void SetStep(ActionStep step)
        {
            if (step is not WaitForJournalEventActionStep wait) return;
            txtEvents.Text = string.Join(", ", wait.EventNames ?? Enumerable.Empty<string>());
            numTimeout.Value = Math.Max(0, Math.Min(numTimeout.Maximum, wait.TimeoutMs));
        }
    }

    /// <summary>
    /// Waits until the game's GUI focus (Status.json) has the chosen value or the timeout ends.
    /// </summary>
    public class WaitForGuiFocusEditor : StepEditorBase
    {
        private readonly ComboBox cmbFocus;
        private readonly NumericUpDown numTimeout;

        public WaitForGuiFocusEditor()
        {
            var table = CreateTable();
            cmbFocus = AddRow(table, "GUI focus:", CreateList(Enum.GetValues<StatusGuiFocus>().Cast<object>().ToArray()));
            numTimeout = AddRow(table, "Timeout (ms):", CreateNumber(600000));
        }

        public override ActionStep GetStep() => new WaitForGuiFocusActionStep
        {
            GuiFocus = cmbFocus.SelectedItem is StatusGuiFocus focus ? focus : default,
            TimeoutMs = (int)numTimeout.Value
        };

        public override void SetStep(ActionStep step)
        {
            if (step is not WaitForGuiFocusActionStep wait) return;
            cmbFocus.SelectedItem = wait.GuiFocus;
            numTimeout.Value = Math.Max(0, Math.Min(numTimeout.Maximum, wait.TimeoutMs));
        }
    }

    public class ClosePanelEditor : StepEditorBase
    {
        private readonly ComboBox cmbPanel;

        public ClosePanelEditor()
        {
            cmbPanel = AddRow(CreateTable(), "Panel:", CreateList(Enum.GetValues<MacroPanel>().Cast<object>().ToArray()));
        }

        public override ActionStep GetStep() => new ClosePanelActionStep { Panel = cmbPanel.SelectedItem is MacroPanel panel ? panel : default };

        public override void SetStep(ActionStep step)
        {
            if (step is ClosePanelActionStep close) cmbPanel.SelectedItem = close.Panel;
        }
    }

    /// <summary>
    /// Sets a macro variable from a literal, another variable or a data point.
    /// </summary>
    public class SetVariableEditor : StepEditorBase
    {
        private readonly TextBox txtName;
        private readonly MacroValueSourceEditor sourceEditor = new();

        public SetVariableEditor()
        {
            // Top-docked controls stack last-added first, so the name row goes above the source.
            Controls.Add(sourceEditor);
            txtName = AddRow(CreateTable(), "Variable:", new TextBox());
        }

        public override ActionStep GetStep() => new SetVariableActionStep { VariableName = txtName.Text, Source = sourceEditor.GetSource() };

        public override void SetStep(ActionStep step)
        {
            if (step is not SetVariableActionStep set) return;
            txtName.Text = set.VariableName;
            sourceEditor.SetSource(set.Source);
        }
    }
}
