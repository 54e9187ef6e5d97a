/*
 * Empty event-argument type that carries no data beyond its type.
 */
namespace EliteG19s.GPS;

public class RaceReadyToStartEventArgs : EventArgs
{
}
