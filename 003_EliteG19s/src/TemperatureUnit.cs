/*
 * Chooses Celsius or Fahrenheit; Celsius is the zero default.
 */
namespace EliteG19s
{
    public enum TemperatureUnit
    {
        Celsius,
        Fahrenheit
    }
}
