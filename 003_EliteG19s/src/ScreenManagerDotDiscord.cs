/*
 * DiscordManager owns the lifecycle of a Discord RPC client. Start creates and initializes it, and
 * the client's Ready event marks it usable and raises OnLinkEstablished. UpdatePresence sends only
 * when the client is ready; otherwise it calls Start, and that presence is not sent.
 * DiscordPresenceBuilder turns StatusManager state into a state line, a details line and image
 * assets, then passes the result to UpdatePresence.
 */
using System;
using DiscordRPC;
using DiscordRPC.Message;
using DiscordRPC.Logging;
using System.Diagnostics;
using EliteG19s.GPS;
using EliteG19s.Utilities;
using EliteJournalReader;

namespace EliteG19s
{
    public class DiscordManager(ScreenManager screenManager) : IDisposable
    {
        /// <summary>
        /// Application id passed to the RPC client. The image keys set below are looked up under
        /// this application.
        /// </summary>
        private const string AppId = "YOUR_DISCORD_APP_ID";

        /// <summary>
        /// Raised from the client's Ready handler each time the client reports ready.
        /// </summary>
        public event EventHandler OnLinkEstablished;

        private readonly ScreenManager screenManager = screenManager;

        private DiscordRpcClient client;
        /// <summary>
        /// isInitializing stays true from Start until Ready or failure. This stops a second client
        /// from being created while the first is still connecting.
        /// </summary>
        private bool isReady, isInitializing;
        private bool disposedValue;

        public void Start()
        {
            // Does nothing while a client exists or one is still connecting.
            if (client == null && !isInitializing)
            {
                try
                {
                    isInitializing = true;
                    client = new DiscordRpcClient(AppId);

                    // Set the logger
                    if (screenManager.Options.Logging.IsVerbose)
                    {
                        // Only with verbose logging enabled, and then only errors are written to
                        // the console.
                        client.Logger = new ConsoleLogger(LogLevel.Error);
                    }

                    // Subscribe to events
                    client.OnReady += (s, e) =>
                    {
                        isReady = true;
                        isInitializing = false;
                        OnLinkEstablished?.Invoke(this, EventArgs.Empty);
                    };
                    client.OnError += (s, e) =>
                        Trace.TraceWarning("Discord error: " + e.Message);

                    // Connect to the DiscordRpc, and start receiving events
                    client.Initialize();
                }
                catch (Exception ex)
                {
                    isReady = false;
                    isInitializing = false;
                    if (client != null)
                    {
                        client.Dispose();
                        client = null;
                    }
                    Trace.TraceError("Error initializing Discord Rich Presence: " + ex.Message);
                }
            }
        }

        public void Stop()
        {
            try
            {
                // Presence is cleared and the client deinitialized only if it was ready or
                // connecting. The finally block always disposes the client and clears both flags,
                // even when those calls throw.
                if (isReady || isInitializing)
                {
                    client.ClearPresence();
                    client.Deinitialize();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error stopping Discord Rich Presence: " + ex.Message);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                    client = null;
                }

                isReady = isInitializing = false;
            }
        }

