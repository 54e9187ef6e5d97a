using System;
using System.Windows.Forms;
using meHttpServer;

namespace EliteG19s.Screens.WebApps
{
    /// <summary>
    /// A web application the browser screen hosts: it serves its page through the local HTTP
    /// server, runs in the screen's browser and keeps its own options.
    /// </summary>
    public interface IWebApp : IDisposable
    {
        string Name { get; }
        WebBrowserScreen Screen { get; set; }
        bool IsReady { get; }
        bool IsSimulateMouse { get; }

        void Activate(WebBrowser browser, int width, int height, object options);
        void Deactivate(WebBrowser browser);
        void NavigateToStart(WebBrowser browser, int port);
        void OnTick(WebBrowser browser);
        void Draw(long ticks);
        bool OnButton(CalbeliaButtonEventArgs args);
        HttpResponse GetHtml(HttpRequest request);
        bool IsCurrentOptions(object options);
        string SerializeOptions(WebBrowser browser);
        object DeserializeOptions(string serializedOptions);
        void OnScreenActivated();
        void OnScreenDeactivated();
        void StopApp();
    }
}
