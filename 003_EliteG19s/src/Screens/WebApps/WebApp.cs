/*
 * Base for apps shown in the browser screen, holding the name, a readiness flag set by the
 * subclass and typed options. It turns the untyped Activate from IWebApp into a typed one,
 * navigates to a local HTTP server that answers through GetHtml, and runs the subclass's CleanUp
 * once when disposed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using meHttpServer;

namespace EliteG19s.Screens.WebApps
{
    public abstract class WebApp<TWebAppOptions> : IWebApp, IDisposable
        where TWebAppOptions : class
    {
        public string Name { get; private set; }
        public bool IsReady { get; internal set; }
        public TWebAppOptions CurrentOptions { get; set; }
        public WebBrowserScreen Screen { get; set; }

        public bool IsSimulateMouse { get; protected set; }

        protected WebApp(string name)
        {
            Name = name;
            IsReady = false;
        }

        /// <summary>
        /// The name must be the full manifest resource name, namespace included; if no such
        /// resource exists, the null stream makes the StreamReader constructor throw.
        /// </summary>
        protected static string ReadTextResource(string filename)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var path = filename;
            using (var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(path)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The as cast gives null for options of another type, so the subclass receives null;
        /// TwitchWebApp then falls back to its default channel.
        /// </summary>
        public void Activate(WebBrowser browser, int width, int height, object options)
        {
            Activate(browser, width, height, options as TWebAppOptions);
        }

        public virtual Uri GetStartUrl(int httpPort)
        {
            return new Uri(string.Format("http://localhost:{0}/", httpPort));
        }

        public virtual void NavigateToStart(WebBrowser browser, int port)
        {
            var url = GetStartUrl(port);
            System.Diagnostics.Trace.TraceInformation(string.Format("WebBrowserScreen opening {0}", url));
            browser?.Navigate(url);
        }

        public abstract HttpResponse GetHtml(HttpRequest request);

        public abstract void Activate(WebBrowser browser, int width, int height, TWebAppOptions options);

        public abstract void Deactivate(WebBrowser browser);

        public abstract void OnTick(WebBrowser browser);

        public virtual void Draw(long ticks)
        { }

        public abstract void OnScreenActivated();

        public abstract void OnScreenDeactivated();

        public abstract bool OnButton(CalbeliaButtonEventArgs args);

        public abstract void StopApp();

        public abstract bool IsCurrentOptions(object options);

        public abstract string SerializeOptions(WebBrowser browser);

        public abstract object DeserializeOptions(string serializedOptions);

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes a second Dispose do nothing, and CleanUp runs only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CleanUp();
                }

                disposedValue = true;
            }
        }

        protected abstract void CleanUp();
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
