using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.JournalHandlers;
using EliteG19s.Status;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;

using ApproachSettlementEventArgs = EliteJournalReader.Events.ApproachSettlementEvent.ApproachSettlementEventArgs;
using CodexEntryEventArgs = EliteJournalReader.Events.CodexEntryEvent.CodexEntryEventArgs;
using DockingCancelledEventArgs = EliteJournalReader.Events.DockingCancelledEvent.DockingCancelledEventArgs;
using DockingDeniedEventArgs = EliteJournalReader.Events.DockingDeniedEvent.DockingDeniedEventArgs;
using DockingGrantedEventArgs = EliteJournalReader.Events.DockingGrantedEvent.DockingGrantedEventArgs;
using DockingRequestedEventArgs = EliteJournalReader.Events.DockingRequestedEvent.DockingRequestedEventArgs;
using DockingTimeoutEventArgs = EliteJournalReader.Events.DockingTimeoutEvent.DockingTimeoutEventArgs;
using DropshipDeployEventArgs = EliteJournalReader.Events.DropshipDeployEvent.DropshipDeployEventArgs;
using DropshipRetrieveEventArgs = EliteJournalReader.Events.DropshipRetrieveEvent.DropshipRetrieveEventArgs;
using LeaveBodyEventArgs = EliteJournalReader.Events.LeaveBodyEvent.LeaveBodyEventArgs;
using BackpackChangeEventArgs = EliteJournalReader.Events.BackpackChangeEvent.BackpackChangeEventArgs;
using FSSAllBodiesFoundEventArgs = EliteJournalReader.Events.FSSAllBodiesFoundEvent.FSSAllBodiesFoundEventArgs;
using FSSBodySignalsEventArgs = EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs;
using FSSDiscoveryScanEventArgs = EliteJournalReader.Events.FSSDiscoveryScanEvent.FSSDiscoveryScanEventArgs;
using FSSSignalDiscoveredEventArgs = EliteJournalReader.Events.FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs;
using HeatWarningEventArgs = EliteJournalReader.Events.HeatWarningEvent.HeatWarningEventArgs;
using HullDamageEventArgs = EliteJournalReader.Events.HullDamageEvent.HullDamageEventArgs;
using LandingCancelledEventArgs = EliteJournalReader.Events.LandingCancelledEvent.LandingCancelledEventArgs;
using MissionAbandonedEventArgs = EliteJournalReader.Events.MissionAbandonedEvent.MissionAbandonedEventArgs;
using PowerplayDefectEventArgs = EliteJournalReader.Events.PowerplayDefectEvent.PowerplayDefectEventArgs;
using PowerplayEventArgs = EliteJournalReader.Events.PowerplayEvent.PowerplayEventArgs;
using MissionAcceptedEventArgs = EliteJournalReader.Events.MissionAcceptedEvent.MissionAcceptedEventArgs;
using NavBeaconScanEventArgs = EliteJournalReader.Events.NavBeaconScanEvent.NavBeaconScanEventArgs;
using NavRouteClearEventArgs = EliteJournalReader.Events.NavRouteClearEvent.NavRouteClearEventArgs;
using NavRouteEventArgs = EliteJournalReader.Events.NavRouteEvent.NavRouteEventArgs;
using ScanEventArgs = EliteJournalReader.Events.ScanEvent.ScanEventArgs;
using PositionOffsetEventArgs = EliteJournalReader.Events.PositionOffsetEvent.PositionOffsetEventArgs;
using ScanOrganicEventArgs = EliteJournalReader.Events.ScanOrganicEvent.ScanOrganicEventArgs;
using SelfDestructEventArgs = EliteJournalReader.Events.SelfDestructEvent.SelfDestructEventArgs;
using ShieldStateEventArgs = EliteJournalReader.Events.ShieldStateEvent.ShieldStateEventArgs;
using StartJumpEventArgs = EliteJournalReader.Events.StartJumpEvent.StartJumpEventArgs;
using StatusFileEvent = EliteJournalReader.Events.StatusFileEvent;
using StatusFlags = EliteJournalReader.Events.StatusFlags;
using Station = EDDBInfo.Models.Spansh.Station;
using UnderAttackEventArgs = EliteJournalReader.Events.UnderAttackEvent.UnderAttackEventArgs;

