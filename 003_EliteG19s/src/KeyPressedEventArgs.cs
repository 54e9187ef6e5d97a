/*
 * Event argument types for key presses: a base class that carries no data and two subclasses, one
 * holding a Windows modifier and virtual key, the other a G19 key with a GKeyBank value.
 */
using InputSimulator;
using CalbeliaSDK;
using System;
using static InputSimulator.VirtualKeyShort;
using G19USB;

namespace EliteG19s
{
    /// <summary>
    /// Lets handlers accept either kind of press and check the concrete subclass for details.
    /// </summary>
    public class KeyPressedEventArgs : EventArgs
    {
        public KeyPressedEventArgs()
        {
        }
    }

    public class WindowsKeyPressedEventArgs : KeyPressedEventArgs
    {
        public WindowsKeyPressedEventArgs(ModifierKeys modifier, VirtualKeyShort key)
        {
            Modifier = modifier;
            Key = key;
        }

        public ModifierKeys Modifier { get; }

        public VirtualKeyShort Key { get; }
    }

    public class CalbeliaGKeyEventArgs : KeyPressedEventArgs
    {
        public CalbeliaGKeyEventArgs(G19Keys key, GKeyBank mBank)
        {
            Key = key;
            MBank = mBank;
        }

        public G19Keys Key { get; }

        public GKeyBank MBank { get; }
    }
}