        public void UpdatePresence(RichPresence presence)
        {
            try
            {
                // When not ready, this presence is dropped and a connection is attempted; a later
                // update is sent once Ready has fired.
                if (isReady)
                {
                    client.SetPresence(presence);
                }
                else
                {
                    Start();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error updating Discord presence: " + ex.Message);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unlike Stop, this clears and deinitializes whenever a client exists,
                    // whatever the flags say.
                    if (client != null)
                    {
                        client.ClearPresence();
                        client.Deinitialize();
                        client.Dispose();
                        client = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal static class DiscordPresenceBuilder
    {
        internal static void UpdatePresence(DiscordManager discord, StatusManager status)
        {
            // When the feature is disabled nothing is sent, and a presence shown earlier is left
            // as it was.
            if (status.IsDiscordRichPresenceEnabled)
            {
                var presence = new RichPresence
                {
                    Assets = new Assets()
                };

                string platform = status.Commander.Platform;
                // In CQC, "xbox" becomes "Xbox" and "psn" becomes "PlayStation". Other values, and
                // all other modes, keep the raw platform string.
                if (status.GameMode == GameMode.CQC)
                {
                    switch (status.Commander.Platform)
                    {
                        case "xbox": platform = "Xbox"; break;
                        case "psn": platform = "PlayStation"; break;
                    }
                }

                // Status line
                if (status.GameMode == GameMode.MainMenu)
                {
                    presence.State = "In Main Menu";
                }
                else if (status.CurrentSystem == null)
                {
                    if (status.IsInWitchspace)
                    {
                        presence.State = $"FSDing to {status.WitchspaceDestinationSystem} in {status.GameMode}";
                    }
                    else if (status.GameMode == GameMode.CQC)
                    {
                        presence.State = "Playing on " + platform;
                    }
                    else
                    {
                        presence.State = $"Playing in {status.GameMode} on PC";
                    }
                }
                else
                {
                    if (status.ClosestBody != null)
                    {
                        string bodyName = status.ClosestBody.Name;
                        // Ordinal and case-sensitive. Body "Earth" in system "Sol" becomes "Earth
                        // (Sol)", while "Sol A 3" already starts with "Sol" and stays unchanged.
                        if (!bodyName.StartsWith(status.CurrentSystem.Name, StringComparison.Ordinal))
                        {
                            bodyName += " (" + status.CurrentSystem.Name + ")";
                        }
                        if (status.GameMode != GameMode.CQC)
                        {
                            bodyName += $" in {status.GameMode}";
                        }
                        presence.State = "At " + bodyName + " on " + platform;
                    }
                    else
                    {
                        if (status.GameMode == GameMode.CQC)
                        {
                            presence.State = "In " + status.CurrentSystem.Name + " on " + platform;
                        }
                        else
                        {
                            presence.State = $"In {status.CurrentSystem.Name} in {status.GameMode} on PC";
                        }
                    }
                }

                // Details line
                if (status.IsDocked)
                {
                    // current station?
                    if (status.ClosestStation != null)
                    {
                        presence.Details = "Docked at " + status.ClosestStation.DisplayName;
                    }
                    else
                    {
                        presence.Details = "Docked at a station";
                    }
                }
                else if (status.IsLanded)
                {
                    // current body?
                    if (status.ClosestBody != null)
                    {
                        // current position?
                        if (!status.CurrentPosition.IsUnknown)
                        {
                            // Uses a waypoint name built from the current position when that
                            // position is known.
                            presence.Details = "Landed at " + GPSUtil.CreateWaypointName(status.CurrentPosition);
                        }
                        else
                        {
                            presence.Details = "Landed";
                        }
                    }
                    else
                    {
                        presence.Details = "Landed on a planet";
                    }
                }
                else if (status.GameMode != GameMode.MainMenu)
                {
                    if (!string.IsNullOrEmpty(status.Ship))
                    {
                        string ship;
                        // The ship name is used only when it is set and differs from the type
                        // ignoring case. For example, Ship "Cobra" and ShipName "Stardust" give:
                        // the Cobra "Stardust". Otherwise an article from Speech.AorAn precedes
                        // the type.
                        if (!string.IsNullOrEmpty(status.ShipName) &&
                            !status.ShipName.Equals(status.Ship, StringComparison.OrdinalIgnoreCase))
                        {
                            ship = $"the {status.Ship} \"{status.ShipName}\"";
                        }
                        else
                        {
                            ship = Speech.AorAn(status.Ship, status.Language) + " " + status.Ship + " ";
                        }

                        presence.Details = "Flying " + ship + " ";
                    }
                    else
                    {
                        presence.Details = "Flying ";
                    }

                    // Appended after the ship text.
                    if (status.IsInSuperCruise)
                    {
                        presence.Details += "in SuperCruise";
                    }
                }

                if (!string.IsNullOrEmpty(status.ShipTypeInternal))
                {
                    // The large image key is the lowercased internal ship type. Its text uses the
                    // same name rule as the details line, and a small "elite" badge is added.
                    presence.Assets.LargeImageKey = status.ShipTypeInternal.ToLowerInvariant();
                    var lit = string.IsNullOrEmpty(status.Ship) ? "" : status.Ship;
                    if (!string.IsNullOrEmpty(status.ShipName) &&
                        !status.ShipName.Equals(status.Ship, StringComparison.OrdinalIgnoreCase))
                    {
                        lit += " \"" + status.ShipName + "\"";
                    }
                    presence.Assets.LargeImageText = lit;
                    presence.Assets.SmallImageKey = "elite";
                    presence.Assets.SmallImageText = "EliteG19s";
                }
                else
                {
                    presence.Assets.LargeImageKey = "elite";
                    presence.Assets.LargeImageText = "Elite: Dangerous with the Elite G19s Companion App";
                }

                // Passed to the manager, which drops it if the client is not ready yet.
                discord.UpdatePresence(presence);
            }
        }
    }
}
