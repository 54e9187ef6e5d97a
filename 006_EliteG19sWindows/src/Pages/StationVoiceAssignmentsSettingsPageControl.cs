/*
 * Keeps a single reorderable list of station voice assignments in sync with two string-to-string
 * dictionaries on the traffic-control options: manual overrides and pinned voices. LoadFromOptions
 * flattens both dictionaries into list items, flagging each with its origin. ApplyToOptions
 * rebuilds both dictionaries from the list, routing each item by that flag, so the list fully
 * replaces the earlier settings instead of merging with them. Neither method reads the memories
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
	/// <summary>
	/// Manage station-specific voice overrides.
	/// </summary>
	internal class StationVoiceAssignmentsSettingsPageControl
		: UserControl, ISettingsWizardPageBinder
	{
		private System.ComponentModel.IContainer components;
		private InfoControl infoStationVoiceAssignmentsHelp;
		private ReorderableListControl<StationVoiceAssignmentListItem, StationVoiceAssignment> lstStationVoiceAssignments;
		private Label lblStationVoiceAssignmentsPageTitle;

		public StationVoiceAssignmentsSettingsPageControl()
		{
			InitializeComponent();
		}

		public InfoControl HelpControl => infoStationVoiceAssignmentsHelp;

		public Label PageTitleLabel => lblStationVoiceAssignmentsPageTitle;

		public ReorderableListControl<StationVoiceAssignmentListItem, StationVoiceAssignment> StationVoiceAssignmentsList => lstStationVoiceAssignments;

		public void ApplyToOptions(
			EliteG19sOptions options,
			Dictionary<EliteG19s.Memories.MemoryKey, EliteG19s.Memories.Memory> memories)
		{
			// Creates the options section if it is missing, so both dictionaries can be read and
			// written below.
			options.SpaceTrafficControlOptions ??= new SpaceTrafficControl.SpaceTrafficControlOptions();
			var manualOverrides = options.SpaceTrafficControlOptions.StationVoiceOverrides ??
				new Dictionary<string, string>();
			var pinnedVoices = options.SpaceTrafficControlOptions.PinnedStationVoices ??
				new Dictionary<string, string>();

			// Existing dictionary instances are emptied and reused, so removing an entry from the
			// list also removes it from the options.
			manualOverrides.Clear();
			pinnedVoices.Clear();

			// If the list control is null, the loop sees an empty sequence and Apply leaves both
			// dictionaries empty.
			var items = StationVoiceAssignmentsList?.Items;
			foreach (var assignment in items ?? Enumerable.Empty<StationVoiceAssignmentListItem>())
			{
				// An item is skipped silently if it has no payload or a blank key or voice name.
				// For example, Key "A" with VoiceName " " is dropped.
				if (assignment?.Item == null ||
					string.IsNullOrWhiteSpace(assignment.Item.Key) ||
					string.IsNullOrWhiteSpace(assignment.Item.VoiceName))
				{
					continue;
				}

				// When two items in the same group share a key, the later one wins. A key may
				// still end up in both dictionaries if one entry is manual and another is pinned.
				if (assignment.Item.IsManualOverride)
				{
					manualOverrides[assignment.Item.Key] = assignment.Item.VoiceName;
				}
				else
				{
					pinnedVoices[assignment.Item.Key] = assignment.Item.VoiceName;
				}
			}

			// Assigning the dictionaries back matters when either one was null and a new
			// dictionary was created above.
			options.SpaceTrafficControlOptions.StationVoiceOverrides = manualOverrides;
			options.SpaceTrafficControlOptions.PinnedStationVoices = pinnedVoices;
		}

		public void LoadFromOptions(
			EliteG19sOptions options,
			Dictionary<EliteG19s.Memories.MemoryKey, EliteG19s.Memories.Memory> memories)
		{
			// Load also writes to options, creating the section when it is absent.
			options.SpaceTrafficControlOptions ??= new SpaceTrafficControl.SpaceTrafficControlOptions();
			var manualOverrides = options.SpaceTrafficControlOptions.StationVoiceOverrides ??
				new Dictionary<string, string>();

			var assignments = new List<StationVoiceAssignmentListItem>();
			// Manual overrides are listed first and marked as manual; pinned voices follow, marked as not manual.
			foreach (var pair in manualOverrides)
			{
				assignments.Add(
					new StationVoiceAssignmentListItem(
						new StationVoiceAssignment
						{
							Key = pair.Key,
							VoiceName = pair.Value,
							IsManualOverride = true,
						}));
			}

			var pinnedVoices = options.SpaceTrafficControlOptions.PinnedStationVoices ??
				new Dictionary<string, string>();
			foreach (var pair in pinnedVoices)
			{
				assignments.Add(
					new StationVoiceAssignmentListItem(
						new StationVoiceAssignment
						{
							Key = pair.Key,
							VoiceName = pair.Value,
							IsManualOverride = false,
						}));
			}

			// Within each group, items follow the dictionary's enumeration order.
			StationVoiceAssignmentsList.SetItems(
				assignments,
				item => item);
		}

		/// <summary>
		/// Disposes designer-owned components before the base control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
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
			this.infoStationVoiceAssignmentsHelp = new EliteG19s.Windows.Controls.InfoControl();
			this.lstStationVoiceAssignments = new EliteG19s.Windows.Controls.ReorderableListControl<EliteG19s.Windows.Controls.StationVoiceAssignmentListItem, EliteG19s.Windows.Controls.StationVoiceAssignment>();
			this.lblStationVoiceAssignmentsPageTitle = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			// infoStationVoiceAssignmentsHelp
			//
			this.infoStationVoiceAssignmentsHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.infoStationVoiceAssignmentsHelp.BackColor = System.Drawing.Color.Transparent;
			this.infoStationVoiceAssignmentsHelp.Location = new System.Drawing.Point(568, 12);
			this.infoStationVoiceAssignmentsHelp.Name = "infoStationVoiceAssignmentsHelp";
			this.infoStationVoiceAssignmentsHelp.Size = new System.Drawing.Size(24, 24);
			this.infoStationVoiceAssignmentsHelp.TabIndex = 1;
			this.infoStationVoiceAssignmentsHelp.Text = "Manage station voice assignments and playback options here. Add or remove assignments, then select station voice assignments from the app when you want background listening.";
			//
			// lstStationVoiceAssignments
			//
			this.lstStationVoiceAssignments.BackColor = System.Drawing.Color.Transparent;
			this.lstStationVoiceAssignments.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lstStationVoiceAssignments.Location = new System.Drawing.Point(0, 62);
			this.lstStationVoiceAssignments.Name = "lstStationVoiceAssignments";
			this.lstStationVoiceAssignments.Size = new System.Drawing.Size(593, 319);
			this.lstStationVoiceAssignments.TabIndex = 2;
			//
			// lblStationVoiceAssignmentsPageTitle
			//
			this.lblStationVoiceAssignmentsPageTitle.AutoSize = true;
			this.lblStationVoiceAssignmentsPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
			this.lblStationVoiceAssignmentsPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
			this.lblStationVoiceAssignmentsPageTitle.Location = new System.Drawing.Point(12, 12);
			this.lblStationVoiceAssignmentsPageTitle.Name = "lblStationVoiceAssignmentsPageTitle";
			this.lblStationVoiceAssignmentsPageTitle.Size = new System.Drawing.Size(258, 24);
			this.lblStationVoiceAssignmentsPageTitle.TabIndex = 0;
			this.lblStationVoiceAssignmentsPageTitle.Text = "Station Voice Assignments";
			//
			// StationVoiceAssignmentsSettingsPageControl
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.infoStationVoiceAssignmentsHelp);
			this.Controls.Add(this.lstStationVoiceAssignments);
			this.Controls.Add(this.lblStationVoiceAssignmentsPageTitle);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.Name = "StationVoiceAssignmentsSettingsPageControl";
			this.Size = new System.Drawing.Size(593, 381);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
