/*
 * Immutable record of one station service: display name, icon, tooltip, a priority and its
 * position in the source data, plus whether it is a main service.
 */
using EliteG19s.Fonts;

namespace EliteG19s.Screens.Status
{
    internal sealed class StationServiceEntry
    {
        internal StationServiceEntry(string name, IconType iconType, string tooltip, int priority, int sourceOrder, bool isMain)
        {
            Name = name;
            IconType = iconType;
            Tooltip = tooltip;
            Priority = priority;
            SourceOrder = sourceOrder;
            IsMain = isMain;
        }

        internal string Name { get; }
        internal IconType IconType { get; }
        internal string Tooltip { get; }
        internal int Priority { get; }
        internal int SourceOrder { get; }
        internal bool IsMain { get; }
        /// <summary>
        /// Always true, since every entry is built with an IconType.
        /// </summary>
        internal bool HasIcon { get { return true; } }
    }
}
