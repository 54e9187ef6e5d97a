namespace EliteG19s.Windows.Controls
{
	partial class HotkeyEditor
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Unsubscribe from events that may reference this instance to prevent
				// the service from keeping it alive and causing an ObjectDisposedException.
				if (devicePicker != null)
				{
					try { devicePicker.DevicesChanged -= DevicePicker_DevicesChanged; } catch {}
				}
				if (joystickButtonPressEditor != null)
				{
					try { joystickButtonPressEditor.ButtonsCaptured -= JoystickButtonPressEditor_ButtonsCaptured; } catch {}
				}

				// Dispose child controls separately with defensive checks so one
				// failing child doesn't prevent releasing of the rest.
				cmbType?.Dispose();
				pnlWindows?.Dispose();
				pnlCalbelia?.Dispose();
				keyPressEditor?.Dispose();

				cmbCalbeliaKey?.Dispose();
				cmbCalbeliaBank?.Dispose();
				cmbOpenXRController?.Dispose();
				cmbOpenXRButton?.Dispose();
				cmbDeviceList?.Dispose();
				joystickButtonPressEditor?.Dispose();
				btnRefreshDevices?.Dispose();
				pnlDevice?.Dispose();
				pnlOpenXR?.Dispose();
				deviceToolTip?.Dispose();

				// Finally dispose the container if it still exists
				if (components != null)
				{
					try { components.Dispose(); } catch {}
					components = null;
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.cmbType = new System.Windows.Forms.ComboBox();
			this.pnlWindows = new System.Windows.Forms.Panel();
			this.keyPressEditor = new EliteG19s.Windows.Controls.StepEditors.KeyPressEditor();
			this.pnlCalbelia = new System.Windows.Forms.Panel();
			this.cmbCalbeliaBank = new System.Windows.Forms.ComboBox();
			this.cmbCalbeliaKey = new System.Windows.Forms.ComboBox();
			this.pnlDevice = new System.Windows.Forms.Panel();
			this.pnlOpenXR = new System.Windows.Forms.Panel();
			this.cmbOpenXRController = new System.Windows.Forms.ComboBox();
			this.cmbOpenXRButton = new System.Windows.Forms.ComboBox();
			this.joystickButtonPressEditor = new EliteG19s.Windows.Controls.StepEditors.JoystickButtonPressEditor();
			this.btnRefreshDevices = new System.Windows.Forms.Button();
			this.cmbDeviceList = new System.Windows.Forms.ComboBox();
			this.deviceToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.pnlWindows.SuspendLayout();
			this.pnlCalbelia.SuspendLayout();
			this.pnlDevice.SuspendLayout();
			this.pnlOpenXR.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmbType
			// 
			this.cmbType.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (29)))), ((int) (((byte) (16)))), ((int) (((byte) (14)))));
			this.cmbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbType.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cmbType.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.cmbType.FormattingEnabled = true;
			this.cmbType.Location = new System.Drawing.Point(0, 0);
			this.cmbType.Name = "cmbType";
			this.cmbType.Size = new System.Drawing.Size(290, 28);
			this.cmbType.TabIndex = 0;
			this.cmbType.SelectedIndexChanged += new System.EventHandler(this.CmbType_SelectedIndexChanged);
			// 
			// pnlWindows
			// 
			this.pnlWindows.Controls.Add(this.keyPressEditor);
			this.pnlWindows.Location = new System.Drawing.Point(296, 0);
			this.pnlWindows.Name = "pnlWindows";
			this.pnlWindows.Size = new System.Drawing.Size(400, 30);
			this.pnlWindows.TabIndex = 1;
			// 
			// keyPressEditor
			// 
			this.keyPressEditor.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (10)))), ((int) (((byte) (8)))), ((int) (((byte) (9)))));
			this.keyPressEditor.Dock = System.Windows.Forms.DockStyle.Fill;
			this.keyPressEditor.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.keyPressEditor.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.keyPressEditor.Location = new System.Drawing.Point(0, 0);
			this.keyPressEditor.Name = "keyPressEditor";
			this.keyPressEditor.Size = new System.Drawing.Size(400, 30);
			this.keyPressEditor.TabIndex = 0;
			// 
			// pnlCalbelia
			// 
			this.pnlCalbelia.Anchor = (System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
			this.pnlCalbelia.Controls.Add(this.cmbCalbeliaBank);
			this.pnlCalbelia.Controls.Add(this.cmbCalbeliaKey);
			this.pnlCalbelia.Location = new System.Drawing.Point(296, 0);
			this.pnlCalbelia.Name = "pnlCalbelia";
			this.pnlCalbelia.Size = new System.Drawing.Size(397, 30);
			this.pnlCalbelia.TabIndex = 2;
			this.pnlCalbelia.Visible = false;
			// 
			// cmbCalbeliaBank
			// 
			this.cmbCalbeliaBank.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (29)))), ((int) (((byte) (16)))), ((int) (((byte) (14)))));
			this.cmbCalbeliaBank.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbCalbeliaBank.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cmbCalbeliaBank.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.cmbCalbeliaBank.FormattingEnabled = true;
			this.cmbCalbeliaBank.Location = new System.Drawing.Point(126, 0);
			this.cmbCalbeliaBank.Name = "cmbCalbeliaBank";
			this.cmbCalbeliaBank.Size = new System.Drawing.Size(120, 28);
			this.cmbCalbeliaBank.TabIndex = 1;
			// 
			// cmbCalbeliaKey
			// 
			this.cmbCalbeliaKey.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (29)))), ((int) (((byte) (16)))), ((int) (((byte) (14)))));
			this.cmbCalbeliaKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbCalbeliaKey.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cmbCalbeliaKey.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.cmbCalbeliaKey.FormattingEnabled = true;
			this.cmbCalbeliaKey.Location = new System.Drawing.Point(0, 0);
			this.cmbCalbeliaKey.Name = "cmbCalbeliaKey";
			this.cmbCalbeliaKey.Size = new System.Drawing.Size(120, 28);
			this.cmbCalbeliaKey.TabIndex = 0;
			// 
			// pnlDevice
			// 
			this.pnlDevice.Controls.Add(this.joystickButtonPressEditor);
			this.pnlDevice.Controls.Add(this.btnRefreshDevices);
			this.pnlDevice.Location = new System.Drawing.Point(296, 0);
			this.pnlDevice.Name = "pnlDevice";
			this.pnlDevice.Size = new System.Drawing.Size(400, 30);
			this.pnlDevice.TabIndex = 5;
			this.pnlDevice.Visible = false;
			// 
			// pnlOpenXR
			// 
			this.pnlOpenXR.Controls.Add(this.cmbOpenXRButton);
			this.pnlOpenXR.Controls.Add(this.cmbOpenXRController);
			this.pnlOpenXR.Location = new System.Drawing.Point(296, 0);
			this.pnlOpenXR.Name = "pnlOpenXR";
			this.pnlOpenXR.Size = new System.Drawing.Size(400, 30);
			this.pnlOpenXR.TabIndex = 6;
			this.pnlOpenXR.Visible = false;
			// 
			// cmbOpenXRController
			// 
			this.cmbOpenXRController.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (29)))), ((int) (((byte) (16)))), ((int) (((byte) (14)))));
			this.cmbOpenXRController.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbOpenXRController.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cmbOpenXRController.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.cmbOpenXRController.FormattingEnabled = true;
			this.cmbOpenXRController.Location = new System.Drawing.Point(0, 0);
			this.cmbOpenXRController.Name = "cmbOpenXRController";
			this.cmbOpenXRController.Size = new System.Drawing.Size(188, 28);
			this.cmbOpenXRController.TabIndex = 0;
			this.cmbOpenXRController.SelectedIndexChanged += new System.EventHandler(this.CmbOpenXRController_SelectedIndexChanged);
			// 
			// cmbOpenXRButton
			// 
			this.cmbOpenXRButton.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (29)))), ((int) (((byte) (16)))), ((int) (((byte) (14)))));
			this.cmbOpenXRButton.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbOpenXRButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cmbOpenXRButton.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.cmbOpenXRButton.FormattingEnabled = true;
			this.cmbOpenXRButton.Location = new System.Drawing.Point(194, 0);
			this.cmbOpenXRButton.Name = "cmbOpenXRButton";
			this.cmbOpenXRButton.Size = new System.Drawing.Size(206, 28);
			this.cmbOpenXRButton.TabIndex = 1;
			// 
			// joystickButtonPressEditor
			// 
			this.joystickButtonPressEditor.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (10)))), ((int) (((byte) (8)))), ((int) (((byte) (9)))));
			this.joystickButtonPressEditor.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.joystickButtonPressEditor.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.joystickButtonPressEditor.Location = new System.Drawing.Point(0, 0);
			this.joystickButtonPressEditor.Name = "joystickButtonPressEditor";
			this.joystickButtonPressEditor.Size = new System.Drawing.Size(319, 30);
			this.joystickButtonPressEditor.TabIndex = 4;
			this.joystickButtonPressEditor.ButtonsCaptured += new System.EventHandler<EliteG19s.Windows.Controls.StepEditors.JoystickButtonPressEditor.ButtonsCapturedEventArgs>(this.JoystickButtonPressEditor_ButtonsCaptured);
			// 
			// btnRefreshDevices
			// 
			this.btnRefreshDevices.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnRefreshDevices.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F);
			this.btnRefreshDevices.Location = new System.Drawing.Point(325, 0);
			this.btnRefreshDevices.Name = "btnRefreshDevices";
			this.btnRefreshDevices.Size = new System.Drawing.Size(75, 30);
			this.btnRefreshDevices.TabIndex = 5;
			this.btnRefreshDevices.Text = "Refresh";
			this.btnRefreshDevices.Click += new System.EventHandler(this.BtnRefreshDevices_Click);
			// 
			// cmbDeviceList
			// 
			this.cmbDeviceList.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (29)))), ((int) (((byte) (16)))), ((int) (((byte) (14)))));
			this.cmbDeviceList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbDeviceList.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cmbDeviceList.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.cmbDeviceList.FormattingEnabled = true;
			this.cmbDeviceList.Location = new System.Drawing.Point(3, 0);
			this.cmbDeviceList.Name = "cmbDeviceList";
			this.cmbDeviceList.Size = new System.Drawing.Size(159, 23);
			this.cmbDeviceList.TabIndex = 2;
			this.cmbDeviceList.Visible = false;
			// 
			// HotkeyEditor
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((int) (((byte) (10)))), ((int) (((byte) (8)))), ((int) (((byte) (9)))));
			this.Controls.Add(this.pnlOpenXR);
			this.Controls.Add(this.pnlDevice);
			this.Controls.Add(this.pnlWindows);
			this.Controls.Add(this.pnlCalbelia);
			this.Controls.Add(this.cmbType);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.ForeColor = System.Drawing.Color.FromArgb(((int) (((byte) (255)))), ((int) (((byte) (127)))), ((int) (((byte) (0)))));
			this.Name = "HotkeyEditor";
			this.Size = new System.Drawing.Size(696, 30);
			this.pnlWindows.ResumeLayout(false);
			this.pnlCalbelia.ResumeLayout(false);
			this.pnlDevice.ResumeLayout(false);
			this.pnlOpenXR.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion
		private const int KeyboardTypeIndex = 0;
		private const int CalbeliaTypeIndex = 1;
		private const int JoystickTypeIndex = 2;
		private const int OpenXRTypeIndex = 3;
		private System.Windows.Forms.ComboBox cmbType;
		private System.Windows.Forms.Panel pnlWindows;
		private System.Windows.Forms.Panel pnlCalbelia;
		private StepEditors.KeyPressEditor keyPressEditor;
		private System.Windows.Forms.ComboBox cmbCalbeliaKey;
		private System.Windows.Forms.ComboBox cmbCalbeliaBank;
		private System.Windows.Forms.Panel pnlDevice;
		private System.Windows.Forms.Panel pnlOpenXR;
		private System.Windows.Forms.ComboBox cmbDeviceList;
		private System.Windows.Forms.ComboBox cmbOpenXRController;
		private System.Windows.Forms.ComboBox cmbOpenXRButton;
		private StepEditors.JoystickButtonPressEditor joystickButtonPressEditor;
		private System.Windows.Forms.ToolTip deviceToolTip;
		private System.Windows.Forms.Button btnRefreshDevices;
	}
}
