/*
 * Serializable settings for bass shaker output: device, gain, per-channel frequency bands, audio
 * format, remapping, weapon-fire buzz presets and one telemetry profile per vehicle class.
 * MinFrequency and MaxFrequency are unserialized shortcuts that read the left channel and write
 * both channels. Profile access goes through GetTelemetryProfile, which replaces a null profile
 * with a default, so callers never get null.
 */
namespace EliteG19s.Options
{
	public class BassShakerOptions
	{
		public bool IsEnabled { get; set; } = false;
		public string DeviceID { get; set; } = "";
		public float MaxGain { get; set; } = 1f;
		/// <summary>
		/// Ignored by Newtonsoft.Json, so only the four per-channel values persist. Setting it
		/// makes left and right equal.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public float MinFrequency
		{
			get => LeftMinFrequency;
			set
			{
				LeftMinFrequency = value;
				RightMinFrequency = value;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public float MaxFrequency
		{
			get => LeftMaxFrequency;
			set
			{
				LeftMaxFrequency = value;
				RightMaxFrequency = value;
			}
		}
		public float LeftMinFrequency { get; set; } = 35f;
		public float LeftMaxFrequency { get; set; } = 65f;
		public float RightMinFrequency { get; set; } = 35f;
		public float RightMaxFrequency { get; set; } = 65f;
		public int SampleRate { get; set; } = 20000;
		public int Channels { get; set; } = 1;
		public bool IsBassRemappingEnabled { get; set; } = false;
		public float BassRemapRumbleMultiplier { get; set; } = 4f;
		public float StereoBalance { get; set; } = 0f;
		public int UpdateIntervalMs { get; set; } = 100;
		public bool IsWeaponFireBuzzEnabled { get; set; } = true;
		public WeaponFireBuzzPresetCollection WeaponFireBuzzPresets { get; set; } = new WeaponFireBuzzPresetCollection();
		public BassShakerTelemetryProfile MainShipTelemetry { get; set; } = BassShakerTelemetryProfile.CreateDefault(1.0f);
		public BassShakerTelemetryProfile ShipLaunchedFighterTelemetry { get; set; } = BassShakerTelemetryProfile.CreateDefault(1.0f);
		public BassShakerTelemetryProfile ShipLaunchedVesselTelemetry { get; set; } = BassShakerTelemetryProfile.CreateDefault(1.25f);
		public BassShakerTelemetryProfile SrvTelemetry { get; set; } = BassShakerTelemetryProfile.CreateDefault(1.5f);

		/// <summary>
		/// Any value other than the three named classes gets the main ship profile. A null profile
		/// is recreated with the same multiplier as its initializer and stored back, so later reads
		/// and saves see the same object.
		/// </summary>
		public BassShakerTelemetryProfile GetTelemetryProfile(BassShakerTelemetryVehicleClass vehicleClass)
		{
			return vehicleClass switch
			{
				BassShakerTelemetryVehicleClass.ShipLaunchedFighter => ShipLaunchedFighterTelemetry ?? (ShipLaunchedFighterTelemetry = BassShakerTelemetryProfile.CreateDefault(1.0f)),
				BassShakerTelemetryVehicleClass.ShipLaunchedVessel => ShipLaunchedVesselTelemetry ?? (ShipLaunchedVesselTelemetry = BassShakerTelemetryProfile.CreateDefault(1.25f)),
				BassShakerTelemetryVehicleClass.Srv => SrvTelemetry ?? (SrvTelemetry = BassShakerTelemetryProfile.CreateDefault(1.5f)),
				_ => MainShipTelemetry ?? (MainShipTelemetry = BassShakerTelemetryProfile.CreateDefault(1.0f)),
			};
		}

		public float TelemetryGain(BassShakerTelemetryVehicleClass vehicleClass) => GetTelemetryProfile(vehicleClass).GainMultiplier;
		/// <summary>
		/// The gain lives in the selected profile, so each vehicle class keeps its own value.
		/// </summary>
		public void SetTelemetryGain(BassShakerTelemetryVehicleClass vehicleClass, float gain) => GetTelemetryProfile(vehicleClass).GainMultiplier = gain;

		/// <summary>Menu shortcut to the SRV profile's surge sensitivity; stored in that profile.</summary>
		[Newtonsoft.Json.JsonIgnore]
		public float SrvSurgeSensitivity
		{
			get => GetTelemetryProfile(BassShakerTelemetryVehicleClass.Srv).SurgeSensitivityMultiplier;
			set => GetTelemetryProfile(BassShakerTelemetryVehicleClass.Srv).SurgeSensitivityMultiplier = value;
		}
	}
}
