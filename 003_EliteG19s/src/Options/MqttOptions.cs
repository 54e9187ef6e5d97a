using Newtonsoft.Json;

namespace EliteG19s.Options
{
  public class MqttOptions
  {
    public bool IsEnabled { get; set; } = false;
    public string Broker { get; set; } = "homeassistant.local";
    public int Port { get; set; } = 1883;
    public string Username { get; set; } = "user";

    // Password is never serialized ([JsonIgnore]). The write-only legacy
    // property below still accepts an existing "Password" field when
    // reading older options files.
    [JsonIgnore]
    public string Password { get; set; } = null;

    /// <summary>
    /// Json.NET finds this private property through the attribute. Its getter returns null, so the
    /// secret is never written back. Its setter copies any stored value into Password.
    /// </summary>
    [JsonProperty("Password")]
    private string LegacyPassword
    {
        get => null;
        set => Password = value;
    }

    public string TopicBase { get; set; } = "eliteg19s/journal";
  }
}
