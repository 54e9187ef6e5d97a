/*
 * Script branch that follows its own chain of elements only when the flight's selected option
 * equals this option's text. SetNextOptionElement builds the chain while the script is assembled.
 * At run time Execute stores one choice per flight, and GetNextElement returns it.
 */
using EliteJournalReader.Events;
using System;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    public class ScriptInteractiveOption : ScriptElement
    {
        public string Option { get; private set; }

        /// <summary>
        /// Key for this instance's entry in flight.State, so each option keeps its own per-flight
        /// decision.
        /// </summary>
        private readonly Guid guid = Guid.NewGuid();
        private ScriptElement lastOptionElement;

        public ScriptInteractiveOption(string option)
        {
            // Whitespace-only text becomes null; other text is trimmed before comparison.
            Option = string.IsNullOrWhiteSpace(option) ? null : option.Trim();
        }

        public async override Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status)
        {
            if (Option == flight.SelectedInteractiveOption)
                flight.State[guid] = NextElement;
            else
                flight.State[guid] = lastOptionElement?.NextElement;
        }

        public override ScriptElement GetNextElement(Flight flight)
        {
            // Until Execute has stored a choice for this flight, the ordinary next element is
            // used.
            if (flight.State.TryGetValue(guid, out var state))
                return state as ScriptElement;
            else
                return base.GetNextElement(flight);
        }

        /// <summary>
        /// Appends an element to the chain of elements that belong to this option.
        /// </summary>
        public void SetNextOptionElement(ScriptElement elt)
        {
            // The first call sets the chain head; later calls link onto the previous tail.
            if (lastOptionElement != null)
                this.lastOptionElement.NextElement = elt;
            else
                this.NextElement = elt;

            this.lastOptionElement = elt;
        }

        public override string ToString()
        {
            return "Interactive Option: " + Option + " -> " + (lastOptionElement?.ToString() ?? "null");
        }
    }
}
