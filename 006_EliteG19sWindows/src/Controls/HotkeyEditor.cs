/*
 * Lets the user pick one of four hotkey kinds in cmbType, shows the matching overlapping panel,
 * and converts between those controls and Hotkey objects. SetHotkey loads a hotkey into the
 * controls and keeps it in _hotkey, while GetHotkey builds a new object from whatever the controls
 * currently hold. Device lists come from an IDevicePickerService handed in through
 * SetDevicePickerService; its DevicesChanged event and the Refresh button both feed
 * SetAvailableDevices. That method refills the list, reselects the device of _hotkey's first
 * binding and rebuilds the OpenXR lists, so device data and a hotkey may arrive in either order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Input;
using EliteG19s.Macros;
using EliteG19s.Windows.Controls.StepEditors;
using G19USB;
using InputSimulator;

namespace EliteG19s.Windows.Controls
{
	public partial class HotkeyEditor : UserControl
	{
		/// <summary>
		/// Reading builds a fresh object from the controls each time, so two reads return distinct
		/// instances; writing goes through SetHotkey.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Hotkey Hotkey
		{
			get => GetHotkey();
			set => SetHotkey(value);
		}

		public HotkeyEditor()
		{
			InitializeComponent();
			// Must follow InitializeComponent, because it fills combo boxes created there and
			// relies on the type selection handler already being wired.
			InitializeData();
		}

		private void UpdateDeviceToolTip()
		{
			try
			{
				// An absent editor or an unselected device gives an empty tooltip; any failure
				// while setting it is swallowed.
				var dev = joystickButtonPressEditor?.SelectedDeviceInstancePath ?? string.Empty;
				deviceToolTip.SetToolTip(joystickButtonPressEditor, dev);
			}
			catch {}
		}

		private void InitializeData()
		{
			this.cmbType.Items.Add("Keyboard Hotkey");
			this.cmbType.Items.Add("Calbelia G-Key");
			this.cmbType.Items.Add("Joystick/Gamepad");
			this.cmbType.Items.Add("VR Controller");
			this.cmbType.SelectedIndex = 0;

			// Keeps only the G19Keys members whose numeric value lies within this inclusive range;
			// the combo's SelectedItem is then a boxed G19Keys, which GetHotkey casts back.
			this.cmbCalbeliaKey.DataSource = Enum.GetValues<G19Keys>().Where(k => (uint)k >= 0x00000100 && (uint)k <= 0x00080000).ToList();
			this.cmbCalbeliaBank.DataSource = Enum.GetValues<GKeyBank>();

			// Set before the first fill so controller items show FriendlyName; the controller list
			// is filled at construction, with or without a picker service.
			cmbOpenXRController.DisplayMember = "FriendlyName";
			cmbOpenXRController.ValueMember = "DeviceInstancePath";
			PopulateOpenXRControllers();
		}

		/// <summary>
		/// Indices 0 to 3 each show exactly one panel; an index of -1 hides all four.
		/// </summary>
		private void CmbType_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.pnlWindows.Visible = this.cmbType.SelectedIndex == KeyboardTypeIndex;
			this.pnlCalbelia.Visible = this.cmbType.SelectedIndex == CalbeliaTypeIndex;
			this.pnlDevice.Visible = this.cmbType.SelectedIndex == JoystickTypeIndex;
			this.pnlOpenXR.Visible = this.cmbType.SelectedIndex == OpenXRTypeIndex;
		}

		/// <summary>
		/// Returns null only when the OpenXR view lacks a controller or button, or the joystick
		/// view has neither captured bindings nor a selected device; all other paths produce an
		/// object.
		/// </summary>
		private Hotkey GetHotkey()
		{
			if (this.cmbType.SelectedIndex == OpenXRTypeIndex)
			{
				var controller = cmbOpenXRController.SelectedItem as DeviceInfo;
				var button = cmbOpenXRButton.SelectedItem as OpenXRButtonOption;
				if (controller == null || button == null)
					return null;

				var binding = new DeviceButtonBinding
				{
					DeviceInstancePath = controller.DeviceInstancePath,
					DeviceName = controller.FriendlyName,
					DeviceType = DeviceType.OpenXR,
					ButtonId = button.ButtonId,
					ButtonName = button.Name
				};

				return new DeviceHotkey { Bindings = new System.Collections.Generic.List<DeviceButtonBinding> { binding }, FriendlyName = binding.FriendlyName };
			}

			if (this.cmbType.SelectedIndex == JoystickTypeIndex)
			{
				var captured = joystickButtonPressEditor?.CapturedBindings;
				var dev = joystickButtonPressEditor?.SelectedDeviceInstancePath;
				// Null is returned only when both are missing; either one alone is enough to build
				// a DeviceHotkey.
				if ((captured == null || captured.Count == 0) && string.IsNullOrEmpty(dev))
					return null;

				// Null when the device path is not in the current device list, which drives the
				// fallbacks below.
				var selected = cmbDeviceList.Items.OfType<DeviceInfo>().FirstOrDefault(d => d.DeviceInstancePath == dev);

				var dh = new DeviceHotkey();
				// Captured bindings take priority over the bare device selection and are copied
				// field by field into new objects.
				if (captured != null && captured.Count > 0)
				{
					// copy bindings to avoid external mutation
					dh.Bindings = captured.Select(b => new DeviceButtonBinding { DeviceInstancePath = b.DeviceInstancePath, DeviceName = b.DeviceName, DeviceType = b.DeviceType, ButtonId = b.ButtonId, ButtonName = b.ButtonName, AxisAsButton = b.AxisAsButton, AxisThreshold = b.AxisThreshold }).ToList();
					// For bindings whose ToString gives "A" and "B", the name becomes "A + B".
					dh.FriendlyName = string.Join(" + ", dh.Bindings.Select(b => b.ToString()));
				}
				else
				{
					// A single binding from the editor's selection: the type falls back to
					// DirectInput for an unlisted device, and ButtonId to -1 when the editor
					// reports none.
					dh.Bindings = new System.Collections.Generic.List<DeviceButtonBinding> { new DeviceButtonBinding { DeviceInstancePath = dev, DeviceType = selected?.DeviceType ?? DeviceType.DirectInput, ButtonName = joystickButtonPressEditor?.SelectedButtonName, ButtonId = joystickButtonPressEditor?.SelectedButtonId ?? -1 } };
					dh.FriendlyName = selected?.FriendlyName;
				}

				return dh;
			}

			if (this.cmbType.SelectedIndex == KeyboardTypeIndex)
			{
				// Key is stored as the enum member name, which SetHotkey turns back into a
				// VirtualKeyShort with Enum.TryParse.
				if (this.keyPressEditor.GetStep() is KeyPressActionStep keyPressActionStep)
				{
					return new WindowsHotkey
					{
						UseAlt = keyPressActionStep.Modifiers.HasFlag(InputSimulator.ModifierKeys.Alt),
						UseCtrl = keyPressActionStep.Modifiers.HasFlag(InputSimulator.ModifierKeys.Control),
						UseShift = keyPressActionStep.Modifiers.HasFlag(InputSimulator.ModifierKeys.Shift),
						UseWin = keyPressActionStep.Modifiers.HasFlag(InputSimulator.ModifierKeys.Windows),
						Key = keyPressActionStep.VirtualKey.ToString()
					};
				}

				// A missing or different step type still yields a hotkey, with the key name "None"
				// and no modifiers.
				return new WindowsHotkey
				{
					Key = "None"
				};
			}

			// Reached for the Calbelia index and for any other index, including -1. An empty key
			// or bank selection falls back to G1 and Bank_1, so this branch never returns null.
			CalbeliaHotkey calbeliaHotkey = new CalbeliaHotkey
			{
				Key = (G19Keys)(this.cmbCalbeliaKey.SelectedItem ?? G19Keys.G1),
				Bank = (GKeyBank)(this.cmbCalbeliaBank.SelectedItem ?? GKeyBank.Bank_1)
			};

			return calbeliaHotkey;
		}

		/// <summary>
		/// Last value passed to SetHotkey, or a DeviceHotkey created or changed by captured
		/// buttons; used to restore the device selection after the device list is refilled.
		/// </summary>
		private Hotkey _hotkey;

		private void SetHotkey(Hotkey value)
		{
			_hotkey = value;
			if (_hotkey is DeviceHotkey device)
			{
				if (device.Bindings != null && device.Bindings.Count > 0)
				{
					var first = device.Bindings[0];
					// Only a single OpenXR binding uses the VR view; several bindings, even OpenXR
					// ones, open in the joystick view.
					if (IsOpenXRBinding(first) && device.Bindings.Count == 1)
					{
						this.cmbType.SelectedIndex = OpenXRTypeIndex;
						// The controller must be selected before the button, because the selection
						// change rebuilds the button list that SelectOpenXRButton searches.
						SelectOpenXRController(first.DeviceInstancePath);
						SelectOpenXRButton(first.ButtonId);
						return;
					}

					this.cmbType.SelectedIndex = JoystickTypeIndex;
					// If the device list is still empty, nothing is selected here;
					// SetAvailableDevices later reselects from _hotkey.
					foreach (var item in cmbDeviceList.Items)
					{
						if (item is DeviceInfo d && d.DeviceInstancePath == first.DeviceInstancePath)
						{
							cmbDeviceList.SelectedItem = item;
							break;
						}
					}
					try
					{
						joystickButtonPressEditor.SetDevicePickerService(devicePicker);
						joystickButtonPressEditor.SelectedDeviceInstancePath = first.DeviceInstancePath;
						// With no FriendlyName, bindings "A" and "B" give the label "A + B".
						var label = string.IsNullOrEmpty(device.FriendlyName) ? string.Join(" + ", device.Bindings.Select(b => b.ToString())) : device.FriendlyName;
						joystickButtonPressEditor.SetSuggestion(label);
						// populate captured preview
						joystickButtonPressEditor.SetCapturedBindings(device.Bindings);
					}
					catch (Exception ex) { Trace.TraceInformation(ex.ToString()); }
				}
				else
				{
					// An empty or null binding list only switches the view and leaves the joystick
					// controls unchanged.
					this.cmbType.SelectedIndex = JoystickTypeIndex;
				}
				return;
			}

			if (_hotkey is WindowsHotkey windowsHotkey)
			{
				this.cmbType.SelectedIndex = KeyboardTypeIndex;
				InputSimulator.ModifierKeys modifier = InputSimulator.ModifierKeys.None;
				if (windowsHotkey.UseAlt) modifier |= InputSimulator.ModifierKeys.Alt;
				if (windowsHotkey.UseCtrl) modifier |= InputSimulator.ModifierKeys.Control;
				if (windowsHotkey.UseShift) modifier |= InputSimulator.ModifierKeys.Shift;
				if (windowsHotkey.UseWin) modifier |= InputSimulator.ModifierKeys.Windows;

				// If the stored key name does not parse, the key editor keeps its previous step
				// and the modifiers built above are not applied.
				if (Enum.TryParse(windowsHotkey.Key, out VirtualKeyShort virtualKeyShort))
				{
					this.keyPressEditor.SetStep(new KeyPressActionStep
					{
						VirtualKey = virtualKeyShort,
						Modifiers = modifier
					});
				}
				return;
			}

			if (_hotkey is CalbeliaHotkey calbeliaHotkey)
			{
				this.cmbType.SelectedIndex = CalbeliaTypeIndex;
				this.cmbCalbeliaKey.SelectedItem = calbeliaHotkey.Key;
				this.cmbCalbeliaBank.SelectedItem = calbeliaHotkey.Bank;
				return;
			}

			// fallback
			this.cmbType.SelectedIndex = KeyboardTypeIndex;
			// Reached for null or any other hotkey type: keyboard view with the default key and no
			// modifiers, while _hotkey still holds the value passed in.
			this.keyPressEditor.SetStep( new KeyPressActionStep
			{
				VirtualKey = default,
				Modifiers = InputSimulator.ModifierKeys.None
			});
		}

		private IDevicePickerService devicePicker;

		/// <summary>
		/// The old service is unsubscribed before replacement so it no longer calls into this
		/// control; passing null detaches and leaves the current device list in place.
		/// </summary>
		public void SetDevicePickerService(IDevicePickerService service)
		{
			if (devicePicker != null)
			{
				devicePicker.DevicesChanged -= DevicePicker_DevicesChanged;
			}

			devicePicker = service;

			if (devicePicker != null)
			{
				devicePicker.DevicesChanged += DevicePicker_DevicesChanged;
				SetAvailableDevices(devicePicker.GetAvailableDevices());
			}
		}

		private void JoystickButtonPressEditor_ButtonsCaptured(object sender, Windows.Controls.StepEditors.JoystickButtonPressEditor.ButtonsCapturedEventArgs e)
		{
			try
			{
				// Capture events may arrive off the UI thread, so the call is re-posted there with
				// the same arguments.
				if (this.InvokeRequired)
				{
					this.BeginInvoke(new Action(() => JoystickButtonPressEditor_ButtonsCaptured(sender, e)));
					return;
				}

				if (this.cmbType.SelectedIndex != JoystickTypeIndex)
					return;

				var caps = e?.Bindings;
				if (caps == null || caps.Length == 0)
					return;

				var first = caps[0];

				var selected = cmbDeviceList.Items.OfType<DeviceInfo>().FirstOrDefault(d => d.DeviceInstancePath == first.DeviceInstancePath);

				// prefer using existing Hotkey instance
				var dh = _hotkey as DeviceHotkey;
				if (dh == null)
				{
					dh = new DeviceHotkey();
					_hotkey = dh;
				}

				dh.Bindings = caps.Select(b => new DeviceButtonBinding { DeviceInstancePath = b.DeviceInstancePath, DeviceName = b.DeviceName, DeviceType = b.DeviceType, ButtonId = b.ButtonId, ButtonName = b.ButtonName, AxisAsButton = b.AxisAsButton, AxisThreshold = b.AxisThreshold }).ToList();
				// The listed name of the first binding's device wins over the joined binding
				// names.
				dh.FriendlyName = selected?.FriendlyName ?? string.Join(" + ", dh.Bindings.Select(x => x.ToString()));
			}
			catch (Exception ex) { Trace.TraceInformation(ex.ToString()); }
		}

		private void DevicePicker_DevicesChanged(object sender, EventArgs e)
		{
			var devices = devicePicker?.GetAvailableDevices();
			SetAvailableDevices(devices);
		}

		private void CmbOpenXRController_SelectedIndexChanged(object sender, EventArgs e)
		{
			PopulateOpenXRButtonsForSelection();
		}

		public void SetAvailableDevices(IEnumerable<DeviceInfo> devices)
		{
			// BeginInvoke returns at once, so the list is updated later on the UI thread, not
			// before this call returns.
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new Action(() => SetAvailableDevices(devices)));
				return;
			}

			cmbDeviceList.Items.Clear();
			// A null sequence leaves the list empty.
			if (devices != null)
			{
				foreach (var d in devices)
				{
					cmbDeviceList.Items.Add(d);
				}
			}

			cmbDeviceList.DisplayMember = "FriendlyName";
			cmbDeviceList.ValueMember = "DeviceInstancePath";

			if (_hotkey is DeviceHotkey dh && dh.Bindings != null && dh.Bindings.Count > 0)
			{
				var first = dh.Bindings[0];
				// select matching device
				for (int i = 0; i < cmbDeviceList.Items.Count; i++)
				{
					if (cmbDeviceList.Items[i] is DeviceInfo di && di.DeviceInstancePath == first.DeviceInstancePath)
					{
						cmbDeviceList.SelectedIndex = i;
						break;
					}
				}
			}

			PopulateDeviceButtonsForSelection();
			PopulateOpenXRControllers();

			// ensure the joystick editor knows about the picker instance
			try { joystickButtonPressEditor?.SetDevicePickerService(devicePicker); } catch { }
		}

		private void PopulateOpenXRControllers()
		{
			if (cmbOpenXRController == null)
				return;

			// Captured before Items.Clear, which drops the selection; it is restored by instance
			// path, otherwise the first controller is chosen.
			var previousSelection = (cmbOpenXRController.SelectedItem as DeviceInfo)?.DeviceInstancePath;
			var controllers = OpenXRControllerDevices.AvailableDevices.ToList();

			cmbOpenXRController.BeginUpdate();
			try
			{
				cmbOpenXRController.Items.Clear();
				foreach (var item in controllers)
					cmbOpenXRController.Items.Add(item);
			}
			finally
			{
				cmbOpenXRController.EndUpdate();
			}

			SelectOpenXRController(previousSelection);
			if (cmbOpenXRController.SelectedIndex < 0 && cmbOpenXRController.Items.Count > 0)
				cmbOpenXRController.SelectedIndex = 0;

			// Called directly so the button list matches the final controller selection whether or
			// not a change event fired.
			PopulateOpenXRButtonsForSelection();
		}

		private void PopulateOpenXRButtonsForSelection()
		{
			if (cmbOpenXRButton == null)
				return;

			var previousButtonId = (cmbOpenXRButton.SelectedItem as OpenXRButtonOption)?.ButtonId;
			var controller = cmbOpenXRController.SelectedItem as DeviceInfo;
			// Paths other than the two known controller paths give no hand, and the button list is
			// emptied.
			var hand = ResolveOpenXRHand(controller?.DeviceInstancePath);
			if (!hand.HasValue)
			{
				cmbOpenXRButton.Items.Clear();
				return;
			}

			// Button ids 1 through 8, named per hand.
			var buttons = Enumerable.Range(1, 8)
				.Select(buttonId => new OpenXRButtonOption { ButtonId = buttonId, Name = OpenXRControllerButtons.GetName(hand.Value, buttonId) })
				.ToList();

			cmbOpenXRButton.BeginUpdate();
			try
			{
				cmbOpenXRButton.Items.Clear();
				foreach (var button in buttons)
					cmbOpenXRButton.Items.Add(button);
			}
			finally
			{
				cmbOpenXRButton.EndUpdate();
			}

			cmbOpenXRButton.DisplayMember = "Name";
			cmbOpenXRButton.ValueMember = "ButtonId";
			// Keeps the earlier button id if it still exists, otherwise selects the first entry.
			SelectOpenXRButton(previousButtonId);
			if (cmbOpenXRButton.SelectedIndex < 0 && cmbOpenXRButton.Items.Count > 0)
				cmbOpenXRButton.SelectedIndex = 0;
		}

		/// <summary>
		/// Null or empty paths and paths with no exact ordinal match leave the selection unchanged.
		/// </summary>
		private void SelectOpenXRController(string deviceInstancePath)
		{
			if (string.IsNullOrEmpty(deviceInstancePath))
				return;

			foreach (var item in cmbOpenXRController.Items)
			{
				if (item is DeviceInfo device && string.Equals(device.DeviceInstancePath, deviceInstancePath, StringComparison.Ordinal))
				{
					cmbOpenXRController.SelectedItem = item;
					return;
				}
			}
		}

		private void SelectOpenXRButton(int? buttonId)
		{
			if (!buttonId.HasValue)
				return;

			foreach (var item in cmbOpenXRButton.Items)
			{
				if (item is OpenXRButtonOption option && option.ButtonId == buttonId.Value)
				{
					cmbOpenXRButton.SelectedItem = item;
					return;
				}
			}
		}

		/// <summary>
		/// A binding counts as OpenXR by its DeviceType or by one of the two fixed controller paths
		/// that ResolveOpenXRHand recognises.
		/// </summary>
		private static bool IsOpenXRBinding(DeviceButtonBinding binding)
		{
			if (binding == null)
				return false;

			if (binding.DeviceType == DeviceType.OpenXR)
				return true;

			return string.Equals(binding.DeviceInstancePath, "OpenXR\\LeftController", StringComparison.Ordinal) ||
				   string.Equals(binding.DeviceInstancePath, "OpenXR\\RightController", StringComparison.Ordinal);
		}

		private static OpenXRControllerHand? ResolveOpenXRHand(string deviceInstancePath)
		{
			if (string.Equals(deviceInstancePath, "OpenXR\\LeftController", StringComparison.Ordinal))
				return OpenXRControllerHand.Left;
			if (string.Equals(deviceInstancePath, "OpenXR\\RightController", StringComparison.Ordinal))
				return OpenXRControllerHand.Right;

			return null;
		}

		/// <summary>
		/// Only a DeviceHotkey with bindings updates the joystick editor; other hotkeys leave it
		/// unchanged.
		/// </summary>
		private void PopulateDeviceButtonsForSelection()
		{
			if (joystickButtonPressEditor == null)
				return;

			if (_hotkey is DeviceHotkey dh && dh.Bindings != null && dh.Bindings.Count > 0)
			{
				try
				{
					var b = dh.Bindings[0];
					joystickButtonPressEditor.SelectedDeviceInstancePath = b.DeviceInstancePath;
					if (!string.IsNullOrEmpty(dh.FriendlyName))
						joystickButtonPressEditor.SetSuggestion(dh.FriendlyName);
				}
				catch (Exception ex) { Trace.TraceInformation(ex.ToString()); }
			}
		}

		/// <summary>
		/// Exceptions are caught here because an async void handler has no caller to receive them;
		/// the code after the await resumes on the UI thread.
		/// </summary>
		private async void BtnRefreshDevices_Click(object sender, EventArgs e)
		{
			if (devicePicker != null)
			{
				try
				{
					await devicePicker.RefreshAsync();
					SetAvailableDevices(devicePicker.GetAvailableDevices());
				}
				catch (Exception ex)
				{
					Trace.TraceInformation(ex.ToString());
				}
			}
		}

		/// <summary>
		/// Item type for the button combo, shown by Name and matched by ButtonId in
		/// SelectOpenXRButton.
		/// </summary>
		private sealed class OpenXRButtonOption
		{
			public int ButtonId { get; set; }
			public string Name { get; set; }
		}
	}
}
