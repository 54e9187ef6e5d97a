/*
 * Upgrades a legacy options JSON to the 4.2.4100.0 layout by editing the JObject in place and, for
 * some settings, writing straight onto the Options object held by the base class. Convert runs a
 * fixed series of independent migrations: a podcast feed address, the bass shaker device, voice
 * ranges and language, display window sizes, a music flag, hotkeys turned into macros, and
 * key-press macro steps. Each migration sits in its own try/catch that traces the exception and
 * moves on, so one malformed section does not stop the rest. The last three migrations run only
 * when the JSON object is non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SpaceTrafficControl;

namespace EliteG19s.ConvertOptions
{
    /// <summary>
    /// Converts legacy options to version 4.2.4100.0.
    /// </summary>
    public class EliteG19sOptionsConverter424100 : EliteG19sOptionsConverter
    {
        /// <summary>
        /// Passes the target version 4.2.4100.0 to the base class, together with the options object
        /// that Convert writes to.
        /// </summary>
        public EliteG19sOptionsConverter424100(EliteG19sOptions options)
        : base(options, new Version(4, 2, 4100, 0))
        {

        }

        public override void Convert(JObject optionsJson)
        {
            // Update Guard Frequency podcast url to new feed location ("feeds.feedburner.com/GuardFrequencyPodcasts" -> "https://guardfrequency.com/category/podcasts/feed/")
            try
            {
                // The null-conditional access lets a null JSON fall through, and a Podcasts value
                // that is not an array is left untouched.
                JToken? podcastsToken = optionsJson?["Podcasts"];
                if (podcastsToken != null && podcastsToken.Type == JTokenType.Array)
                {
                    JArray podcastsArray = (JArray)podcastsToken;
                    // Children<JObject> skips array elements that are not objects, and the inner
                    // try lets one bad entry fail without stopping the others.
                    foreach (JObject item in podcastsArray.Children<JObject>())
                    {
                        try
                        {
                            string name = item.Value<string>("Name") ?? string.Empty;
                            // Only entries whose Name contains the podcast title, in any case, are
                            // considered; an entry without a Url property is skipped.
                            if (name.Contains("Guard Frequency", StringComparison.OrdinalIgnoreCase))
                            {
                                JProperty? urlProp = item.Property("Url");
                                if (urlProp == null)
                                    continue;
                                string url = urlProp.Value?.ToString() ?? string.Empty;
                                // The old feed path is matched as a case-insensitive substring, so
                                // a scheme or extra text around it does not matter. The whole Url
                                // value is then replaced with the new feed address.
                                if (url.Contains("feeds.feedburner.com/GuardFrequencyPodcasts", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Set new url in the JSON node
                                    urlProp.Value = "https://guardfrequency.com/category/podcasts/feed/";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceInformation(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }

            // BassShaker: Convert old DeviceName (display name) to numeric/unique DeviceID.
            try
            {
                // Reads the display name stored by older versions. The null-conditional chain
                // yields null when the section or key is absent, and a null or empty name skips
                // this migration.
                string? oldDeviceName = optionsJson[@"BassShaker"]?[@"DeviceName"]?.Value<string>();
                if (!string.IsNullOrEmpty(oldDeviceName))
                {
                    try
                    {
                        // Enumerates only active playback (render) endpoints, so a device that is
                        // currently unplugged or disabled will not match.
                        NAudio.CoreAudioApi.MMDeviceEnumerator enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                        NAudio.CoreAudioApi.MMDeviceCollection collection =
                        enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render,
                        NAudio.CoreAudioApi.DeviceState.Active);
                        // Takes the first endpoint whose friendly name equals the old name,
                        // ignoring case. Duplicate names resolve to whichever endpoint the
                        // enumerator lists first.
                        NAudio.CoreAudioApi.MMDevice? found = collection.FirstOrDefault(d =>
                        d.FriendlyName != null && d.FriendlyName.Equals(oldDeviceName, StringComparison.OrdinalIgnoreCase));
                        // A match stores the endpoint's unique ID. Otherwise the old name is kept
                        // behind a name: prefix, which the 4.4.4250.0 converter leaves alone
                        // because it does not start with a brace.
                        if (found != null)
                        {
                            Options.BassShaker!.DeviceID = found.ID;
                        }
                        else
                        {
                            // Mark as legacy name
                            Options.BassShaker!.DeviceID = "name:" + oldDeviceName;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If audio enumeration throws, DeviceID keeps its previous value and the
                        // error is only traced.
                        System.Diagnostics.Trace.TraceInformation(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }

            // Update SpaceTrafficControl voice-option defaults (if present in legacy options)
            try
            {
                // The as cast makes a missing or non-object section null instead of throwing.
                JObject? sysOptions = optionsJson?["SpaceTrafficControlOptions"] as JObject;
                // A freshly constructed VoiceOptions supplies the current defaults for all four
                // range fields, in both branches below.
                VoiceOptions updatedDefaults = new VoiceOptions();
                if (sysOptions != null)
                {
                    JObject? voiceOptionsObj = sysOptions["VoiceOptions"] as JObject;
                    if (voiceOptionsObj != null)
                    {
                        // For each named voice entry in the JSON, replace its numeric/range fields
                        // with the defaults from the updated SpaceTrafficControl library.
                        foreach (var prop in voiceOptionsObj.Properties())
                        {
                            // Non-object values under VoiceOptions are skipped. Each object entry
                            // gets MinPitch, MaxPitch, MinRate and MaxRate overwritten in the
                            // JSON, while its other fields are kept.
                            JObject? entry = prop.Value as JObject;
                            if (entry == null)
                                continue;

                            try
                            {
                                entry["MinPitch"] = updatedDefaults.MinPitch;
                                entry["MaxPitch"] = updatedDefaults.MaxPitch;
                                entry["MinRate"] = updatedDefaults.MinRate;
                                entry["MaxRate"] = updatedDefaults.MaxRate;
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                            }
                        }
                    }
                }
                else
                {
                    // No SpaceTrafficControlOptions token in legacy JSON - update any current settings
                    if (Options.SpaceTrafficControlOptions == null)
                        Options.SpaceTrafficControlOptions = new SpaceTrafficControlOptions();

                    // When the JSON has no such section, the defaults are applied to whatever
                    // voice entries the in-memory options already hold; an empty dictionary leaves
                    // nothing to change.
                    if (Options.SpaceTrafficControlOptions?.VoiceOptions != null &&
                    Options.SpaceTrafficControlOptions.VoiceOptions.Any())
                    {
                        foreach (var kv in Options.SpaceTrafficControlOptions.VoiceOptions)
                        {
                            VoiceOptions v = kv.Value;
                            v.MinPitch = updatedDefaults.MinPitch;
                            v.MaxPitch = updatedDefaults.MaxPitch;
                            v.MinRate = updatedDefaults.MinRate;
                            v.MaxRate = updatedDefaults.MaxRate;
                        }
                    }
                }

                // Replace deprecated CMDRVoiceLanguage token with newer equivalent.
                try
                {
                    // Only the exact value Game, compared case-sensitively, is replaced. When the
                    // JSON has no section, cmdr is null and both updates are skipped.
                    string? cmdr = sysOptions?.Value<string>("CMDRVoiceLanguage");
                    if (string.Equals(cmdr, "Game", StringComparison.Ordinal))
                    {
                        if (sysOptions != null)
                        {
                            sysOptions["CMDRVoiceLanguage"] = "en";
                        }

                        // Also update the in-memory options object immediately
                        if (Options.SpaceTrafficControlOptions != null)
                        {
                            // The in-memory value is set as well, so it matches the edited JSON.
                            Options.SpaceTrafficControlOptions.CMDRVoiceLanguage = "en";
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }

            // Convert DisplayOptions.Windows entries from obsolete ResolutionMultiplier to explicit Width/Height
            try
            {
                // Windows must be an array under DisplayOptions. Elements are walked by index
                // because that index is also the last-resort match against the in-memory windows.
                JToken? winsToken = optionsJson?["DisplayOptions"]?["Windows"];
                if (winsToken != null && winsToken.Type == JTokenType.Array)
                {
                    JArray array = winsToken as JArray;
                    for (int ai = 0; ai < array.Count; ai++)
                    {
                        JObject? item = array[ai] as JObject;
                        if (item == null)
                            continue;
                        // Windows without ResolutionMultiplier are left as they are.
                        JToken? mulToken = item["ResolutionMultiplier"];
                        if (mulToken != null)
                        {
                            double mul = 1.0;
                            try
                            {
                                // A value that cannot be read as a double skips this window, which
                                // keeps its old property.
                                mul = mulToken.Value<double>();
                            }
                            catch
                            {
                                continue;
                            }

                            // The multiplier is clamped to 0.5..2.0 and scales a 320 by 240 base,
                            // truncating toward zero. For example, 1.5 gives 480 by 360; 0.3
                            // becomes 0.5 and gives 160 by 120; 3 becomes 2 and gives 640 by 480.
                            if (mul < 0.5)
                                mul = 0.5;
                            if (mul > 2.0)
                                mul = 2.0;

                            int width = (int)(320 * mul);
                            int height = (int)(240 * mul);

                            // Set new properties and remove the old one from the JSON
                            item["Width"] = width;
                            item["Height"] = height;
                            // Because the old key is removed after Width and Height are written, a
                            // second pass finds nothing left to convert for this window.
                            item.Remove("ResolutionMultiplier");

                            // If the in-memory options were pre-populated, update the corresponding window too
                            try
                            {
                                // Updating the matching in-memory window is best effort: a failure
                                // here is traced, and the JSON change above still stands.
                                if (Options.DisplayOptions?.Windows != null && Options.DisplayOptions.Windows.Any())
                                {
                                    // Try to match on ActiveScreen (string) first, then fall back to ShowOnDisplay by Id or Name
                                    EliteG19s.Options.RegularDisplayOptions target = null;
                                    // item was already checked non-null above. An empty or
                                    // whitespace ActiveScreen skips straight to the ShowOnDisplay
                                    // match.
                                    string activeScreen = item?.Value<string>("ActiveScreen");
                                    if (!string.IsNullOrWhiteSpace(activeScreen))
                                    {
                                        // ActiveScreen is compared ordinally, so names that differ
                                        // only in case do not match.
                                        target = Options.DisplayOptions.Windows.FirstOrDefault(w =>
                                        string.Equals(w.ActiveScreen, activeScreen, StringComparison.Ordinal));
                                    }

                                    if (target == null)
                                    {
                                        // ShowOnDisplay must be an object in the JSON. If its Id
                                        // or Name is missing, that half of the test compares
                                        // against null and fails, because string.Equals with a
                                        // null argument returns false.
                                        JObject? sdJson = item["ShowOnDisplay"] as JObject;
                                        if (sdJson != null)
                                        {
                                            var sdId = sdJson.Value<string>("Id");
                                            var sdName = sdJson.Value<string>("Name");
                                            // The first window in list order whose ShowOnDisplay
                                            // has the same Id, or else the same Name, is taken.
                                            target = Options.DisplayOptions.Windows.FirstOrDefault(w =>
                                            (w.ShowOnDisplay != null && ((w.ShowOnDisplay.Id != null && w.ShowOnDisplay.Id.Equals(sdId, StringComparison.Ordinal)) ||
                                            (w.ShowOnDisplay.Name != null && w.ShowOnDisplay.Name.Equals(sdName, StringComparison.Ordinal)))));
                                        }
                                    }

                                    // As a last resort, match by index if lengths align
                                    if (target == null && ai < Options.DisplayOptions.Windows.Count)
                                        target = Options.DisplayOptions.Windows[ai];

                                    // If no key matched, the index fallback above pairs the
                                    // element with the in-memory window at the same position. A
                                    // matched window gets the new size, and a writable
                                    // ResolutionMultiplier property, if the type has one, is set
                                    // to null by reflection; a missing or read-only property is
                                    // left alone.
                                    if (target != null)
                                    {
                                        target.Width = width;
                                        target.Height = height;
                                        // If the old ResolutionMultiplier property exists on the object, null it out by reflection
                                        System.Reflection.PropertyInfo pi = target.GetType().GetProperty("ResolutionMultiplier");
                                        if (pi != null && pi.CanWrite)
                                            pi.SetValue(target, null);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }

            // The remaining migrations need a non-null JSON object and are skipped otherwise.
            if (optionsJson != null)
            {
                // Convert Music.AutoResumePodcastPosition -> Music.AutoResume
                try
                {
                    if (optionsJson["Music"] is JObject musicObj)
                    {
                        // Value<bool?> yields null when the key is absent, so only files that
                        // stored the old flag change. Its value moves to AutoResume and the old
                        // key is dropped.
                        var legacy = musicObj.Value<bool?>("AutoResumePodcastPosition");
                        if (legacy != null)
                        {
                            // Remove legacy token so new property maps
                            musicObj["AutoResume"] = legacy.Value;
                            musicObj.Remove("AutoResumePodcastPosition");
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                }

                // Convert legacy HotKeys JSON entries into Macros stored in options
                try
                {
                    // Accepts either a PascalCase or a camelCase HotKeys key, trying PascalCase
                    // first; anything other than an array is ignored.
                    JToken? hk = optionsJson["HotKeys"] ?? optionsJson["hotKeys"];
                    if (hk != null && hk.Type == JTokenType.Array)
                    {
                        foreach (JToken? el in hk)
                        {
                            if (el is not JObject obj)
                                continue;

                            // Missing flags default to false and missing strings to empty, so
                            // partial entries still convert.
                            var enabled = obj.Value<bool?>("IsEnabled") ?? false;
                            var function = obj.Value<string>("Function") ?? string.Empty;
                            var key = obj.Value<string>("Key") ?? string.Empty;
                            var useAlt = obj.Value<bool?>("UseAlt") ?? false;
                            var useCtrl = obj.Value<bool?>("UseCtrl") ?? false;
                            var useShift = obj.Value<bool?>("UseShift") ?? false;
                            var useWin = obj.Value<bool?>("UseWin") ?? false;

                            // A hotkey without a Key cannot be bound, so it is dropped; the
                            // enabled state of kept hotkeys is carried over as stored.
                            if (string.IsNullOrWhiteSpace(key))
                                continue;

                            EliteG19s.Macros.WindowsHotkey hk2 = new EliteG19s.Macros.WindowsHotkey
                            {
                                Key = key,
                                UseAlt = useAlt,
                                UseCtrl = useCtrl,
                                UseShift = useShift,
                                UseWin = useWin
                            };

                            // Every hotkey that has a key becomes one macro. If its Function is
                            // blank, the macro has no steps.
                            EliteG19s.Macros.Macro mac = new EliteG19s.Macros.Macro { Hotkey = hk2, IsEnabled = enabled, Steps = new List<EliteG19s.Macros.ActionStep>() };

                            if (!string.IsNullOrWhiteSpace(function))
                            {
                                string func = function.Trim();
                                // Support "screen X" which symbolically switches screens
                                if (func.StartsWith("screen ", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Substring(7) strips the seven-character screen prefix; for
                                    // example, screen Navigation yields a SwitchScreen step whose
                                    // screen parameter is Navigation.
                                    string screen = func.Substring(7).Trim();
                                    if (string.IsNullOrEmpty(screen))
                                        screen = "Status";
                                    EliteG19s.Macros.CommandActionStep step = new EliteG19s.Macros.CommandActionStep
                                    {
                                        Function = "SwitchScreen",
                                        Parameters = JObject.FromObject(new { screen })
                                    };
                                    mac.Steps.Add(step);
                                }
                                else
                                {
                                    // Button-like function maps to Button command with buttonId parameter
                                    var buttonIds = new[] { "Up", "Down", "Left", "Right", "Menu", "OK", "Cancel" };
                                    // Button names match ignoring case, but buttonId keeps the
                                    // text as written, so ok produces a Button step with buttonId
                                    // ok.
                                    if (buttonIds.Any(b => string.Equals(b, func, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        EliteG19s.Macros.CommandActionStep step = new EliteG19s.Macros.CommandActionStep
                                        {
                                            Function = "Button",
                                            Parameters = JObject.FromObject(new { buttonId = func })
                                        };
                                        mac.Steps.Add(step);
                                    }
                                    else
                                    {
                                        // Fallback: try to single-function step
                                        EliteG19s.Macros.CommandActionStep step = new EliteG19s.Macros.CommandActionStep { Function = func };
                                        // Any other text becomes a step whose Function is that
                                        // trimmed text, with no Parameters.
                                        mac.Steps.Add(step);
                                    }
                                }
                            }

                            // Converted macros are appended after any existing ones, and nothing
                            // is merged or checked for duplicates.
                            Options.Macros.Add(mac);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                }

                // Migrate legacy key press macros: convert stepType 1 (KeyPress) to VirtualKeyStep
                // using text representation for virtualKey and modifiers.
                try
                {
                    // Every object step of every object macro is visited. A try at each level
                    // means a bad macro or step is traced and skipped while the rest continue.
                    JToken? macrosToken = optionsJson?["Macros"];
                    if (macrosToken is JArray macrosArray)
                    {
                        foreach (JObject macroObj in macrosArray.Children<JObject>())
                        {
                            try
                            {
                                JArray? stepsArray = macroObj["Steps"] as JArray;
                                if (stepsArray == null)
                                    continue;

                                foreach (JObject stepObj in stepsArray.Children<JObject>())
                                {
                                    try
                                    {
                                        // A step counts as a key press when StepType is the string
                                        // KeyPress in any case or the integer 1. Other token
                                        // types, such as floats, leave the step untouched.
                                        JToken? st = stepObj["StepType"] ?? stepObj["stepType"];
                                        bool isKeyPress = false;
                                        if (st != null)
                                        {
                                            if (st.Type == JTokenType.String)
                                            {
                                                string s = st.Value<string>();
                                                if (!string.IsNullOrEmpty(s) && s.Equals("KeyPress", StringComparison.OrdinalIgnoreCase))
                                                    isKeyPress = true;
                                            }
                                            else if (st.Type == JTokenType.Integer)
                                            {
                                                int iv = st.Value<int>();
                                                if (iv == 1)
                                                    isKeyPress = true;
                                            }
                                        }

                                        if (!isKeyPress)
                                            continue;

                                        // Convert virtualKey numeric -> name string
                                        JToken? vkToken = stepObj["VirtualKey"] ?? stepObj["virtualKey"];
                                        if (vkToken != null)
                                        {
                                            try
                                            {
                                                // An integer, or a string that parses as one, is
                                                // cast to the virtual key enum and written back as
                                                // its name; a value that is not a defined member
                                                // prints as its number. A non-numeric string is kept
                                                // as it is.
                                                if (vkToken.Type == JTokenType.Integer)
                                                {
                                                    int vkInt = vkToken.Value<int>();
                                                    // safe cast
                                                    InputSimulator.VirtualKeyShort vk = (InputSimulator.VirtualKeyShort)vkInt;
                                                    stepObj["VirtualKey"] = vk.ToString();
                                                }
                                                else if (vkToken.Type == JTokenType.String)
                                                {
                                                    string sVal = vkToken.Value<string>();
                                                    if (int.TryParse(sVal, out int vkInt))
                                                    {
                                                        InputSimulator.VirtualKeyShort vk = (InputSimulator.VirtualKeyShort)vkInt;
                                                        stepObj["VirtualKey"] = vk.ToString();
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                                            }
                                        }

                                        // Convert modifiers numeric -> name string
                                        JToken? modToken = stepObj["Modifiers"] ?? stepObj["modifiers"];
                                        if (modToken != null)
                                        {
                                            try
                                            {
                                                // Modifiers follow the same
                                                // integer-or-numeric-string conversion, through
                                                // ModifierKeys.
                                                if (modToken.Type == JTokenType.Integer)
                                                {
                                                    uint m = modToken.Value<uint>();
                                                    var mk = (ModifierKeys)m;
                                                    stepObj["Modifiers"] = mk.ToString();
                                                }
                                                else if (modToken.Type == JTokenType.String)
                                                {
                                                    string s2 = modToken.Value<string>();
                                                    if (uint.TryParse(s2, out uint m))
                                                    {
                                                        var mk = (ModifierKeys)m;
                                                        stepObj["Modifiers"] = mk.ToString();
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                                            }
                                        }

                                        // Ensure DurationMs present; default to 100 ms if missing or not positive
                                        try
                                        {
                                            // A missing duration gets 100. An integer or numeric
                                            // string at or below 0 is also replaced with 100, as
                                            // is a non-numeric string or any other token type,
                                            // since durVal then stays 0. A positive value keeps
                                            // its original form, so the string 250 stays a string.
                                            JToken? durToken = stepObj["DurationMs"] ?? stepObj["durationMs"];
                                            if (durToken == null)
                                            {
                                                stepObj["DurationMs"] = 100;
                                            }
                                            else
                                            {
                                                int durVal = 0;
                                                if (durToken.Type == JTokenType.Integer)
                                                    durVal = durToken.Value<int>();
                                                else if (durToken.Type == JTokenType.String)
                                                    int.TryParse(durToken.Value<string>(), out durVal);

                                                if (durVal <= 0)
                                                    stepObj["DurationMs"] = 100;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            System.Diagnostics.Trace.TraceInformation(ex.ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Diagnostics.Trace.TraceInformation(ex.ToString());
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                }
            }
        }

        private static string NormalizeToId(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "";
            try
            {
                Uri u = new Uri(input);
                string absolute = u.AbsoluteUri.ToLowerInvariant();
                using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] src = System.Text.Encoding.UTF8.GetBytes(absolute);
                    byte[] hash = sha1.ComputeHash(src);
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch
            {
                // Not a valid URL: use the string itself if short enough, otherwise hash
                var norm = input.Trim().ToLowerInvariant();
                if (norm.Length == 0)
                    return "";
                if (norm.Length <= 64)
                    return norm;
                using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] src = System.Text.Encoding.UTF8.GetBytes(norm);
                    byte[] hash = sha1.ComputeHash(src);
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }
    }
}
