/*
 * Settings-wizard page that edits EliteG19sOptions.RadioStations as a reorderable list of
 * RadioStationListItem rows. LoadFromOptions fills the list from the options and attaches handlers
 * for creating and editing rows, with editing done in a RadioStationEditorForm dialog.
 * ApplyToOptions copies the rows back in display order, discarding any rows without a station. The
 * two public properties give access to the list control and the help icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using EliteG19s.Options;
using EliteG19s.Radio;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using EliteG19s.Memories;

namespace EliteG19s.Windows.Pages
{
	/// <summary>
	/// Radio Stations page control for the settings wizard.
	/// Manages radio station settings and provides reusable controls for MFD integration.
	/// </summary>
	internal class RadioStationsSettingsPageControl : UserControl, ISettingsWizardPageBinder
	{
		private IContainer? components;
		private InfoControl infoRadioStationsHelp = null!;
		/// <summary>
		/// Set by InitializeComponent, which the constructor calls first.
		/// </summary>
		private ReorderableListControl<RadioStationListItem, RadioStation> lstRadioStations = null!;
		private Label lblRadioStationsPageTitle = null!;

		public RadioStationsSettingsPageControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Gets the help/info control for the page title area.
		/// </summary>
		public InfoControl HelpControl => infoRadioStationsHelp;

		/// <summary>
		/// Gets the reorderable list control for managing radio stations.
		/// </summary>
		public ReorderableListControl<RadioStationListItem, RadioStation> RadioStationsList => lstRadioStations;

		/// <summary>
		/// Syncs the UI control state back into the in-memory options object.
		/// </summary>
		/// <param name="options">The options object to populate.</param>
		public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
		{
			// Ensures a list exists, then empties it so that it ends up holding exactly the
			// current non-null stations in row order. For example, rows S1, S2 after moving S2 up
			// give [S2, S1].
			options.RadioStations ??= new List<RadioStation>();
			options.RadioStations.Clear();

			foreach (RadioStationListItem item in RadioStationsList.Items)
			{
				if (item?.RadioStation is not null)
				{
					options.RadioStations.Add(item.RadioStation);
				}
			}
		}

		/// <summary>
		/// Loads options into the page controls when the page is initialized.
		/// </summary>
		/// <param name="options">The options object to load from.</param>
		public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
		{
			try
			{
				// Populate the radio stations list
				if (RadioStationsList != null && options.RadioStations != null)
				{
					RadioStationsList.SetItems(options.RadioStations, station => new RadioStationListItem(station));

					// The create and edit handlers exist only after a load with a non-null station
					// list.
					RadioStationsList.CreatingItem += (s, ea) =>
					{
						// Unlike the other list pages, a new station starts with no URL at all.
						ea.CreatedItem = new RadioStationListItem(new RadioStation { Name = "New Station", Url = null });
					};

					RadioStationsList.EditingItem += (s, ea) =>
					{
						RadioStationListItem? selectedItem = ea.Item;
						if (selectedItem == null) return;

						// The dialog works on the RadioStation held by the row; a result of OK
						// triggers only a rebind, since no object is swapped here.
						using var form = new RadioStationEditorForm(selectedItem.RadioStation);
						var result = form.ShowDialog(FindForm());

						if (result == DialogResult.OK)
						{
							RadioStationsList.Items.ResetBindings();
							ea.Handled = true;
						}
						else if (form.DeleteRequested)
						{
							// The delete request is forwarded through the event args, and every
							// branch sets Handled.
							ea.DeleteRequested = true;
							ea.Handled = true;
						}
						else
						{
							ea.Handled = true;
						}
					};
				}
			}
			catch(Exception ex)
			{
				// Any load error is traced and suppressed, so the page stays usable but may be
				// partly filled.
				Trace.TraceInformation(ex.ToString());
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Layout: the list begins at y 62 and is 319 high, reaching the bottom of the 381-high
		/// page, and stretches with it. The help icon ends at x 592, just inside the 593 width, and
		/// is pinned top-right.
		/// </summary>
		private void InitializeComponent()
		{
			infoRadioStationsHelp = new InfoControl();
			lstRadioStations = new ReorderableListControl<RadioStationListItem, RadioStation>();
			lblRadioStationsPageTitle = new Label();
			SuspendLayout();
			// 
			// infoRadioStationsHelp
			// 
			infoRadioStationsHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			infoRadioStationsHelp.BackColor = Color.Transparent;
			infoRadioStationsHelp.Location = new Point(568, 12);
			infoRadioStationsHelp.Name = "infoRadioStationsHelp";
			infoRadioStationsHelp.Size = new Size(24, 24);
			infoRadioStationsHelp.TabIndex = 2;
			infoRadioStationsHelp.Text = "Manage radio stations and playback options here. Add or remove stations, then select radio from the app when you want background listening.";
			// 
			// lstRadioStations
			// 
			lstRadioStations.BackColor = Color.Transparent;
			lstRadioStations.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lstRadioStations.Location = new Point(0, 62);
			lstRadioStations.Name = "lstRadioStations";
			lstRadioStations.Size = new Size(593, 319);
			lstRadioStations.TabIndex = 1;
			// 
			// lblRadioStationsPageTitle
			// 
			lblRadioStationsPageTitle.AutoSize = true;
			lblRadioStationsPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
			lblRadioStationsPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
			lblRadioStationsPageTitle.Location = new Point(12, 12);
			lblRadioStationsPageTitle.Name = "lblRadioStationsPageTitle";
			lblRadioStationsPageTitle.Size = new Size(143, 24);
			lblRadioStationsPageTitle.TabIndex = 0;
			lblRadioStationsPageTitle.Text = "Radio Stations";
			// 
			// RadioStationsSettingsPageControl
			// 
			AutoScaleDimensions = new SizeF(9F, 20F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.Transparent;
			Controls.Add(infoRadioStationsHelp);
			Controls.Add(lstRadioStations);
			Controls.Add(lblRadioStationsPageTitle);
			Font = new Font("Microsoft Sans Serif", 12F);
			Name = "RadioStationsSettingsPageControl";
			Size = new Size(593, 381);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
