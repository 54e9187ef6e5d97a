/*
 * Holds a settable CultureInfo and converts implicitly from a culture name or a CultureInfo, and
 * back to CultureInfo, so any of these forms can be passed wherever the wrapper is expected.
 */
namespace SpaceTrafficControl
{
    using System.Globalization;
    public class CultureWrapper
    {
        public CultureInfo Culture { get; set; }

        public CultureWrapper(CultureInfo culture)
        {
            Culture = culture;
        }
    
        /// <summary>
        /// An unknown culture name makes the CultureInfo constructor throw here.
        /// </summary>
        public static implicit operator CultureWrapper(string cultureName)
        {
            return new CultureWrapper(new CultureInfo(cultureName));
        }

        public static implicit operator CultureWrapper(CultureInfo cultureInfo)
        {
            return new CultureWrapper(cultureInfo);
        }

        public static implicit operator CultureInfo(CultureWrapper wrapper)
        {
            return wrapper.Culture;
        }
    }
}
