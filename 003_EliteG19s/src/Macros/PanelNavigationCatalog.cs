/*
 * Holds fixed data about the game's four tracked interface panels and answers lookups against it:
 * tab counts, wrap-around tab indices, which action name focuses which panel, and which actions a
 * macro needs to open a panel tab or close a panel. Each lookup scans a small static array
 * linearly and returns the first match, reporting success through a Try-style bool with default
 * out values on a miss. The static arrays are built once at type initialization and never change
 * afterwards. Tab counts come from the private constants, and the external panel gains one extra
 * tab when a target tab is present.
 */
using System;
using System.Collections.Generic;
using EliteJournalReader.Events;

namespace EliteG19s.Macros
{
    internal static class PanelNavigationCatalog
    {
        /// <summary>
        /// Pairs a tracked panel with its tab count. When SupportsExternalTargetTab is set,
        /// TryGetTrackedTabCount adds one tab if the caller reports a target tab.
        /// </summary>
        private readonly struct TrackedPanelDefinition
        {
            public TrackedPanelDefinition(StatusGuiFocus guiFocus, int baseTabCount, bool supportsExternalTargetTab = false)
            {
                GuiFocus = guiFocus;
                BaseTabCount = baseTabCount;
                SupportsExternalTargetTab = supportsExternalTargetTab;
            }

            public StatusGuiFocus GuiFocus { get; }
            public int BaseTabCount { get; }
            public bool SupportsExternalTargetTab { get; }
        }

        /// <summary>
        /// Maps an action name to the panel that action brings into focus.
        /// </summary>
        private readonly struct DirectFocusPanelDefinition
        {
            public DirectFocusPanelDefinition(string actionName, StatusGuiFocus guiFocus)
            {
                ActionName = actionName;
                GuiFocus = guiFocus;
            }

            public string ActionName { get; }
            public StatusGuiFocus GuiFocus { get; }
        }

        private static readonly TrackedPanelDefinition[] trackedPanelDefinitions =
        [
            new TrackedPanelDefinition(StatusGuiFocus.InternalPanel, InternalPanelTabCount),
            new TrackedPanelDefinition(StatusGuiFocus.ExternalPanel, ExternalPanelBaseTabCount, supportsExternalTargetTab: true),
            new TrackedPanelDefinition(StatusGuiFocus.CommsPanel, CommsPanelTabCount),
            new TrackedPanelDefinition(StatusGuiFocus.RolePanel, RolePanelTabCount)
        ];

        /// <summary>
        /// Two names, FocusCommsPanel and QuickCommsPanel, resolve to the comms panel, so a reverse
        /// lookup by panel would not be unique.
        /// </summary>
        private static readonly DirectFocusPanelDefinition[] directFocusPanelDefinitions =
        [
            new DirectFocusPanelDefinition("FocusLeftPanel", StatusGuiFocus.ExternalPanel),
            new DirectFocusPanelDefinition("FocusRightPanel", StatusGuiFocus.InternalPanel),
            new DirectFocusPanelDefinition("FocusCommsPanel", StatusGuiFocus.CommsPanel),
            new DirectFocusPanelDefinition("FocusRadarPanel", StatusGuiFocus.RolePanel),
            new DirectFocusPanelDefinition("QuickCommsPanel", StatusGuiFocus.CommsPanel)
        ];

        /// <summary>
        /// Lists every cycle, up/down and direct-focus action name in one place, combining the
        /// names from the definitions above with UI_Up and UI_Down.
        /// </summary>
        private static readonly string[] observedInterfaceActionNames =
        [
            "CycleNextPanel",
            "CyclePreviousPanel",
            "UI_Up",
            "UI_Down",
            "FocusLeftPanel",
            "FocusRightPanel",
            "FocusCommsPanel",
            "FocusRadarPanel",
            "QuickCommsPanel"
        ];

        /// <summary>
        /// Static fields initialize in textual order, so this must stay below
        /// trackedPanelDefinitions. If it were moved above, ConvertAll would receive a null array
        /// during type initialization.
        /// </summary>
        private static readonly StatusGuiFocus[] trackedGuiFoci = Array.ConvertAll(
            trackedPanelDefinitions,
            static definition => definition.GuiFocus);
        
        private const int InternalPanelTabCount = 7; // Right
        private const int ExternalPanelBaseTabCount = 4; // Left
        private const int CommsPanelTabCount = 6; // Top
        private const int RolePanelTabCount = 3; // Bottom

        public static IReadOnlyList<StatusGuiFocus> TrackedGuiFoci => trackedGuiFoci;

        internal static IReadOnlyList<string> ObservedInterfaceActionNames => observedInterfaceActionNames;

