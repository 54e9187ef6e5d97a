/*
 * A bridge between a WebView2 control and its host: it names the user data folder and receives
 * navigation-completed and web message callbacks. MessageTypes numbers the message kinds 0 to 8,
 * from error reports through player state to an OAuth token request and console output.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Application = System.Windows.Forms.Application;

namespace EliteG19s.Spotify;

public interface IWebViewBridge
{
    string? UserDataFolder { get; }
    void OnNavigationCompleted(WebView2 web, string url, CoreWebView2NavigationCompletedEventArgs args);
    void OnMessageReceived(WebView2 web, CoreWebView2WebMessageReceivedEventArgs args);
}

public enum MessageTypes
{
    InitializationError = 0,
    AuthenticationError = 1,
    AccountError = 2,
    PlaybackError = 3,
    PlayerReady = 4,
    PlayerNotReady = 5,
    PlayerStateChanged = 6,
    GetOAuthToken = 7,
    ConsoleOutput = 8
}
