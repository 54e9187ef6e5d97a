namespace EliteG19s.Windows;

partial class DownloadingUpdateForm
{
    private System.ComponentModel.IContainer components;
    private PictureBox imgLogo;
    private ImageList imgsCheckboxes;
    private Label lblTitle;
    private Button btnCancel;
    private Label description;
    private Label label1;
    private ProgressBar progress;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadingUpdateForm));
        imgsCheckboxes = new ImageList(components);
        imgLogo = new PictureBox();
        lblTitle = new Label();
        btnCancel = new Button();
        description = new Label();
        label1 = new Label();
        progress = new ProgressBar();
        ((System.ComponentModel.ISupportInitialize)imgLogo).BeginInit();
        SuspendLayout();
        // 
        // imgsCheckboxes
        // 
        imgsCheckboxes.ColorDepth = ColorDepth.Depth32Bit;
        imgsCheckboxes.ImageSize = new Size(16, 16);
        imgsCheckboxes.TransparentColor = Color.Transparent;
        // 
        // imgLogo
        // 
        imgLogo.Image = (Image)resources.GetObject("imgLogo.Image");
        imgLogo.Location = new Point(12, 12);
        imgLogo.Name = "imgLogo";
        imgLogo.Size = new Size(128, 116);
        imgLogo.SizeMode = PictureBoxSizeMode.Zoom;
        imgLogo.TabIndex = 3;
        imgLogo.TabStop = false;
        // 
        // lblTitle
        // 
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblTitle.ForeColor = Color.FromArgb(255, 127, 0);
        lblTitle.Location = new Point(146, 12);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(326, 29);
        lblTitle.TabIndex = 4;
        lblTitle.Text = "Elite G19s Companion App";
        // 
        // btnCancel
        // 
        btnCancel.BackColor = Color.FromArgb(29, 16, 14);
        btnCancel.DialogResult = DialogResult.OK;
        btnCancel.FlatStyle = FlatStyle.Flat;
        btnCancel.ForeColor = Color.FromArgb(255, 127, 0);
        btnCancel.Location = new Point(507, 487);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(100, 35);
        btnCancel.TabIndex = 17;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = false;
        btnCancel.Click += BtnCancel_Click;
        // 
        // description
        // 
        description.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        description.BackColor = Color.Transparent;
        description.ForeColor = Color.FromArgb(255, 127, 0);
        description.Location = new Point(12, 147);
        description.Name = "description";
        description.Size = new Size(595, 27);
        description.TabIndex = 18;
        description.Text = "Please wait while the update is being downloaded from the EliteG19s server.";
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold, GraphicsUnit.Point, 0);
        label1.ForeColor = Color.FromArgb(255, 176, 0);
        label1.Location = new Point(146, 99);
        label1.Name = "label1";
        label1.Size = new Size(257, 29);
        label1.TabIndex = 19;
        label1.Text = "Downloading Update";
        // 
        // progress
        // 
        progress.BackColor = Color.FromArgb(29, 16, 14);
        progress.Location = new Point(12, 177);
        progress.Name = "progress";
        progress.Size = new Size(595, 23);
        progress.TabIndex = 20;
        // 
        // DownloadingUpdateForm
        // 
        AutoScaleDimensions = new SizeF(9F, 20F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(10, 8, 9);
        ClientSize = new Size(619, 534);
        Controls.Add(progress);
        Controls.Add(label1);
        Controls.Add(description);
        Controls.Add(btnCancel);
        Controls.Add(lblTitle);
        Controls.Add(imgLogo);
        Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Margin = new Padding(4, 5, 4, 5);
        Name = "DownloadingUpdateForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Elite G19s Companion App";
        Load += Form_Load;
        ((System.ComponentModel.ISupportInitialize)imgLogo).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
