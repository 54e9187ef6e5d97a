// Stand-in for the WebView2 WinForms control: a plain control whose browser core never starts, because this
// system has no WebView2 runtime. EnsureCoreWebView2Async fails, CoreWebView2 stays null, nothing is navigated.
namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 => null;
        public Uri Source { get; set; }
        public double ZoomFactor { get; set; } = 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Fails once the control has its window, as a browser start that finds no runtime does.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            var start = new TaskCompletionSource<object>();
            void Fail() => start.TrySetException(CoreWebView2Environment.NotPresent());
            if (IsHandleCreated) Fail(); else HandleCreated += (_, _) => Fail();
            return start.Task;
        }
    }
}
