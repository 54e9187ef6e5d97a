/*
 * Holds the webserver on/off switch, off by default, and its port, 9119.
 */
namespace EliteG19s.Options
{
    public class WebserverOptions
    {
        public bool IsEnabled { get; set; } = false;
        public int Port { get; set; } = 9119;
    }
}
