/*
 * Models a flight for the commander's own ship: its call sign is built from the traffic manager's
 * ship and commander details, and its scripts are limited to those labelled "#commander".
 * ConversationLine pairs an actor with a line of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl
{
    public class Conversation
    {
        public Conversation()
        {
        }
    }

    public class ConversationLine
    {
        public Actor Actor { get; set; }

        public string Text { get; set; }
    }

    public class PersonalFlight : Flight
    {
        public PersonalFlight(TrafficManager trafficManager) : base(trafficManager, isLoner: false)
        {
            SelectScript();
        }

        protected override CallSign GenerateCallSign()
        {
            return new CustomCallSign(trafficManager.ShipIdentifier, trafficManager.CommanderName, trafficManager.ShipManufacturer, trafficManager.Language);
        }

        protected override IEnumerable<Script> SelectMatchingScripts()
        {
            // Keeps only the base matches that carry the "#commander" label, so the result is
            // empty when none of them do.
            return base.SelectMatchingScripts().Where(s => s.Labels.Contains("#commander"));
        }
    }
}
