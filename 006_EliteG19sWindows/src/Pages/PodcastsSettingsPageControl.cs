/*
 * Settings-wizard page that edits the ordered list of podcast feeds kept in
 * EliteG19sOptions.Podcasts. LoadFromOptions copies that list into a reorderable list control,
 * wrapping each NamedUrl in a NamedUrlListItem, and attaches the create and edit handlers.
 * ApplyToOptions later writes the rows back in their displayed order. The list control and help
 * icon are also exposed through read-only properties.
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
	/// Podcasts page control for the settings wizard.
	/// Manages podcast settings and provides reusable controls for MFD integration.
	/// </summary>
	internal class PodcastsSettingsPageControl : UserControl, ISettingsWizardPageBinder
	{
		private IContainer? components;
		/// <summary>
		/// Assigned in InitializeComponent, which the constructor runs, so these are non-null once
		/// construction finishes.
		/// </summary>
		private ReorderableListControl<NamedUrlListItem, NamedUrl> lstPodcasts = null!;
		private Label lblPodcastsPageTitle = null!;
		private InfoControl infoPodcastsHelp = null!;

		public PodcastsSettingsPageControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Gets the help/info control for the page title area.
		/// </summary>
		public InfoControl HelpControl => infoPodcastsHelp;

		/// <summary>
		/// Gets the reorderable list control for managing podcast feeds.
		/// </summary>
		public ReorderableListControl<NamedUrlListItem, NamedUrl> PodcastsList => lstPodcasts;

		/// <summary>
		/// Syncs the UI control state back into the in-memory options object.
		/// </summary>
		/// <param name="options">The options object to populate.</param>
		public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
		{
			// Creates the list if it is absent, then rebuilds it from scratch so removed or
			// reordered rows are reflected. Rows whose wrapper or NamedUrl is null are skipped;
			// for example, rows A, null, B give [A, B].
			options.Podcasts ??= [];
			options.Podcasts.Clear();

			foreach (NamedUrlListItem? item in PodcastsList.Items)
			{
				if (item?.Item is not null)
				{
					options.Podcasts.Add(item.Item);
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
				// Populate the podcasts list
				if (PodcastsList != null && options.Podcasts != null)
				{
					PodcastsList.SetItems(options.Podcasts, podcast => new NamedUrlListItem(podcast));

					// The handlers are attached only when both the list control and
					// options.Podcasts are non-null; otherwise this page supplies no default item
					// or editor dialog.
					PodcastsList.CreatingItem += (s, ea) =>
					{
						ea.CreatedItem = new NamedUrlListItem(new NamedUrl { Name = "New Podcast", Url = new       Uri("https://link.to/podcast_rss_feed.xml") });
					};

					PodcastsList.EditingItem += (s, ea) =>
					{
						NamedUrlListItem? selectedItem = ea.Item;
						if (selectedItem == null) return;

						// The dialog receives the NamedUrl held by the row itself, and nothing is
						// replaced here, so on OK only a rebind is done to show the edited values.
						using var form = new NamedUrlEditorForm(selectedItem.Item);
						var result = form.ShowDialog(FindForm());

						if (result == DialogResult.OK)
						{
							PodcastsList.Items.ResetBindings();
							ea.Handled = true;
						}
						else if (form.DeleteRequested)
						{
							ea.DeleteRequested = true;
							ea.Handled = true;
						}
						else
						{
							// Every outcome marks the event handled; a cancel without a delete
							// request leaves the row unchanged.
							ea.Handled = true;
						}
					};
				}
			}
			catch(Exception ex)
			{
				// Failures while populating are logged and swallowed, leaving the page as far as
				// it got before the exception.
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
		/// The list starts at y 62 with height 319, ending at 381, which is the page height, and is
		/// anchored on all four sides. The help icon spans x 568 to 592 and stays pinned top-right.
		/// </summary>
		private void InitializeComponent()
		{
			lstPodcasts = new ReorderableListControl<NamedUrlListItem, NamedUrl>();
			lblPodcastsPageTitle = new Label();
			infoPodcastsHelp = new InfoControl();
			SuspendLayout();
			// 
			// lstPodcasts
			// 
			lstPodcasts.BackColor = Color.Transparent;
			lstPodcasts.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lstPodcasts.Location = new Point(0, 62);
			lstPodcasts.Name = "lstPodcasts";
			lstPodcasts.Size = new Size(593, 319);
			lstPodcasts.TabIndex = 1;
			// 
			// lblPodcastsPageTitle
			// 
			lblPodcastsPageTitle.AutoSize = true;
			lblPodcastsPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
			lblPodcastsPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
			lblPodcastsPageTitle.Location = new Point(12, 12);
			lblPodcastsPageTitle.Name = "lblPodcastsPageTitle";
			lblPodcastsPageTitle.Size = new Size(94, 24);
			lblPodcastsPageTitle.TabIndex = 0;
			lblPodcastsPageTitle.Text = "Podcasts";
			// 
			// infoPodcastsHelp
			// 
			infoPodcastsHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			infoPodcastsHelp.BackColor = Color.Transparent;
			infoPodcastsHelp.Location = new Point(568, 12);
			infoPodcastsHelp.Name = "infoPodcastsHelp";
			infoPodcastsHelp.Size = new Size(24, 24);
			infoPodcastsHelp.TabIndex = 2;
			infoPodcastsHelp.Text = "Manage podcast feeds and playback options here. Add or remove feeds, then select podcasts from the app when you want background listening.";
			// 
			// PodcastsSettingsPageControl
			// 
			AutoScaleDimensions = new SizeF(9F, 20F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.Transparent;
			Controls.Add(lstPodcasts);
			Controls.Add(lblPodcastsPageTitle);
			Controls.Add(infoPodcastsHelp);
			Font = new Font("Microsoft Sans Serif", 12F);
			Name = "PodcastsSettingsPageControl";
			Size = new Size(593, 381);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
