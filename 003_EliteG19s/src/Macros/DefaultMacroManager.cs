using System.Collections.Generic;
using EliteJournalReader.Events;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Built-in macros run by name (DefaultMacroStep, ExecuteDefaultMacroAsync). SetDestination
    /// runs the two galaxy map macros around typing the system name into the map's search field.
    /// </summary>
    public static class DefaultMacroManager
    {
        public const string GalaxyMapNavigationStart = "Galaxy Map Navigation Start";
        public const string GalaxyMapNavigationFinish = "Galaxy Map Navigation Finish";

        public static List<Macro> GetDefaultMacros() => new List<Macro>
        {
            new Macro
            {
                Name = GalaxyMapNavigationStart,
                Steps = new List<ActionStep>
                {
                    new GameActionStep { ActionName = "GalaxyMapOpen" },
                    new WaitForGuiFocusActionStep { GuiFocus = StatusGuiFocus.GalaxyMap, TimeoutMs = 5000 },
                    new DelayActionStep { Delay = StandardDelay.Long },
                    new GameActionStep { ActionName = "UI_Up" },
                    new DelayActionStep { Delay = StandardDelay.Short },
                    new GameActionStep { ActionName = "UI_Select" },
                    new DelayActionStep { Delay = StandardDelay.Short },
                }
            },
            new Macro
            {
                Name = GalaxyMapNavigationFinish,
                Steps = new List<ActionStep>
                {
                    new KeyPressActionStep { VirtualKey = InputSimulator.VirtualKeyShort.RETURN },
                    new DelayActionStep { Delay = StandardDelay.Long },
                    new GameActionStep { ActionName = "UI_Right" },
                    new DelayActionStep { Delay = StandardDelay.Short },
                    new GameActionStep { ActionName = "UI_Select" },
                    new DelayActionStep { Delay = StandardDelay.Medium },
                    new GameActionStep { ActionName = "GalaxyMapOpen" },
                }
            },
        };
    }
}
