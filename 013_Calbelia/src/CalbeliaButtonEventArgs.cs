using System;

namespace Calbelia;

public class CalbeliaButtonEventArgs : EventArgs
{
    public CalbeliaButtonEventArgs(CalbeliaButtons button)
    {
        Button = button;
    }

    public CalbeliaButtons Button { get; }
}
