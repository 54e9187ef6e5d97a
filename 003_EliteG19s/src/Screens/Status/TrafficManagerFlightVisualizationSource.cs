/*
 * Adapts a TrafficManager to ILargeStatusFlightVisualizationSource by forwarding every member
 * straight to it. It keeps no state besides the manager reference.
 */
using SpaceTrafficControl;
using System;
using System.Collections.Generic;

namespace EliteG19s.Screens.Status
{
    internal sealed class TrafficManagerFlightVisualizationSource : ILargeStatusFlightVisualizationSource
    {
        private readonly TrafficManager trafficManager;

        internal TrafficManagerFlightVisualizationSource(TrafficManager trafficManager)
        {
            // Failing fast here means the forwarding members below never have to handle a missing
            // manager.
            this.trafficManager = trafficManager ?? throw new ArgumentNullException(nameof(trafficManager));
        }

        /// <summary>
        /// Handlers are attached to and removed from the manager's event directly, so this adapter
        /// keeps no subscriber list. Unsubscribing needs the same delegate instance that was added.
        /// </summary>
        public event EventHandler<FlightVisualizationChangedEventArgs> VisualizationChanged
        {
            add { trafficManager.OnFlightVisualizationChanged += value; }
            remove { trafficManager.OnFlightVisualizationChanged -= value; }
        }

        public IReadOnlyList<FlightVisualizationSnapshot> GetSnapshots()
        {
            return trafficManager.GetFlightVisualizationSnapshots();
        }

        public string CurrentSpeakingFlightIdentity
        {
            get { return trafficManager.CurrentSpeakingFlightIdentity; }
        }

        public string CurrentSpeakingFlightInstanceId
        {
            get { return trafficManager.CurrentSpeakingFlightInstanceId; }
        }
    }
}
