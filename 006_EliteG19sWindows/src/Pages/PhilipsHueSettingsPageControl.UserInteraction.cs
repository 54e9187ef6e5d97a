/*
 * Supplies the dialogs through which the pairing code talks to the user, as modal WinForms windows
 * owned by the settings page. UserInteractionAdapter turns message and question calls into these
 * dialogs. Every dialog derives from TopMostDialogBase, which gives the shared dark styling, the
 * owner's font and a topmost window that activates itself when shown. MessageDialog shows text
 * with one OK button, and OptionSelectionDialog offers choices in a list or dropdown and reports
 * highlighted entries through a callback. Each call blocks until its dialog closes; UI failures
 * are swallowed, or for Ask returned as a faulted task.
 */
using EliteG19s.Animations;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EliteG19s.Windows.Pages
{
    partial class PhilipsHueSettingsPageControl
    {
        /// <summary>
        /// The owner given here is used for every dialog, unless the generic ShowMessage receives
        /// another window in its arguments. A null owner is allowed and gives unowned dialogs.
        /// </summary>
        private class UserInteractionAdapter : IUserInteractionProvider
        {
            private readonly IWin32Window owner;

            public UserInteractionAdapter(IWin32Window owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Returns only after the user closes the dialog. A null message becomes an empty
            /// label, and any exception from building or showing the dialog is swallowed, so the
            /// caller never sees it.
            /// </summary>
            public void ShowMessage(string message, double durationInSeconds)
            {
                try
                {
                    using var dialog = new MessageDialog(this.owner, message ?? string.Empty, "Philips Hue");

                    if (this.owner != null)
                    {
                        dialog.ShowDialog(this.owner);
                    }
                    else
                    {
                        dialog.ShowDialog();
                    }
                }
                catch
                {
                    // Fail silently if UI fails
                }
            }

            /// <summary>
            /// Runs the dialog synchronously and wraps the outcome in an already-completed task, so
            /// awaiting it never yields. OK gives the selected text, and Cancel or closing the
            /// window gives null. An exception comes back as a faulted task rather than being
            /// thrown, so the caller only sees it when awaiting.
            /// </summary>
            public Task<string> Ask(Display display, string header, string message, string[] options, double durationSeconds, bool isDropdown = false, Action<string> onHighlight = null)
            {
                try
                {
                    using var dialog = new OptionSelectionDialog(this.owner, header, message, options, isDropdown, onHighlight);

                    var result = this.owner != null ? dialog.ShowDialog(this.owner) : dialog.ShowDialog();
                    // SelectedOption is read before the using scope disposes the dialog, while its
                    // list or dropdown still exists.
                    return Task.FromResult(result == DialogResult.OK ? dialog.SelectedOption : null);
                }
                catch (Exception ex)
                {
                    return Task.FromException<string>(ex);
                }
            }

            /// <summary>
            /// The type arguments only constrain the call; the dialog content comes from args
            /// alone.
            /// </summary>
            public void ShowMessage<TAnimation, TMonoAnimation>(params object[] args)
                where TAnimation : DisplayAnimation
                where TMonoAnimation : MonoAnimation
            {
                try
                {
                    // honor optional args: an IWin32Window sets the owner, a string sets the message
                    IWin32Window o = this.owner;
                    string msg = "Press Link button on Philips Hue Bridge";
                    if (args != null)
                    {
                        // A later argument overrides an earlier one of the same kind, and other
                        // types are ignored. For args of ("A", form, "B") the owner is form and
                        // the message is "B".
                        foreach (var a in args)
                        {
                            if (a is IWin32Window w) o = w;
                            else if (a is string s) msg = s;
                        }
                    }

                    using var dialog = new MessageDialog(o, msg, "Philips Hue");
                    if (o != null)
                    {
                        // blocks until user pressed OK
                        dialog.ShowDialog(o);
                    }
                    else
                    {
                        dialog.ShowDialog();
                    }
                }
                catch
                {
                    // swallow - best-effort UI
                }
            }

            public void HideMessage<TMessageType>() where TMessageType : DisplayAnimation
            {
            }

            /// <summary>
            /// CreateOptionsControl fills the getSelection and subscribeSelectionChanged delegates,
            /// so the rest of the class reads the selection and hooks change events without knowing
            /// whether a dropdown or a list was built. Both delegates stay null until that call.
            /// </summary>
            private sealed class OptionSelectionDialog : TopMostDialogBase
            {
                private readonly bool useDropdown;
                private readonly Action<string> onHighlight;
                private Func<string> getSelection;
                private Action<EventHandler> subscribeSelectionChanged;

                public OptionSelectionDialog(IWin32Window owner, string header, string message, string[] options, bool isDropdown, Action<string> onHighlight) : base(owner)
                {
                    this.useDropdown = isDropdown;
                    this.onHighlight = onHighlight;

                    Text = string.IsNullOrWhiteSpace(header) ? "Select" : header.Trim();
                    ClientSize = new Size(420, 180);

                    var layout = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        ColumnCount = 1,
                        RowCount = 3,
                        Padding = new Padding(12)
                    };
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    // Width is capped at 420 - 24 = 396 pixels, the client width less 12 pixels of
                    // padding on each side, so long messages wrap instead of widening the dialog.
                    var label = new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(this.ClientSize.Width - 24, 0),
                        Text = string.IsNullOrWhiteSpace(message) ? "Select an option:" : message.Trim(),
                        Dock = DockStyle.Fill,
                        ForeColor = Color.FromArgb(255, 127, 0)
                    };

                    // Must run before HookHighlight and the subscription below, because it assigns
                    // the delegates they use. A null options array becomes an empty one.
                    var optionsControl = CreateOptionsControl(options ?? Array.Empty<string>());
                    optionsControl.Dock = DockStyle.Fill;

                    var buttonsPanel = new FlowLayoutPanel
                    {
                        FlowDirection = FlowDirection.RightToLeft,
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        Padding = new Padding(0, 6, 0, 0)
                    };

                    var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90, BackColor = Color.FromArgb(29, 16, 14), ForeColor = Color.FromArgb(255, 127, 0), FlatStyle = FlatStyle.Flat };
                    btnOk.FlatAppearance.BorderSize = 0;
                    var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90, BackColor = Color.FromArgb(29, 16, 14), ForeColor = Color.FromArgb(255, 127, 0), FlatStyle = FlatStyle.Flat };
                    btnCancel.FlatAppearance.BorderSize = 0;
                    // In a right-to-left flow the first control added sits rightmost, so OK ends
                    // up to the right of Cancel.
                    buttonsPanel.Controls.Add(btnOk);
                    buttonsPanel.Controls.Add(btnCancel);

                    layout.Controls.Add(label, 0, 0);
                    layout.Controls.Add(optionsControl, 0, 1);
                    layout.Controls.Add(buttonsPanel, 0, 2);

                    Controls.Add(layout);
                    // Enter clicks OK and Escape clicks Cancel, and each closes the modal dialog
                    // with that button's DialogResult.
                    AcceptButton = btnOk;
                    CancelButton = btnCancel;

                    // Because the first item is preselected, OK starts disabled only for an empty
                    // options list. The user can then only cancel, and Ask returns null.
                    btnOk.Enabled = GetSelectedText() != null;
                    HookHighlight();

                    subscribeSelectionChanged?.Invoke((sender, e) =>
                    {
                        btnOk.Enabled = GetSelectedText() != null;
                    });
                }

                public string SelectedOption => GetSelectedText();

                /// <summary>
                /// For both kinds the first item is preselected when one exists. This happens
                /// before any handler is subscribed, so that initial selection raises no change
                /// event.
                /// </summary>
                private System.Windows.Forms.Control CreateOptionsControl(string[] options)
                {
                    if (useDropdown)
                    {
                        // DropDownList blocks typing, so the selection is always one of the given
                        // options.
                        var combo = new ComboBox
                        {
                            DropDownStyle = ComboBoxStyle.DropDownList,
                            BackColor = Color.FromArgb(29, 16, 14),
                            ForeColor = Color.FromArgb(255, 127, 0),
                            FlatStyle = FlatStyle.Flat
                        };
                        combo.Items.AddRange(options);

                        if (combo.Items.Count > 0)
                        {
                            combo.SelectedIndex = 0;
                        }

                        getSelection = () => combo.SelectedItem?.ToString();
                        subscribeSelectionChanged = handler => combo.SelectedIndexChanged += handler;
                        return combo;
                    }
                    else
                    {
                        // IntegralHeight is off so the docked list fills its row exactly instead
                        // of snapping to whole item heights.
                        var list = new ListBox
                        {
                            SelectionMode = SelectionMode.One,
                            IntegralHeight = false,
                            BackColor = Color.FromArgb(29, 16, 14),
                            ForeColor = Color.FromArgb(255, 127, 0),
                            BorderStyle = BorderStyle.FixedSingle
                        };

                        if (options.Length > 0)
                        {
                            list.Items.AddRange(options);
                            list.SelectedIndex = 0;
                        }

                        getSelection = () => list.SelectedItem?.ToString();
                        subscribeSelectionChanged = handler => list.SelectedIndexChanged += handler;
                        return list;
                    }
                }

                /// <summary>
                /// Subscribes the callback to selection changes, then calls it once for the
                /// preselected item, since setting that item raised no event. Empty or null
                /// selections are not reported, and an exception from the callback is only traced,
                /// so it cannot break the dialog.
                /// </summary>
                private void HookHighlight()
                {
                    void Handler(object sender, EventArgs e)
                    {
                        try
                        {
                            string selection = GetSelectedText();
                            if (!string.IsNullOrEmpty(selection))
                            {
                                this.onHighlight(selection);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceInformation(ex.ToString());
                        }
                    }

                    if (this.onHighlight == null)
                    {
                        return;
                    }

                    subscribeSelectionChanged?.Invoke(Handler);

                    // fire once on open so light reflects default
                    try { Handler(this, EventArgs.Empty); } catch { }
                }

                /// <summary>
                /// Null before the options control exists, and null while nothing is selected.
                /// </summary>
                private string GetSelectedText() => getSelection?.Invoke();
            }

            private sealed class MessageDialog : TopMostDialogBase
            {
                public MessageDialog(IWin32Window owner, string message, string title) : base(owner)
                {
                    Text = string.IsNullOrWhiteSpace(title) ? "Message" : title.Trim();
                    ClientSize = new Size(400, 160);

                    var layout = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        ColumnCount = 1,
                        RowCount = 2,
                        Padding = new Padding(12)
                    };
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    // Text wraps at 400 - 24 = 376 pixels, the client width less the padding on
                    // both sides.
                    var label = new Label
                    {
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        MaximumSize = new Size(this.ClientSize.Width - 24, 0),
                        Text = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim(),
                        ForeColor = Color.FromArgb(255, 127, 0)
                    };

                    var buttonsPanel = new FlowLayoutPanel
                    {
                        FlowDirection = FlowDirection.RightToLeft,
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        Padding = new Padding(0, 6, 0, 0)
                    };

                    var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90, BackColor = Color.FromArgb(29, 16, 14), ForeColor = Color.FromArgb(255, 127, 0), FlatStyle = FlatStyle.Flat };
                    btnOk.FlatAppearance.BorderSize = 0;

                    buttonsPanel.Controls.Add(btnOk);

                    layout.Controls.Add(label, 0, 0);
                    layout.Controls.Add(buttonsPanel, 0, 1);

                    Controls.Add(layout);
                    this.AcceptButton = btnOk;
                    // Escape also clicks OK, the only button.
                    this.CancelButton = btnOk;
                }
            }

            /// <summary>
            /// Gives every dialog the dark theme, a fixed frame without maximize or minimize, no
            /// taskbar entry, and a topmost window centred on its parent.
            /// </summary>
            private abstract class TopMostDialogBase : Form
            {
                protected TopMostDialogBase(IWin32Window owner)
                {
                    // Takes the owner's font when the owner is a Control, so dialog text matches
                    // the page. Any other owner, or none, falls back to the system message box
                    // font.
                    this.Font = (owner as Control)?.Font ?? SystemFonts.MessageBoxFont;
                    this.FormBorderStyle = FormBorderStyle.FixedDialog;
                    this.MaximizeBox = false;
                    this.MinimizeBox = false;
                    this.ShowInTaskbar = false;
                    this.StartPosition = FormStartPosition.CenterParent;
                    this.AutoScaleMode = AutoScaleMode.Dpi;
                    this.TopMost = true;
                    this.BackColor = Color.FromArgb(10, 8, 9);
                    this.ForeColor = Color.FromArgb(255, 127, 0);

                    // Ensure the dialog is activated and brought to front when shown so it doesn't remain
                    // behind its owner or the wizard UI.
                    this.Shown += (_, __) =>
                    {
                        try
                        {
                            this.BringToFront();
                            this.Activate();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceInformation(ex.ToString());
                        }
                    };
                }

            }
        }
    }
}
