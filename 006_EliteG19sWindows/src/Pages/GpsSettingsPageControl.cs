/*
 * Keeps three checkboxes on a settings page in step with the GPS and motion telemetry sections of
 * an EliteG19sOptions object. LoadFromOptions copies the stored flags into the boxes, and
 * ApplyToOptions writes the boxes back. Calling Apply after Load returns the same values unless
 * the user changed a box. Either method traces and swallows any exception, which can leave the
 * page or the options only partly updated.
 */
using EliteG19s.Memories;
using EliteG19s.Options;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows.Pages
{
    internal class GpsSettingsPageControl : UserControl, PageBinders.ISettingsWizardPageBinder
    {
            public GpsSettingsPageControl()
            {
                  InitializeComponent();
            }

            public Controls.InfoControl HelpControl => infoGPSHelp;

            public EliteCheckBox GpsVoiceGuidanceCheckBox => chkGPSVoiceGuidance;

            public EliteCheckBox ShowGpsInSrvCheckBox => chkShowGPSInSRV;

            public EliteCheckBox MotionTelemetryCheckBox => chkMotionTelemetry;

            /// <summary>
            /// When GPSOptions is null, the two GPS boxes keep the state they already had. The
            /// motion telemetry box falls back to unchecked when its section is missing.
            /// </summary>
            public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
            {
                  try
                  {
                        if (options.GPSOptions != null)
                        {
                              ShowGpsInSrvCheckBox.Checked = options.GPSOptions.ShowGPSInSRV;
                              GpsVoiceGuidanceCheckBox.Checked = options.GPSOptions.UseVoiceGuidance;
                        }

                        MotionTelemetryCheckBox.Checked = options.MotionTelemetry?.IsEnabled ?? false;
                  }
                  catch (Exception ex)
                  {
                        Trace.TraceInformation(ex.ToString());
                  }
            }

            /// <summary>
            /// Missing sections are created first so the writes below cannot hit null. An existing
            /// section is updated in place, so its other settings are kept.
            /// </summary>
            public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
            {
                  try
                  {
                        options.GPSOptions ??= new GPSOptions();
                        options.GPSOptions.ShowGPSInSRV = ShowGpsInSrvCheckBox.Checked;
                        options.GPSOptions.UseVoiceGuidance = GpsVoiceGuidanceCheckBox.Checked;

                        options.MotionTelemetry ??= new EliteMotionTelemetry.MotionTelemetryOptions();
                        options.MotionTelemetry.IsEnabled = MotionTelemetryCheckBox.Checked;
                  }
                  catch (Exception ex)
                  {
                        Trace.TraceInformation(ex.ToString());
                  }
            }

            protected override void Dispose(bool disposing)
            {
                  if (disposing && (components != null))
                  {
                        components.Dispose();
                  }
                  base.Dispose(disposing);
            }

            /// <summary>
            /// The table puts labels in a 60% column and checkboxes in a 40% column. Rows 0, 4 and
            /// 5 hold the settings, and rows 8 and 9 hold the warning. The last row takes the
            /// remaining height, so the warning text fills the page.
            /// </summary>
            private void InitializeComponent()
            {
                  System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GpsSettingsPageControl));
                  this.lblGPSPageTitle = new System.Windows.Forms.Label();
                  this.infoGPSHelp = new EliteG19s.Windows.Controls.InfoControl();
                  this.tblGPS = new System.Windows.Forms.TableLayoutPanel();
                  this.chkGPSVoiceGuidance = new EliteG19s.Windows.EliteCheckBox();
                  this.chkShowGPSInSRV = new EliteG19s.Windows.EliteCheckBox();
                  this.lblGPSVoiceGuidance = new System.Windows.Forms.Label();
                  this.lblShowGPSInSRV = new System.Windows.Forms.Label();
                  this.chkMotionTelemetry = new EliteG19s.Windows.EliteCheckBox();
                  this.lblMotionTelemetry = new System.Windows.Forms.Label();
                  this.lblMotionTelemetryWarning = new System.Windows.Forms.Label();
                  this.txtTelemetryWarning = new System.Windows.Forms.RichTextBox();
                  this.tblGPS.SuspendLayout();
                  this.SuspendLayout();
                  // 
                  // lblGPSPageTitle
                  // 
                  this.lblGPSPageTitle.AutoSize = true;
                  this.lblGPSPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                  this.lblGPSPageTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(176)))), ((int)(((byte)(0)))));
                  this.lblGPSPageTitle.Location = new System.Drawing.Point(12, 12);
                  this.lblGPSPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);
                  this.lblGPSPageTitle.Name = "lblGPSPageTitle";
                  this.lblGPSPageTitle.Size = new System.Drawing.Size(181, 24);
                  this.lblGPSPageTitle.TabIndex = 0;
                  this.lblGPSPageTitle.Text = "Telemetry Options";
                  // 
                  // infoGPSHelp
                  // 
                  this.infoGPSHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
                  this.infoGPSHelp.HelpUrl = "https://apps.example/docs/EliteG19s-Manual.html#GPS";
                  this.infoGPSHelp.Location = new System.Drawing.Point(568, 12);
                  this.infoGPSHelp.Name = "infoGPSHelp";
                  this.infoGPSHelp.Size = new System.Drawing.Size(24, 24);
                  this.infoGPSHelp.TabIndex = 1;
                  this.infoGPSHelp.Text = "Configure GPS and motion telemetry options here. These settings control how the " +
    "application interacts with in-game telemetry data.";
                  // 
                  // tblGPS
                  // 
                  this.tblGPS.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
                  this.tblGPS.ColumnCount = 2;
                  this.tblGPS.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
                  this.tblGPS.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
                  this.tblGPS.Controls.Add(this.chkGPSVoiceGuidance, 1, 5);
                  this.tblGPS.Controls.Add(this.chkShowGPSInSRV, 1, 4);
                  this.tblGPS.Controls.Add(this.lblGPSVoiceGuidance, 0, 5);
                  this.tblGPS.Controls.Add(this.lblShowGPSInSRV, 0, 4);
                  this.tblGPS.Controls.Add(this.chkMotionTelemetry, 1, 0);
                  this.tblGPS.Controls.Add(this.lblMotionTelemetry, 0, 0);
                  this.tblGPS.Controls.Add(this.lblMotionTelemetryWarning, 0, 8);
                  this.tblGPS.Controls.Add(this.txtTelemetryWarning, 0, 9);
                  this.tblGPS.Location = new System.Drawing.Point(12, 48);
                  this.tblGPS.Name = "tblGPS";
                  this.tblGPS.RowCount = 10;
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle());
                  this.tblGPS.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
                  this.tblGPS.Size = new System.Drawing.Size(570, 323);
                  this.tblGPS.TabIndex = 0;
                  // 
                  // chkGPSVoiceGuidance
                  // 
                  this.chkGPSVoiceGuidance.Anchor = System.Windows.Forms.AnchorStyles.Left;
                  this.chkGPSVoiceGuidance.AutoSize = true;
                  this.chkGPSVoiceGuidance.BackColor = System.Drawing.Color.Transparent;
                  this.chkGPSVoiceGuidance.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
                  this.chkGPSVoiceGuidance.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.chkGPSVoiceGuidance.Location = new System.Drawing.Point(345, 80);
                  this.chkGPSVoiceGuidance.Name = "chkGPSVoiceGuidance";
                  this.chkGPSVoiceGuidance.Size = new System.Drawing.Size(19, 19);
                  this.chkGPSVoiceGuidance.TabIndex = 5;
                  // 
                  // chkShowGPSInSRV
                  // 
                  this.chkShowGPSInSRV.Anchor = System.Windows.Forms.AnchorStyles.Left;
                  this.chkShowGPSInSRV.AutoSize = true;
                  this.chkShowGPSInSRV.BackColor = System.Drawing.Color.Transparent;
                  this.chkShowGPSInSRV.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
                  this.chkShowGPSInSRV.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.chkShowGPSInSRV.Location = new System.Drawing.Point(345, 44);
                  this.chkShowGPSInSRV.Name = "chkShowGPSInSRV";
                  this.chkShowGPSInSRV.Size = new System.Drawing.Size(19, 19);
                  this.chkShowGPSInSRV.TabIndex = 3;
                  // 
                  // lblGPSVoiceGuidance
                  // 
                  this.lblGPSVoiceGuidance.AutoSize = true;
                  this.lblGPSVoiceGuidance.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.lblGPSVoiceGuidance.Location = new System.Drawing.Point(3, 80);
                  this.lblGPSVoiceGuidance.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
                  this.lblGPSVoiceGuidance.Name = "lblGPSVoiceGuidance";
                  this.lblGPSVoiceGuidance.Size = new System.Drawing.Size(190, 20);
                  this.lblGPSVoiceGuidance.TabIndex = 4;
                  this.lblGPSVoiceGuidance.Text = "GPS uses voice guidance";
                  // 
                  // lblShowGPSInSRV
                  // 
                  this.lblShowGPSInSRV.AutoSize = true;
                  this.lblShowGPSInSRV.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.lblShowGPSInSRV.Location = new System.Drawing.Point(3, 44);
                  this.lblShowGPSInSRV.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
                  this.lblShowGPSInSRV.Name = "lblShowGPSInSRV";
                  this.lblShowGPSInSRV.Size = new System.Drawing.Size(254, 20);
                  this.lblShowGPSInSRV.TabIndex = 2;
                  this.lblShowGPSInSRV.Text = "Show GPS when driving in an SRV";
                  // 
                  // chkMotionTelemetry
                  // 
                  this.chkMotionTelemetry.Anchor = System.Windows.Forms.AnchorStyles.Left;
                  this.chkMotionTelemetry.AutoSize = true;
                  this.chkMotionTelemetry.BackColor = System.Drawing.Color.Transparent;
                  this.chkMotionTelemetry.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
                  this.chkMotionTelemetry.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.chkMotionTelemetry.Location = new System.Drawing.Point(345, 8);
                  this.chkMotionTelemetry.Name = "chkMotionTelemetry";
                  this.chkMotionTelemetry.Size = new System.Drawing.Size(19, 19);
                  this.chkMotionTelemetry.TabIndex = 1;
                  // 
                  // lblMotionTelemetry
                  // 
                  this.lblMotionTelemetry.AutoSize = true;
                  this.lblMotionTelemetry.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.lblMotionTelemetry.Location = new System.Drawing.Point(3, 8);
                  this.lblMotionTelemetry.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
                  this.lblMotionTelemetry.Name = "lblMotionTelemetry";
                  this.lblMotionTelemetry.Size = new System.Drawing.Size(241, 20);
                  this.lblMotionTelemetry.TabIndex = 0;
                  this.lblMotionTelemetry.Text = "Enable in-game motion telemetry";
                  // 
                  // lblMotionTelemetryWarning
                  // 
                  this.lblMotionTelemetryWarning.AutoSize = true;
                  this.lblMotionTelemetryWarning.BackColor = System.Drawing.Color.Transparent;
                  this.tblGPS.SetColumnSpan(this.lblMotionTelemetryWarning, 2);
                  this.lblMotionTelemetryWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                  this.lblMotionTelemetryWarning.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(176)))), ((int)(((byte)(0)))));
                  this.lblMotionTelemetryWarning.Location = new System.Drawing.Point(3, 128);
                  this.lblMotionTelemetryWarning.Margin = new System.Windows.Forms.Padding(3, 20, 3, 0);
                  this.lblMotionTelemetryWarning.Name = "lblMotionTelemetryWarning";
                  this.lblMotionTelemetryWarning.Size = new System.Drawing.Size(88, 24);
                  this.lblMotionTelemetryWarning.TabIndex = 6;
                  this.lblMotionTelemetryWarning.Text = "Warning";
                  this.lblMotionTelemetryWarning.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                  // 
                  // txtTelemetryWarning
                  // 
                  this.txtTelemetryWarning.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(10)))), ((int)(((byte)(8)))), ((int)(((byte)(9)))));
                  this.txtTelemetryWarning.BorderStyle = System.Windows.Forms.BorderStyle.None;
                  this.tblGPS.SetColumnSpan(this.txtTelemetryWarning, 2);
                  this.txtTelemetryWarning.DetectUrls = false;
                  this.txtTelemetryWarning.Dock = System.Windows.Forms.DockStyle.Fill;
                  this.txtTelemetryWarning.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
                  this.txtTelemetryWarning.Location = new System.Drawing.Point(3, 160);
                  this.txtTelemetryWarning.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
                  this.txtTelemetryWarning.Name = "txtTelemetryWarning";
                  this.txtTelemetryWarning.ReadOnly = true;
                  this.txtTelemetryWarning.Size = new System.Drawing.Size(564, 160);
                  this.txtTelemetryWarning.TabIndex = 7;
                  this.txtTelemetryWarning.TabStop = false;
                  this.txtTelemetryWarning.Text = resources.GetString("txtTelemetryWarning.Text");
                  // 
                  // GpsSettingsPageControl
                  // 
                  this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
                  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                  this.BackColor = System.Drawing.Color.Transparent;
                  this.Controls.Add(this.lblGPSPageTitle);
                  this.Controls.Add(this.infoGPSHelp);
                  this.Controls.Add(this.tblGPS);
                  this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
                  this.Name = "GpsSettingsPageControl";
                  this.Size = new System.Drawing.Size(593, 381);
                  this.tblGPS.ResumeLayout(false);
                  this.tblGPS.PerformLayout();
                  this.ResumeLayout(false);
                  this.PerformLayout();

            }

            private System.ComponentModel.IContainer components;
            private System.Windows.Forms.Label lblGPSPageTitle;
            private Controls.InfoControl infoGPSHelp;
            private System.Windows.Forms.TableLayoutPanel tblGPS;
            private EliteCheckBox chkGPSVoiceGuidance;
            private EliteCheckBox chkShowGPSInSRV;
            private Label lblGPSVoiceGuidance;
            private Label lblShowGPSInSRV;
            private EliteCheckBox chkMotionTelemetry;
            private System.Windows.Forms.Label lblMotionTelemetry;
            private Label lblMotionTelemetryWarning;
            private RichTextBox txtTelemetryWarning;
      }
}
