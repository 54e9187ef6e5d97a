/*
 * Script step that sends a message with answer options through the traffic manager, then marks the
 * flight status as having transmitted and wanting to keep the microphone. It adds no delay of its
 * own, so the script moves on right away.
 */
using EliteJournalReader.Events;
using System;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    public class ScriptInteractiveMessage : ScriptElement
    {
        public ScriptActors ScriptActor { get; private set; }
        public ScriptLine Message { get; private set; }
        public int Duration { get; private set; }
        public string[] Options { get; private set; }

        public ScriptInteractiveMessage(ScriptActors scriptActor, ScriptLine message, string[] options)
        {
            ScriptActor = scriptActor;
            Message = message;
            Options = options;
            // Every interactive message starts with a duration of 15, which is passed along with
            // the message.
            Duration = 15;
        }

        public async override Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status)
        {
            // The pilot actor maps to this flight's pilot; every other actor comes from the traffic
            // manager's table.
            var actor = ScriptActor == ScriptActors.Pilot ? flight.Pilot : trafficManager.Actors[ScriptActor];
            // Only the text part of the generated pair is used; a null Message sends
            // "(unintelligible)" from the fallback tuple.
            var (_, message) = Message?.GenerateText(flight, trafficManager) ?? (" ... ", "(unintelligible)");

            // Uppercases just the first character and keeps the rest as generated.
            message = message.Substring(0, 1).ToUpper() + message.Substring(1);
            trafficManager.FireOnMessage(flight, actor, message, Options, Duration);
            
            status.WantsToKeepTheMike = true;
            status.HasTransmitted = true;
        }

        public override long GetDelay(Random rnd)
        {
            return 0; // Resume immediately after sending message
        }

        public override string ToString()
        {
            return "Interactive Message: " + Message.ToString();
        }
    }
}
