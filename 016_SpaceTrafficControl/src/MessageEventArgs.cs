/*
 * Carries one message event's data: flight, speaking actor, text, selectable options and a display
 * duration.
 */
using System;
using System.Collections.Generic;

namespace SpaceTrafficControl
{
    public class MessageEventArgs : EventArgs
    {
        public Flight Flight { get; set; }
        public Actor Actor { get; set; }
        public string Message { get; set; }
        public IEnumerable<string> Options { get; set; }
        public int Duration { get; set; }
    }
}
