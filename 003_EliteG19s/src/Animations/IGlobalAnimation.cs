namespace EliteG19s.Animations;

/// <summary>
/// Marks an animation that concerns the whole program rather than one screen.
/// </summary>
public interface IGlobalAnimation
{
}
