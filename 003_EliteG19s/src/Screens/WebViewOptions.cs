/*
 * Holds the address a web view screen opens, with a fixed default.
 */
using EliteG19s.Fonts;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;


namespace EliteG19s.Screens
{
    public class WebViewOptions
    {
        public string Url { get; set; } = "https://www.google.com";
    }
}