namespace EliteG19s
{
    /// <summary>
    /// Watches the journal files of Elite: Dangerous and passes this information to the G19 screen manager and
    /// the tracking websites like EDSM and Inara.
    /// </summary>
    public partial class JournalWatcherManager : IDisposable, EliteG19s.JournalHandlers.IJournalHandlerContext
    {
        /// <summary>
        /// Replaced by CancelSystemSpeech, so callers have to read the token again instead of
        /// keeping an old one.
        /// </summary>
        private CancellationTokenSource _systemSpeechCts = new CancellationTokenSource();
        private readonly object exitConfirmationLock = new object();
        private ExitConfirmationRequest pendingExitConfirmationRequest;

        /// <summary>
        /// Announce a message by its message key and arguments.
        /// </summary>
        /// <param name="messageKey">The key of the message.</param>
        /// <param name="args">The message arguments.</param>
        protected virtual Task ShipSpeak(string messageKey, params object[] args)
        {
            return ShipSpeak(new SpeechMessage(messageKey, args));
        }

        /// <summary>
        /// Announce a message using the general cancellation token.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual Task ShipSpeak(SpeechMessage message)
        {
            return ShipSpeak(message, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Announce a message as ship chatter, only when live.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected virtual Task ShipSpeak(SpeechMessage message, CancellationToken cancellationToken)
        {
            // Nothing is spoken during replay or after disposal; the call completes at once.
            if (!IsLive || cancellationTokenSource.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            // A default token would never cancel, so the manager-wide token is used in its place.
            if (cancellationToken == default)
            {
                cancellationToken = cancellationTokenSource.Token;
            }

            return screenManager.SpaceTrafficManager.AddShipChatter(message, cancellationToken);
        }

        protected virtual Task<Body> ResolveBody(ScanEventArgs scanEvent, CancellationToken token)
        {
            return StatusManager.OnBodyScanned(scanEvent, token);
        }

        protected virtual FSSBodySignalsEventArgs GetFSSBodySignalsEvent(long systemAddress, int bodyId)
        {
            return screenManager?.MemoryManager?.GetFSSBodySignalsEvent(systemAddress, bodyId);
        }

        protected virtual ScanEventArgs GetScanEvent(long systemAddress, int bodyId)
        {
            return screenManager?.MemoryManager?.GetScanEvent(systemAddress, bodyId);
        }

        /// <summary>
        /// Create a landing message. This will announce the body we just landed on,
        /// including an estimate of the stopping distance.
        /// </summary>
        /// <param name="body">The body we just landed on.</param>
        /// <returns>A landing message announcement.</returns>
        public CombinedSpeechMessage CreateLandingAnnouncement(Body body) => (_systemCore ?? new SystemCoreHandler(this)).CreateLandingAnnouncement(body);

        /// <summary>
        /// Create a station message based on the station we're approaching or leaving, including
        /// any market/outfitting/shipyard services this station provides as well as information
        /// about the body the station is orbiting.
        /// </summary>
        /// <param name="station">The station.</param>
        /// <param name="body">The body our station is orbiting.</param>
        /// <param name="language">The language in which to annouce the body.</param>
        /// <returns>A speech message for the station that we're approaching.</returns>
        public CombinedSpeechMessage CreateStationMessage(Station station, Body body, CultureInfo language) => (_travelNavigation ?? new TravelNavigationHandler(this)).CreateStationMessage(station, body, language);

        /// <summary>
        /// Pass a status update on to the system core handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Eventargs.</param>
        private void OnStatusUpdated(object sender, StatusFileEvent e)
        {
            // Status updates are dropped until SetupHandlers has created the system core handler.
            _systemCore?.OnStatusUpdated(sender, e);
        }
    }
}
