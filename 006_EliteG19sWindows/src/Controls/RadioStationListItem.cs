/*
 * Adapts a RadioStation to a reorderable list, passing Name reads and writes straight through so a
 * rename in the list edits the wrapped station itself.
 */
using EliteG19s.Radio;

namespace EliteG19s.Windows.Controls
{
    public class RadioStationListItem : IReorderableListItem<RadioStation>
    {
        public RadioStation RadioStation { get; set; }

        public RadioStationListItem()
        {
            RadioStation = new RadioStation();
        }

        public RadioStationListItem(RadioStation station)
        {
            // A null argument becomes a new RadioStation, so the wrapper starts with a station.
            RadioStation = station ?? new RadioStation();
        }

        public string Name
        {
            get => RadioStation?.Name;
            // Writes are ignored if RadioStation has been set to null.
            set { if (RadioStation != null) RadioStation.Name = value; }
        }

        public RadioStation Value => RadioStation;

        public override string ToString() => Name ?? base.ToString();
    }
}
