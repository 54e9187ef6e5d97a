/*
 * Identifies a display by name and device id and resolves it to a Windows Forms screen. Equality
 * and hashing use exact, case-sensitive ordinal matches on both fields.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace EliteG19s.Options
{
    public class DisplayId
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public Screen FindScreen()
        {
            var screens = Screen.AllScreens;
            var displays = EliteG19sWindow.GetDisplays();
            // Tries the exact name and id pair first, then the name alone, then the id alone, so a
            // display still resolves if only one of its two fields has changed.
            var display = displays.FirstOrDefault(d => d.Name.Equals(Name, StringComparison.Ordinal) &&
                                                      d.Id.Equals(Id, StringComparison.Ordinal));
            if ((display == null) && !String.IsNullOrEmpty(Name))
            {
                display = displays.FirstOrDefault(d => d.Name.Equals(Name, StringComparison.Ordinal));
            }
            if ((display == null) && !String.IsNullOrEmpty(Id))
            {
                display = displays.FirstOrDefault(d => d.Id.Equals(Id, StringComparison.Ordinal));
            }
            var deviceId = display?.Id;
            // The chosen display's Id is matched against each screen's DeviceName; when no display
            // or screen matches, the primary screen is returned instead.
            return screens.FirstOrDefault(s => s.DeviceName.Equals(deviceId, StringComparison.Ordinal)) ?? Screen.PrimaryScreen;
        }
        public override int GetHashCode()
        {
            var hash = 23;
            // Each field's hash is added to 31 and multiplied in, with null counting as 0, so
            // instances whose Id and Name are equal always get equal hashes.
            hash *= 31 + (Id?.GetHashCode() ?? 0);
            hash *= 31 + (Name?.GetHashCode() ?? 0);
            return hash;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as DisplayId);
        }
        public bool Equals(DisplayId that)
        {
            // For each field, two nulls count as equal; otherwise the strings must match
            // ordinally.
            return that != null
                             && (Id?.Equals(that.Id, StringComparison.Ordinal) ?? that.Id == null)
                             && (Name?.Equals(that.Name, StringComparison.Ordinal) ?? that.Name == null);
        }
    }
}
