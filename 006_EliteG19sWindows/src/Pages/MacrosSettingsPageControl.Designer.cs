using System.ComponentModel;

namespace EliteG19s.Windows.Pages;

partial class MacrosSettingsPageControl
{
    private IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
        infoMacrosHelp = new Controls.InfoControl();
        lblMacrosPageTitle = new Label();
        lstMacros = new Controls.ReorderableListControl<Controls.MacroListItem, Macros.Macro>();
        SuspendLayout();
        // 
        // infoMacrosHelp
        // 
        infoMacrosHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        infoMacrosHelp.BackColor = Color.Transparent;
        infoMacrosHelp.HelpUrl = "https://apps.example/docs/EliteG19s-Manual.html#Macros";
        infoMacrosHelp.Location = new Point(568, 12);
        infoMacrosHelp.Name = "infoMacrosHelp";
        infoMacrosHelp.Size = new Size(24, 24);
        infoMacrosHelp.TabIndex = 1;
        infoMacrosHelp.Text = "Configure your macros here. You can create, edit, and reorder macros to customize your experience.";
        // 
        // lblMacrosPageTitle
        // 
        lblMacrosPageTitle.AutoSize = true;
        lblMacrosPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
        lblMacrosPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
        lblMacrosPageTitle.Location = new Point(12, 12);
        lblMacrosPageTitle.Name = "lblMacrosPageTitle";
        lblMacrosPageTitle.Size = new Size(78, 24);
        lblMacrosPageTitle.TabIndex = 0;
        lblMacrosPageTitle.Text = "Macros";
        // 
        // lstMacros
        // 
        lstMacros.BackColor = Color.Transparent;
        lstMacros.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lstMacros.Location = new Point(0, 62);
        lstMacros.Name = "lstMacros";
        lstMacros.Size = new Size(593, 319);
        lstMacros.TabIndex = 2;
        // 
        // MacrosSettingsPageControl
        // 
        AutoScaleDimensions = new SizeF(9F, 20F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.Transparent;
        Controls.Add(infoMacrosHelp);
        Controls.Add(lblMacrosPageTitle);
        Controls.Add(lstMacros);
        Font = new Font("Microsoft Sans Serif", 12F);
        Name = "MacrosSettingsPageControl";
        Size = new Size(593, 381);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private Label lblMacrosPageTitle;
    private Controls.InfoControl infoMacrosHelp;
    private Controls.ReorderableListControl<Controls.MacroListItem, Macros.Macro> lstMacros;
}
