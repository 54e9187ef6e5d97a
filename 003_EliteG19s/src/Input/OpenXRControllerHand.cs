/*
 * Says which hand's OpenXR controller is meant: left or right.
 */
using System.Collections.Concurrent;
using EliteG19s;
using EliteG19s.Utilities;

namespace EliteG19s.Input
{
    public enum OpenXRControllerHand
    {
        Left,
        Right
    }
}
