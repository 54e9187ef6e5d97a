/*
 * Settings-wizard page for the ordered racing-music track list stored in
 * EliteG19sOptions.RacingMusic. On load, each NamedUrl is wrapped in a NamedUrlListItem and shown
 * in a reorderable list, and handlers are attached that supply new default rows and open an editor
 * dialog for a chosen row. On apply, the rows are copied back into the options list in on-screen
 * order, replacing its previous contents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using EliteG19s.Options;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using EliteG19s.Memories;

namespace EliteG19s.Windows.Pages
{
	/// <summary>
	/// Racing Music page control for the settings wizard.
	/// Manages racing music settings and provides reusable controls for MFD integration.
	/// </summary>
	internal class RacingMusicSettingsPageControl : UserControl, ISettingsWizardPageBinder
	{
		private IContainer? components;
		private InfoControl infoRacingMusicHelp = null!;
		/// <summary>
		/// Created in InitializeComponent during construction, hence the null-forgiving initial
		/// values.
		/// </summary>
		private ReorderableListControl<NamedUrlListItem, NamedUrl> lstRacingMusic = null!;
		private Label lblRacingMusicPageTitle = null!;

		public RacingMusicSettingsPageControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Gets the help/info control for the page title area.
		/// </summary>
		public InfoControl HelpControl => infoRacingMusicHelp;

		/// <summary>
		/// Gets the reorderable list control for managing racing music tracks.
		/// </summary>
		public ReorderableListControl<NamedUrlListItem, NamedUrl> RacingMusicList => lstRacingMusic;

		/// <summary>
		/// Syncs the UI control state back into the in-memory options object.
		/// </summary>
		/// <param name="options">The options object to populate.</param>
		public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
		{
			// The list is cleared and refilled rather than merged, so deletions and reordering
			// carry over. Null rows or rows without a NamedUrl are dropped.
			options.RacingMusic ??= [];
			options.RacingMusic.Clear();

			foreach (NamedUrlListItem? item in RacingMusicList.Items)
			{
				if (item?.Item is not null)
				{
					options.RacingMusic.Add(item.Item);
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
				// Populate the racing music list
				if (RacingMusicList != null && options.RacingMusic != null)
				{
					// Event handlers are subscribed only here, after the items are set, and only
					// when options.RacingMusic is non-null.
					RacingMusicList.SetItems(options.RacingMusic, track => new NamedUrlListItem(track));

					RacingMusicList.CreatingItem += (s, ea) =>
					{
						// Each added row starts with a placeholder name and URL for the user to
						// edit.
						ea.CreatedItem = new NamedUrlListItem(new NamedUrl { Name = "New Track", Url = new Uri("https://link.to/racing_music_track.mp3") });
					};

					RacingMusicList.EditingItem += (s, ea) =>
					{
						NamedUrlListItem? selectedItem = ea.Item;
						if (selectedItem == null) return;

						// The editor is given the row's own NamedUrl object; on OK the list only
						// rebinds so the changed text appears.
						using var form = new NamedUrlEditorForm(selectedItem.Item);
						var result = form.ShowDialog(FindForm());

						if (result == DialogResult.OK)
						{
							RacingMusicList.Items.ResetBindings();
							ea.Handled = true;
						}
						else if (form.DeleteRequested)
						{
							// A delete request from the dialog is passed back through the event
							// args rather than removing the row here.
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
				// Exceptions are written to the trace log and not rethrown, so a failed load
				// leaves the list as it was when the error occurred.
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
		/// The list fills the area below the title, from y 62 down 319 pixels to the page's bottom
		/// edge at 381. The help icon sits at x 568 with width 24 and is anchored top-right.
		/// </summary>
		private void InitializeComponent()
		{
			infoRacingMusicHelp = new InfoControl();
			lstRacingMusic = new ReorderableListControl<NamedUrlListItem, NamedUrl>();
			lblRacingMusicPageTitle = new Label();
			SuspendLayout();
			// 
			// infoRacingMusicHelp
			// 
			infoRacingMusicHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			infoRacingMusicHelp.BackColor = Color.Transparent;
			infoRacingMusicHelp.Location = new Point(568, 12);
			infoRacingMusicHelp.Name = "infoRacingMusicHelp";
			infoRacingMusicHelp.Size = new Size(24, 24);
			infoRacingMusicHelp.TabIndex = 2;
			infoRacingMusicHelp.Text = "Manage racing music tracks and playback options here. Add or remove tracks, then select racing music from the app when you want background listening.";
			// 
			// lstRacingMusic
			// 
			lstRacingMusic.BackColor = Color.Transparent;
			lstRacingMusic.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lstRacingMusic.Location = new Point(0, 62);
			lstRacingMusic.Name = "lstRacingMusic";
			lstRacingMusic.Size = new Size(593, 319);
			lstRacingMusic.TabIndex = 1;
			// 
			// lblRacingMusicPageTitle
			// 
			lblRacingMusicPageTitle.AutoSize = true;
			lblRacingMusicPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
			lblRacingMusicPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
			lblRacingMusicPageTitle.Location = new Point(12, 12);
			lblRacingMusicPageTitle.Name = "lblRacingMusicPageTitle";
			lblRacingMusicPageTitle.Size = new Size(136, 24);
			lblRacingMusicPageTitle.TabIndex = 0;
			lblRacingMusicPageTitle.Text = "Racing Music";
			// 
			// RacingMusicSettingsPageControl
			// 
			AutoScaleDimensions = new SizeF(9F, 20F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.Transparent;
			Controls.Add(infoRacingMusicHelp);
			Controls.Add(lstRacingMusic);
			Controls.Add(lblRacingMusicPageTitle);
			Font = new Font("Microsoft Sans Serif", 12F);
			Name = "RacingMusicSettingsPageControl";
			Size = new Size(593, 381);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