        internal static bool TryGetTrackedTabCount(StatusGuiFocus guiFocus, bool hasExternalTargetTab, out int tabCount)
        {
            if (TryGetTrackedPanelDefinition(guiFocus, out var definition))
            {
                tabCount = definition.BaseTabCount;
                // Only the external panel has this flag, so it goes from 4 tabs to 5 when a target
                // exists.
                if (definition.SupportsExternalTargetTab && hasExternalTargetTab)
                {
                    tabCount++;
                }

                return true;
            }

            tabCount = 0;
            return false;
        }

        internal static bool TryNormalizeTrackedTabIndex(
            StatusGuiFocus guiFocus,
            int currentIndex,
            bool hasExternalTargetTab,
            out int normalizedIndex)
        {
            // The tabCount > 0 check guards the modulo against division by zero when a focus is
            // unknown.
            if (TryGetTrackedTabCount(guiFocus, hasExternalTargetTab, out var tabCount) && tabCount > 0)
            {
                // C# % keeps the sign of the dividend, so a second modulo is needed to wrap
                // negatives. With 7 tabs, -1 gives -1 % 7 = -1, then (-1 + 7) % 7 = 6, the last
                // tab; 9 gives 2.
                normalizedIndex = ((currentIndex % tabCount) + tabCount) % tabCount;
                return true;
            }

            normalizedIndex = 0;
            return false;
        }

        internal static bool TryGetDirectFocusTargetGuiFocus(string actionName, out StatusGuiFocus guiFocus)
        {
            if (!string.IsNullOrWhiteSpace(actionName))
            {
                for (var i = 0; i < directFocusPanelDefinitions.Length; i++)
                {
                    // Matching ignores case, and the first match in array order wins.
                    if (!string.Equals(directFocusPanelDefinitions[i].ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    guiFocus = directFocusPanelDefinitions[i].GuiFocus;
                    return true;
                }
            }

            // Null, empty or whitespace names and unknown names all end here and report NoFocus.
            guiFocus = StatusGuiFocus.NoFocus;
            return false;
        }

        internal static bool TryResolveMacroPanel(MacroPanel panel, out StatusGuiFocus guiFocus, out string focusActionName)
        {
            switch (panel)
            {
                case MacroPanel.ExternalPanel:
                    guiFocus = StatusGuiFocus.ExternalPanel;
                    focusActionName = "FocusLeftPanel";
                    return true;
                case MacroPanel.InternalPanel:
                    guiFocus = StatusGuiFocus.InternalPanel;
                    focusActionName = "FocusRightPanel";
                    return true;
                case MacroPanel.RolePanel:
                    guiFocus = StatusGuiFocus.RolePanel;
                    focusActionName = "FocusRadarPanel";
                    return true;
                case MacroPanel.CommsPanel:
                    guiFocus = StatusGuiFocus.CommsPanel;
                    focusActionName = "FocusCommsPanel";
                    return true;
                default:
                    guiFocus = StatusGuiFocus.NoFocus;
                    focusActionName = null;
                    return false;
            }
        }

        internal static IEnumerable<string> GetRequiredOpenPanelTabActionNames(MacroPanel panel)
        {
            // Because this is a lazy iterator, nothing runs until the caller enumerates it. For an
            // unresolved panel only the two cycle actions are produced.
            if (TryResolveMacroPanel(panel, out _, out var focusActionName))
            {
                yield return focusActionName;
            }

            yield return "CycleNextPanel";
            yield return "CyclePreviousPanel";
        }

        /// <summary>
        /// For an unresolved panel this yields an empty sequence.
        /// </summary>
        internal static IEnumerable<string> GetRequiredClosePanelActionNames(MacroPanel panel)
        {
            if (TryResolveMacroPanel(panel, out _, out var focusActionName))
            {
                yield return focusActionName;
            }
        }

        internal static bool TryGetExternalTargetTabIndex(bool hasTargetTab, out int targetTabIndex)
        {
            if (hasTargetTab)
            {
                // Tabs are zero-based, so the target tab sits just after the four base tabs, at
                // index 4, the last of 5.
                targetTabIndex = ExternalPanelBaseTabCount;
                return true;
            }

            targetTabIndex = 0;
            return false;
        }

        private static bool TryGetTrackedPanelDefinition(StatusGuiFocus guiFocus, out TrackedPanelDefinition definition)
        {
            for (var i = 0; i < trackedPanelDefinitions.Length; i++)
            {
                if (trackedPanelDefinitions[i].GuiFocus != guiFocus)
                {
                    continue;
                }

                definition = trackedPanelDefinitions[i];
                return true;
            }

            // On a miss the out value is a default struct with BaseTabCount 0, which is why
            // callers check the returned bool before using it.
            definition = default;
            return false;
        }
    }
}
