/*
 * Holds the webhook on/off switch, off by default, and its port.
 */
namespace EliteG19s.Options
{
    public class WebhookOptions
    {
        public bool IsEnabled { get; set; } = false;
        public int Port { get; set; } = 32123;
    }
}
