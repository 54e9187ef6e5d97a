/*
 * Bridge, intensity and effect settings for the lighting integration. The two keys are ignored by
 * the serializer. Private properties under the same JSON names accept old values on read and pass
 * them into the public keys.
 */
namespace EliteG19s.Options
{
	public class PhilipsHueOptions
	{
		public bool IsEnabled { get; set; }
		public string? BridgeIP { get; set; }

		// Not written to the options file; legacy values are still read.
		[Newtonsoft.Json.JsonIgnore]
		public string? AppKey { get; set; }
		/// <summary>
		/// The getter returns null, so the AppKey value is never serialized through this property;
		/// only deserialization uses it.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("AppKey")]
		private string? LegacyAppKey { get => null; set => AppKey = value; }
		[Newtonsoft.Json.JsonIgnore]
		public string? EntertainmentKey { get; set; }
		[Newtonsoft.Json.JsonProperty("EntertainmentKey")]
		private string? LegacyEntertainmentKey { get => null; set => EntertainmentKey = value; }
		public double Intensity { get; set; } = 0.25;
		public bool PlayEffects { get; set; } = true;
		public bool Ambilight { get; set; } = false;
		public string? PreferredEntertainmentGroup { get; set; }
	}
}
