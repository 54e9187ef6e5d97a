/*
 * Names the two ways scrolling content can run: continuous or ping-pong.
 */
namespace EliteG19s.Animations
{
    public enum ScrollMode
    {
        Continuous,
        PingPong
    }
}
