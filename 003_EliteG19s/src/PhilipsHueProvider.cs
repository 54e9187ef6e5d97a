using Calbelia;
using Color = System.Drawing.Color;

namespace EliteG19s
{
    /// <summary>Lets the keyboard's LED colours (and ambilight) also drive the Hue lights once the bridge streams.</summary>
    public class PhilipsHueProvider(ScreenManager screenManager) : IOtherLightProvider
    {
        private PhilipsHueManager? Manager => screenManager.PhilipsHueManager;

        public bool IsAvailable => Manager?.IsStreamingAvailable == true;
        public double BaseIntensity => screenManager.Options.PhilipsHue.Intensity;
        public bool Ambilight => screenManager.Options.PhilipsHue.Ambilight;

        public void SetColor(int[] rgbPercentages, double brightness) =>
            Manager?.ChangeColor(rgbPercentages[0] / 100.0, rgbPercentages[1] / 100.0, rgbPercentages[2] / 100.0, brightness);

        public void SetAmbilight(Color[] values, double brightness) => Manager?.SetAmbilight(values, brightness);
        public void PauseAmbilight() { if (Manager != null) Manager.IsAmbilightPaused = true; }
        public void ResumeAmbilight() { if (Manager != null) Manager.IsAmbilightPaused = false; }
    }
}
