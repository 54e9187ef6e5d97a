/*
 * Writes the per-user FEATURE_BROWSER_EMULATION value under HKEY_CURRENT_USER that sets the
 * WebBrowser control's rendering mode for a named executable. It reads the current value first and
 * writes only when that value differs. It reports through Trace, and also shows a message box when
 * an exception occurs.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;

namespace EliteG19s
{
    public static class WebControlIEVersion
    {
        const string IEKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";


        ///<summary>
        /// Sets registry keys for FEATURE_BROWSER_EMULATION for the app such that the form will render in the given IE version
        /// https://msdn.microsoft.com/en-us/library/ee330730.aspx#browser_emulation
        /// Return true when you need to restart
        /// Return false if an exception occurs.
        ///</summary>
        ///<param name="appName">use Assembly.GetEntryAssembly() to get the main app name</param>
        ///<param name="ieval">the browser emulation value to set</param>
        internal static bool SetIEVersionKeyforWebBrowserControl(string appName, int ieval)
        {
            RegistryKey key = null;
            var restartRequired = false;
            try
            {
                // Opened writable. If the key is missing it is created and then opened again, and
                // a second null means it could not be made.
                key = Registry.CurrentUser.OpenSubKey(IEKey, true);

                if (key == null)
                {
                    Registry.CurrentUser.CreateSubKey(IEKey);
                    key = Registry.CurrentUser.OpenSubKey(IEKey, true);
                }

                if (key == null)
                {
                    Trace.TraceWarning("Application FEATURE_BROWSER_EMULATION Failed - Registry key Not found");
                    return restartRequired;
                }

                // Values are compared as invariant-culture strings. A missing value never matches
                // ieval, so it gets written.
                var value = Convert.ToString(key.GetValue(appName),CultureInfo.InvariantCulture);
                if (value == ieval.ToString(CultureInfo.InvariantCulture))
                {
                    Trace.TraceInformation("Application FEATURE_BROWSER_EMULATION already set to " + ieval);
                    return restartRequired;
                }

                //set the actual key

                key.SetValue(appName, ieval, RegistryValueKind.DWord);

                // Reads the value back after writing. Only a confirmed change sets the result to
                // true, which tells the caller a restart is needed.
                value = Convert.ToString(key.GetValue(appName), CultureInfo.InvariantCulture);
                if (value == ieval.ToString(CultureInfo.InvariantCulture))
                {
                    Trace.TraceWarning("Application FEATURE_BROWSER_EMULATION changed to " + ieval + "; You will need to restart.");
                    restartRequired = true;
                }
                else
                {
                    Trace.TraceError("Application FEATURE_BROWSER_EMULATION setting failed; current value is  " + ieval);
                }
            }
            catch (Exception ex)
            {
                // Any registry or conversion failure is traced and shown, after which the method
                // returns false.
                Trace.TraceError("Application FEATURE_BROWSER_EMULATION setting failed; " + ex.Message);
                System.Windows.Forms.MessageBox.Show("Application FEATURE_BROWSER_EMULATION setting failed; " + ex.Message);
            }
            finally
            {
                // The key is closed on every path, including the early returns.
                if (key != null)
                {
                    key.Close();
                }
            }

            return restartRequired;
        }
    }
}
