// Stand-in for the WebView2 browser core types. No runtime is present: the environment cannot be created and
// no CoreWebView2 ever exists, so its members are only there for the callers to compile against.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromException<CoreWebView2Environment>(NotPresent());

        internal static Exception NotPresent() => new PlatformNotSupportedException("The WebView2 browser runtime is not present on this system");
    }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class CoreWebView2
    {
        private CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public void Navigate(string uri) { }
        public void PostWebMessageAsString(string webMessageAsString) { }
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
}
