/*
 * Steps a point each Update: location advances by the old velocity before acceleration changes it.
 */
using SharpDX;

namespace MeThreeD;

public class Particle
{
    public Vector3 Location { get; set; }
    public Vector3 Velocity { get; set; }
    public Vector3 Acceleration { get; set; }

    public Particle(Vector3 start)
    {
        Location = start;
    }

    public void Update()
    {
        Location += Velocity;
        Velocity += Acceleration;
    }
}
