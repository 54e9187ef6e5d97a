/*
 * Immutable event arguments for three notifications: a change of GUI focus with its old and new
 * values, a reset of panel tab tracking with a reason, and a change in the external panel layout
 * that records whether a target tab existed before and after.
 */
using EliteJournalReader.Events;
using System;

namespace EliteG19s
{
	public sealed class GuiFocusChangedEventArgs : EventArgs
	{
		public GuiFocusChangedEventArgs(StatusGuiFocus oldGuiFocus, StatusGuiFocus newGuiFocus)
		{
			OldGuiFocus = oldGuiFocus;
			NewGuiFocus = newGuiFocus;
		}

		public StatusGuiFocus OldGuiFocus { get; }
		public StatusGuiFocus NewGuiFocus { get; }
	}

	public sealed class PanelTabTrackingResetEventArgs : EventArgs
	{
		public PanelTabTrackingResetEventArgs(string reason)
		{
			// A null, empty or whitespace reason is replaced by a fixed placeholder, so Reason is
			// never blank; the topology arguments below do the same with their own text.
			Reason = string.IsNullOrWhiteSpace(reason) ? "unspecified boundary" : reason;
		}

		public string Reason { get; }
	}

	public sealed class ExternalPanelTopologyChangedEventArgs : EventArgs
	{
		public ExternalPanelTopologyChangedEventArgs(bool hadTargetTab, bool hasTargetTab, string reason)
		{
			HadTargetTab = hadTargetTab;
			HasTargetTab = hasTargetTab;
			Reason = string.IsNullOrWhiteSpace(reason) ? "unspecified change" : reason;
		}

		public bool HadTargetTab { get; }
		public bool HasTargetTab { get; }
		public string Reason { get; }
	}
}
