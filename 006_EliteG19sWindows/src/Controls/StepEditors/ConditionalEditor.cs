/*
 * Edits a conditional step, which has a value source to test, an expected value, a flag that
 * clears the source after a successful child, and one nested child step. The child is edited by a
 * nested editor that CreateEditor builds from the child's step type. That editor can itself be a
 * ConditionalEditor, so conditionals nest to any depth and GetStep recurses through them. Changing
 * the child type combo replaces the child editor with one showing a default step of the new type.
 * When code selects a type through SetChildStep, the settingStep flag stops that replacement. The
 * clear flag is available only when the condition source is not a literal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Macros;

namespace EliteG19s.Windows.Controls.StepEditors;

public sealed class ConditionalEditor : StepEditorBase
{
    private readonly MacroValueSourceEditor conditionEditor;
    private readonly MacroScalarEditor expectedValueEditor;
    private readonly CheckBox clearAfterSuccessCheckBox;
    private readonly ComboBox childTypeComboBox;
    private readonly Panel childEditorPanel;
    /// <summary>
    /// Null only when CreateEditor has no editor for the child's step type; GetStep then rebuilds a
    /// default game-action child.
    /// </summary>
    private StepEditorBase? childEditor;
    /// <summary>
    /// Set while code changes the child type combo, so its SelectedIndexChanged handler does not
    /// rebuild the child editor.
    /// </summary>
    private bool settingStep;

    public ConditionalEditor()
    {
        BackColor = Color.FromArgb(10, 8, 9);
        ForeColor = Color.FromArgb(255, 127, 0);
        Font = new Font("Microsoft Sans Serif", 12F);
        AutoScroll = true;
        Dock = DockStyle.Fill;

        Label conditionLabel = CreateLabel("Condition source:");
        conditionLabel.Dock = DockStyle.Top;
        conditionEditor = new MacroValueSourceEditor();
        // Switching the condition between literal and non-literal sources re-evaluates whether the
        // clear checkbox may be used.
        conditionEditor.SourceTypeChanged += ConditionEditor_SourceTypeChanged;

        Label expectedLabel = CreateLabel("Expected value:");
        expectedLabel.Dock = DockStyle.Top;
        expectedValueEditor = new MacroScalarEditor();

        clearAfterSuccessCheckBox = new CheckBox
        {
            AutoSize = true,
            BackColor = Color.FromArgb(29, 16, 14),
            ForeColor = Color.FromArgb(255, 127, 0),
            Dock = DockStyle.Top,
            Text = "Clear variable or data point after successful child"
        };

        Label childLabel = CreateLabel("Child step:");
        childLabel.Dock = DockStyle.Top;

        TableLayoutPanel childHeader = new()
        {
            BackColor = BackColor,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Height = 32,
            RowCount = 1
        };
        childHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
        childHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        childHeader.Controls.Add(CreateLabel("Type:"), 0, 0);
        childTypeComboBox = CreateComboBox();
        // Items are boxed StepType values, so the handler can pattern-match SelectedItem as
        // StepType and SetChildStep can select an item by its value.
        childTypeComboBox.Items.AddRange(Enum.GetValues<StepType>().Cast<object>().ToArray());
        childTypeComboBox.SelectedIndexChanged += ChildTypeComboBox_SelectedIndexChanged;
        childHeader.Controls.Add(childTypeComboBox, 1, 0);

        childEditorPanel = new Panel
        {
            BackColor = BackColor,
            Dock = DockStyle.Top,
            Height = 250,
            AutoScroll = true
        };

        // Top-docked controls stack with the last one added at the top, so the panel is added
        // first to sit at the bottom and the condition label is added last to sit at the top.
        Controls.Add(childEditorPanel);
        Controls.Add(childHeader);
        Controls.Add(childLabel);
        Controls.Add(clearAfterSuccessCheckBox);
        Controls.Add(expectedValueEditor);
        Controls.Add(expectedLabel);
        Controls.Add(conditionEditor);
        Controls.Add(conditionLabel);
        // A new editor shows a game-action child before any SetStep call.
        SetChildStep(CreateDefaultStep(StepType.GameAction));
    }

    public override ActionStep GetStep()
    {
        if (childEditor is null)
        {
            // Rebuilds a default child when none exists, so the child-editor dereference below has
            // an editor to call.
            SetChildStep(CreateDefaultStep(StepType.GameAction));
        }

        // The child editor's own GetStep builds the nested step, so nested conditionals are
        // collected recursively.
        return new ConditionalActionStep
        {
            Condition = conditionEditor.GetSource(),
            ExpectedValue = expectedValueEditor.GetValue(),
            ClearAfterSuccess = clearAfterSuccessCheckBox.Checked,
            Step = childEditor!.GetStep()
        };
    }

    public override void SetStep(ActionStep step)
    {
        if (step is not ConditionalActionStep conditional)
        {
            // Other step types are ignored, and the editor keeps its current contents.
            return;
        }

        settingStep = true;
        try
        {
            conditionEditor.SetSource(conditional.Condition);
            expectedValueEditor.SetValue(conditional.ExpectedValue);
            clearAfterSuccessCheckBox.Checked = conditional.ClearAfterSuccess;
            // A missing child is shown as a default game-action step rather than an empty area.
            SetChildStep(conditional.Step ?? CreateDefaultStep(StepType.GameAction));
            // Runs after the checkbox is loaded, so a literal condition unticks a saved clear
            // flag.
            UpdateClearAfterSuccessAvailability();
        }
        finally
        {
            settingStep = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            conditionEditor?.Dispose();
            expectedValueEditor?.Dispose();
            clearAfterSuccessCheckBox?.Dispose();
            childTypeComboBox?.Dispose();
            childEditorPanel?.Dispose();
            childEditor?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void ConditionEditor_SourceTypeChanged(object? sender, EventArgs e)
    {
        UpdateClearAfterSuccessAvailability();
    }

    private void ChildTypeComboBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Ignores selections made by code and any selection that is not a StepType.
        if (!settingStep && childTypeComboBox.SelectedItem is StepType stepType)
        {
            SetChildStep(CreateDefaultStep(stepType));
        }
    }

    private void SetChildStep(ActionStep step)
    {
        // The previous editor is disposed, so any edits made in it are lost when the type changes.
        childEditor?.Dispose();
        childEditorPanel.Controls.Clear();

        // A null step falls back to the game-action type.
        StepType stepType = step?.StepType ?? StepType.GameAction;
        // Selecting the type from code raises SelectedIndexChanged, and the flag stops the handler
        // from calling back into this method while the editor is being built.
        settingStep = true;
        childTypeComboBox.SelectedItem = stepType;
        settingStep = false;

        childEditor = CreateEditor(stepType);
        // For a type without an editor, the panel stays empty and childEditor stays null.
        if (childEditor is null)
        {
            return;
        }

        // Every caller in this class passes a non-null step, and a null still falls back to a
        // default step of the same type.
        childEditor.SetStep(step ?? CreateDefaultStep(stepType));
        childEditor.Dock = DockStyle.Fill;
        childEditorPanel.Controls.Add(childEditor);
    }

    private void UpdateClearAfterSuccessAvailability()
    {
        // For example, Variable("value") as the source enables the box, while a literal source
        // disables and unticks it because a literal is neither a variable nor a data point.
        bool enabled = conditionEditor.GetSource().SourceType != MacroValueSourceType.Literal;
        clearAfterSuccessCheckBox.Enabled = enabled;
        if (!enabled)
        {
            clearAfterSuccessCheckBox.Checked = false;
        }
    }

    /// <summary>
    /// Builds a new editor instance for each call and returns null for any type not listed. The
    /// Conditional case creates a ConditionalEditor whose constructor builds its own game-action
    /// child.
    /// </summary>
    internal static StepEditorBase? CreateEditor(StepType stepType)
    {
        return stepType switch
        {
            StepType.Command => new CommandEditor(),
            StepType.KeyPress => new KeyPressEditor(),
            StepType.Delay => new DelayEditor(),
            StepType.GameAction => new GameActionEditor(),
            StepType.DefaultMacro => new DefaultMacroEditor(),
            StepType.WaitForJournalEvent => new WaitForJournalEventEditor(),
            StepType.RunApplication => new RunApplicationEditor(),
            StepType.WaitForGuiFocus => new WaitForGuiFocusEditor(),
            StepType.OpenPanelTab => new OpenPanelTabEditor(),
            StepType.ClosePanel => new ClosePanelEditor(),
            StepType.SetVariable => new SetVariableEditor(),
            StepType.Conditional => new ConditionalEditor(),
            _ => null
        };
    }

    /// <summary>
    /// Supplies the step shown when the child type changes or a child is missing. GameAction uses
    /// the first known action name, or UI_Select if none exists. DefaultMacro uses the first
    /// default macro's name, or an empty string if none exists.
    /// </summary>
    private static ActionStep CreateDefaultStep(StepType stepType)
    {
        return stepType switch
        {
            StepType.Command => new CommandActionStep { Function = "AddToShoppingList" },
            StepType.KeyPress => new KeyPressActionStep { DurationMs = 50, VirtualKey = InputSimulator.VirtualKeyShort.SPACE },
            StepType.Delay => new DelayActionStep { DurationMs = 100 },
            StepType.GameAction => new GameActionStep { ActionName = Utilities.GameActions.All.FirstOrDefault() ?? "UI_Select" },
            StepType.DefaultMacro => new DefaultMacroStep { MacroName = DefaultMacroManager.GetDefaultMacros().FirstOrDefault()?.Name ?? string.Empty },
            StepType.WaitForJournalEvent => new WaitForJournalEventActionStep { EventNames = new List<string> { "Music" }, TimeoutMs = 5000 },
            StepType.RunApplication => new RunApplicationActionStep { FileName = string.Empty, Arguments = string.Empty },
            StepType.WaitForGuiFocus => new WaitForGuiFocusActionStep { GuiFocus = EliteJournalReader.Events.StatusGuiFocus.InternalPanel, TimeoutMs = 5000 },
            StepType.OpenPanelTab => new OpenPanelTabActionStep { Panel = MacroPanel.ExternalPanel, Index = 0 },
            StepType.ClosePanel => new ClosePanelActionStep { Panel = MacroPanel.ExternalPanel },
            StepType.SetVariable => new SetVariableActionStep { VariableName = "value", Source = MacroValueSource.Literal(MacroScalarValue.FromBoolean(false)) },
            StepType.Conditional => new ConditionalActionStep
            {
                Condition = MacroValueSource.Variable("value"),
                ExpectedValue = MacroScalarValue.FromBoolean(true),
                Step = new GameActionStep { ActionName = "UI_Select" }
            },
            _ => new GameActionStep { ActionName = "UI_Select" }
        };
    }

    private static Label CreateLabel(string text)
    {
        return new Label
        {
            AutoSize = true,
            BackColor = Color.FromArgb(29, 16, 14),
            ForeColor = Color.FromArgb(255, 127, 0),
            Text = text,
            Padding = new Padding(3, 3, 3, 3)
        };
    }

    /// <summary>
    /// DropDownList limits the combo to its listed items, so the user cannot type a step type that
    /// is not in the list.
    /// </summary>
    private static ComboBox CreateComboBox()
    {
        return new ComboBox
        {
            BackColor = Color.FromArgb(29, 16, 14),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(255, 127, 0),
            Dock = DockStyle.Fill
        };
    }
}
