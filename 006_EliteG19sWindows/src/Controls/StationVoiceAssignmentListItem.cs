/*
 * Records which voice a station key uses and whether that choice was made by hand or
 * automatically, and adapts the record to a reorderable list. Every constructor funnels into the
 * one that takes an assignment, which swaps null for an empty object. Name is a derived label
 * whose setter discards input.
 */
using SpaceTrafficControl;

namespace EliteG19s.Windows.Controls
{
    public class StationVoiceAssignment
    {
        public string Key { get; set; }
        public string VoiceName { get; set; }
        public bool IsManualOverride { get; set; }
    }

    public class StationVoiceAssignmentListItem : IReorderableListItem<StationVoiceAssignment>
    {
        public StationVoiceAssignment Item { get; set; }

        /// <summary>
        /// Starts with an empty key and voice and is flagged manual, so a row added from the list
        /// counts as a hand-made entry.
        /// </summary>
        public StationVoiceAssignmentListItem()
            : this(new StationVoiceAssignment
            {
                Key = string.Empty,
                VoiceName = string.Empty,
                IsManualOverride = true
            })
        {
        }

        public StationVoiceAssignmentListItem(string key, string voiceName, bool isManualOverride)
            : this(new StationVoiceAssignment
            {
                Key = key,
                VoiceName = voiceName,
                IsManualOverride = isManualOverride
            })
        {
        }

        public StationVoiceAssignmentListItem(StationVoiceAssignment item)
        {
            // A null argument yields an assignment with null Key and VoiceName and
            // IsManualOverride false, which Name labels Auto.
            Item = item ?? new StationVoiceAssignment();
        }

        public string Name
        {
            get
            {
                string tag = Item.IsManualOverride ? "Manual" : "Auto";
                string stationText = StationVoiceAssignmentDisplay.DescribeKey(Item.Key);
                // Null, empty or whitespace-only voice names show as Unassigned; an automatic
                // entry with no voice reads "Auto - <key text> - Unassigned".
                string voiceText = string.IsNullOrWhiteSpace(Item.VoiceName) ? "Unassigned" : Item.VoiceName;
                return $"{tag} - {stationText} - {voiceText}";
            }
            set { }
        }

        public StationVoiceAssignment Value => Item;

        public override string ToString() => Name ?? base.ToString();
    }
}
