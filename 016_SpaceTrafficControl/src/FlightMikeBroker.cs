/*
 * Arbitrates one shared speaking slot among flights. Callers enqueue delivery requests; a consumer
 * wakes from WaitForWorkAsync, takes a lease from TryGrantNext and hands it back through Release
 * with the delivery result. All queue and lease state sits behind one lock, which holds at most
 * one queued-or-active request per flight instance and at most one active lease. Stale, cancelled,
 * removed and shut-down requests are invalidated, which cancels their completion tasks, and each
 * state change is reported to Transitioned observers. BeginStopping and Resume gate new work,
 * while Shutdown and Dispose end it for good.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Immutable record of one broker state change. PreviousRequest and CurrentRequest show the
    /// slot before and after the change: a grant passes (null, request), a release or invalidation
    /// passes (request, null), and an Enqueue rejection passes (null, null).
    /// </summary>
    internal sealed class FlightMikeBrokerTransition
    {
        internal FlightMikeBrokerTransition(
            FlightMikeBrokerTransitionKind kind,
            FlightMikeRequest request,
            FlightMikeRequest previousRequest,
            FlightMikeRequest currentRequest,
            long occurredAtTicks)
        {
            Kind = kind;
            Request = request ?? throw new ArgumentNullException(nameof(request));
            PreviousRequest = previousRequest;
            CurrentRequest = currentRequest;
            OccurredAtTicks = occurredAtTicks;
        }

        public FlightMikeBrokerTransitionKind Kind { get; }
        public FlightMikeRequest Request { get; }
        public FlightMikeRequest PreviousRequest { get; }
        public FlightMikeRequest CurrentRequest { get; }
        public long OccurredAtTicks { get; }
    }

    internal sealed class FlightMikeBroker : IDisposable
    {
        private readonly object sync = new object();
        private readonly List<FlightMikeRequest> pendingRequests = new List<FlightMikeRequest>();
        /// <summary>
        /// Keyed by ordinal flight instance ID and covering both queued and active requests. A
        /// second Enqueue for a flight that is queued or holding the slot therefore joins the
        /// existing request instead of adding one.
        /// </summary>
        private readonly Dictionary<string, FlightMikeRequest> requestsByFlight = new Dictionary<string, FlightMikeRequest>(StringComparer.Ordinal);
        /// <summary>
        /// Counting wake-up signal that starts at zero with no explicit maximum; signals can pile
        /// up, so a waiter may wake when nothing is grantable.
        /// </summary>
        private readonly SemaphoreSlim workSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Defaults to Stopwatch.GetTimestamp, so the recorded tick values are Stopwatch ticks
        /// unless a caller supplies another clock.
        /// </summary>
        private readonly Func<long> timestampProvider;
        private FlightMikeLease activeLease;
        /// <summary>
        /// Flight of the most recent grant, which SelectNextRequest uses to rotate between flights;
        /// release does not clear it.
        /// </summary>
        private string lastGrantedFlightInstanceId;
        private long nextSequence;
        /// <summary>
        /// Set by BeginStopping, Shutdown and Dispose, and blocks both Enqueue and grants; only
        /// Resume clears it, and only before shutdown.
        /// </summary>
        private bool isStopping;
        private bool isShutdown;
        private bool disposed;
        /// <summary>
        /// disposeStarted keeps a second Dispose from re-entering while shutdown runs; disposed is
        /// set only after the semaphore is gone.
        /// </summary>
        private bool disposeStarted;

        internal FlightMikeBroker(Func<long> timestampProvider = null)
        {
            this.timestampProvider = timestampProvider ?? Stopwatch.GetTimestamp;
        }

        /// <summary>
        /// Handler exceptions are caught and traced, so an observer cannot break a grant, release
        /// or cancellation.
        /// </summary>
        internal event Action<FlightMikeBrokerTransition> Transitioned;

        internal System.Collections.Generic.IReadOnlyList<FlightMikeRequest> PendingRequests
        {
            get
            {
                lock (sync)
                {
                    // Snapshot array in enqueue order, copied under the lock so callers can
                    // enumerate it while the queue changes.
                    return pendingRequests
                        .OrderBy(request => request.EnqueueSequence)
                        .ThenBy(request => request.FlightInstanceId, StringComparer.Ordinal)
                        .ToArray();
                }
            }
        }

        internal FlightMikeLease CurrentLease
        {
            get
            {
                // A lease flagged released is reported as absent even if the field still points at
                // it.
                lock (sync) return activeLease?.IsReleased == true ? null : activeLease;
            }
        }

        internal string CurrentOwnerFlightInstanceId
        {
            get
            {
                lock (sync) return activeLease?.IsReleased == true ? null : activeLease?.Request.FlightInstanceId;
            }
        }

        internal bool HasPendingRequests
        {
            get { lock (sync) return pendingRequests.Count > 0; }
        }

        internal bool HasPendingRequiredRequests
        {
            get { lock (sync) return pendingRequests.Any(request => request.IsRequired); }
        }

        internal bool HasActiveLease
        {
            get { lock (sync) return activeLease != null && !activeLease.IsReleased; }
        }

        internal bool HasState
        {
            get { lock (sync) return pendingRequests.Count > 0 || (activeLease != null && !activeLease.IsReleased); }
        }

        /// <summary>
        /// Returns the task that settles when the request is delivered, invalidated or cancelled. A
        /// duplicate for a busy flight gets the existing request's task, and its own delivery never
        /// runs. A request that arrives while stopping or shut down, or that already fails CanRun,
        /// is invalidated at once.
        /// </summary>
        internal Task<SpeechDeliveryResult> Enqueue(FlightMikeRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            FlightMikeRequest existing = null;
            bool rejected = false;
            lock (sync)
            {
                ThrowIfDisposed();
                if (isShutdown || isStopping) rejected = true;
                else if (!request.CanRun()) rejected = true;
                else if (requestsByFlight.TryGetValue(request.FlightInstanceId, out existing)) { }
                else
                {
                    // checked makes a wrapped sequence throw OverflowException instead of handing
                    // out negative values and disturbing the oldest-first order.
                    request.EnqueueSequence = checked(++nextSequence);
                    request.EnqueuedAtTicks = timestampProvider();
                    requestsByFlight.Add(request.FlightInstanceId, request);
                    pendingRequests.Add(request);
                    // Attached only after the request is in both collections. If the token is
                    // cancelled in the meantime, the callback fires synchronously, and Cancel
                    // still finds and removes the request; the Monitor lock is re-entrant on this
                    // thread.
                    request.AttachCancellation(() => Cancel(request.RequestCorrelationId));
                }
            }

            if (existing != null)
            {
                // The duplicate will never be queued, so its own cancellation resources are freed
                // here.
                request.DisposeCancellation();
                return existing.Completion;
            }
            if (rejected)
            {
                // Passing false skips the speech interrupt, since this request never spoke.
                request.Invalidate(false);
                request.DisposeCancellation();
                PublishTransition(new FlightMikeBrokerTransition(
                    FlightMikeBrokerTransitionKind.Invalidated, request, null, null, timestampProvider()));
                return request.Completion;
            }

            SignalWork();
            return request.Completion;
        }

        /// <summary>
        /// A wake-up does not reserve a request, and TryGrantNext decides whether anything is
        /// grantable. After Dispose the semaphore is disposed and WaitAsync throws
        /// ObjectDisposedException.
        /// </summary>
        internal async Task WaitForWorkAsync(CancellationToken cancellationToken)
        {
            await workSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Purges queued requests that can no longer run. When the broker is not stopping and no
        /// lease is out, it removes the request chosen by SelectNextRequest and makes it the active
        /// lease. The invalidations and the grant are published after the lock is left, and the
        /// method returns null when nothing was granted.
        /// </summary>
        internal FlightMikeLease TryGrantNext()
        {
            List<FlightMikeRequest> invalidated;
            FlightMikeRequest request;
            FlightMikeLease lease = null;

            lock (sync)
            {
                ThrowIfDisposed();
                invalidated = pendingRequests.Where(candidate => !candidate.CanRun()).ToList();
                foreach (var stale in invalidated)
                {
                    pendingRequests.Remove(stale);
                    requestsByFlight.Remove(stale.FlightInstanceId);
                }

                if (isStopping || isShutdown || activeLease != null || pendingRequests.Count == 0)
                {
                    request = null;
                }
                else
                {
                    request = SelectNextRequest();
                    pendingRequests.Remove(request);
                    lastGrantedFlightInstanceId = request.FlightInstanceId;
                    // Lease ID comes from the request's sequence, for example sequence 7 gives
                    // "mike:7", so IDs are unique within one broker.
                    lease = new FlightMikeLease("mike:" + request.EnqueueSequence, request, timestampProvider());
                    activeLease = lease;
                }
            }

            foreach (var stale in invalidated)
                InvalidateRequest(stale, FlightMikeBrokerTransitionKind.Invalidated, false);
            if (lease != null)
            {
                PublishTransition(new FlightMikeBrokerTransition(
                    FlightMikeBrokerTransitionKind.Granted, lease.Request, null, lease.Request, lease.GrantedAtTicks));
            }
            else if (invalidated.Count > 0 && HasPendingRequests)
            {
                SignalWork();
            }
            return lease;
        }

        /// <summary>
        /// Only the current active lease is accepted; a lease already cleared by Cancel,
        /// RemoveFlight, CancelAll or Shutdown returns false and its result is dropped. A request
        /// that is still current completes with result, or with a generated failure when result is
        /// null. A request that fails CanRun is invalidated with its speech interrupt called.
        /// </summary>
        internal bool Release(FlightMikeLease lease, SpeechDeliveryResult result)
        {
            if (lease == null) throw new ArgumentNullException(nameof(lease));
            FlightMikeRequest request;
            lock (sync)
            {
                ThrowIfDisposed();
                if (!ReferenceEquals(activeLease, lease)) return false;
                request = lease.Request;
                activeLease = null;
                lease.IsReleased = true;
                // Freeing the flight key lets that flight enqueue again.
                requestsByFlight.Remove(request.FlightInstanceId);
            }
            if (!request.IsInvalidated)
            {
                if (!request.CanRun()) request.Invalidate(true);
                else request.Complete(result ?? CreateFailureResult(request, "missing-delivery-result"));
            }
            request.DisposeCancellation();
            PublishTransition(new FlightMikeBrokerTransition(
                FlightMikeBrokerTransitionKind.Released, request, request, null, timestampProvider()));
            if (HasPendingRequests) SignalWork();
            return true;
        }

        /// <summary>
        /// Searches the queue first, then the active lease. A queued match is invalidated without
        /// interrupting speech and reported as Invalidated. An active match loses its lease, has
        /// its speech interrupt called and is reported as Removed. Blank or unknown IDs return
        /// false.
        /// </summary>
        internal bool Cancel(string requestCorrelationId)
        {
            if (string.IsNullOrWhiteSpace(requestCorrelationId)) return false;
            FlightMikeRequest request = null;
            bool cancelActive = false;
            var transitionKind = FlightMikeBrokerTransitionKind.Invalidated;
            lock (sync)
            {
                ThrowIfDisposed();
                request = pendingRequests.FirstOrDefault(candidate =>
                    string.Equals(candidate.RequestCorrelationId, requestCorrelationId, StringComparison.Ordinal));
                if (request != null)
                {
                    pendingRequests.Remove(request);
                    requestsByFlight.Remove(request.FlightInstanceId);
                }
                else if (activeLease?.Request?.RequestCorrelationId == requestCorrelationId)
                {
                    request = activeLease.Request;
                    activeLease.IsReleased = true;
                    activeLease = null;
                    requestsByFlight.Remove(request.FlightInstanceId);
                    cancelActive = true;
                    transitionKind = FlightMikeBrokerTransitionKind.Removed;
                }
            }
            if (request == null) return false;
            InvalidateRequest(request, transitionKind, cancelActive);
            SignalWork();
            return true;
        }

        internal void RemoveFlight(string flightInstanceId)
        {
            InvalidateFlight(flightInstanceId, FlightMikeBrokerTransitionKind.Removed);
        }

        /// <summary>
        /// Blocks new Enqueue calls and grants, then invalidates everything queued or active; has
        /// no effect once shut down.
        /// </summary>
        internal void BeginStopping()
        {
            lock (sync)
            {
                ThrowIfDisposed();
                if (isShutdown) return;
                isStopping = true;
            }
            CancelAll();
        }

        internal void Resume()
        {
            lock (sync)
            {
                ThrowIfDisposed();
                if (isShutdown) return;
                isStopping = false;
            }
        }

        internal void CancelAll()
        {
            InvalidateAll(FlightMikeBrokerTransitionKind.Invalidated);
        }

        /// <summary>
        /// Marks the broker shut down, empties the queue and the active lease, then invalidates
        /// each request with kind Shutdown, interrupting only the active one. It skips the disposal
        /// check so Dispose can call it, and repeat calls return at once.
        /// </summary>
        internal void Shutdown()
        {
            List<FlightMikeRequest> pending;
            FlightMikeRequest active = null;
            lock (sync)
            {
                if (isShutdown) return;
                isShutdown = true;
                isStopping = true;
                pending = pendingRequests.ToList();
                pendingRequests.Clear();
                requestsByFlight.Clear();
                if (activeLease != null)
                {
                    active = activeLease.Request;
                    activeLease.IsReleased = true;
                    activeLease = null;
                }
            }
            foreach (var request in pending)
                InvalidateRequest(request, FlightMikeBrokerTransitionKind.Shutdown, false);
            if (active != null)
                InvalidateRequest(active, FlightMikeBrokerTransitionKind.Shutdown, true);
            SignalWork();
        }

        /// <summary>
        /// Shutdown runs first, so tasks are cancelled and a last signal is sent while the
        /// semaphore still exists. Then the semaphore is disposed, and finally disposed is set,
        /// after which guarded methods throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed || disposeStarted) return;
                disposeStarted = true;
                // Raised before the lock is left, so an Enqueue racing with disposal is rejected
                // while shutdown runs.
                isStopping = true;
            }
            try
            {
                Shutdown();
            }
            finally
            {
                workSignal.Dispose();
                lock (sync)
                {
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// If any queued request is required, only required ones compete. Candidates are ordered
        /// oldest first, and the first whose flight differs from the last granted flight wins,
        /// falling back to the oldest. Example: the last grant was flight X, and the queue holds
        /// optional X#5 and Y#6, so Y#6 wins. If only X#5 were required, Y#6 would be filtered out
        /// and X#5 chosen.
        /// </summary>
        private FlightMikeRequest SelectNextRequest()
        {
            bool requiredSpeechPending = pendingRequests.Any(request => request.IsRequired);
            var candidates = pendingRequests
                .Where(request => !requiredSpeechPending || request.IsRequired)
                .OrderBy(request => request.EnqueueSequence)
                .ThenBy(request => request.FlightInstanceId, StringComparer.Ordinal)
                .ToArray();
            if (candidates.Length == 0) return null;

            if (!string.IsNullOrWhiteSpace(lastGrantedFlightInstanceId))
            {
                var otherFlight = candidates.FirstOrDefault(request =>
                    !string.Equals(request.FlightInstanceId, lastGrantedFlightInstanceId, StringComparison.Ordinal));
                if (otherFlight != null) return otherFlight;
            }
            return candidates[0];
        }

        private void InvalidateFlight(string flightInstanceId, FlightMikeBrokerTransitionKind transitionKind)
        {
            if (string.IsNullOrWhiteSpace(flightInstanceId)) return;
            FlightMikeRequest pending = null;
            FlightMikeRequest active = null;
            lock (sync)
            {
                ThrowIfDisposed();
                pending = pendingRequests.FirstOrDefault(request =>
                    string.Equals(request.FlightInstanceId, flightInstanceId, StringComparison.Ordinal));
                if (pending != null)
                {
                    pendingRequests.Remove(pending);
                    requestsByFlight.Remove(pending.FlightInstanceId);
                }
                if (activeLease?.Request != null &&
                    string.Equals(activeLease.Request.FlightInstanceId, flightInstanceId, StringComparison.Ordinal))
                {
                    active = activeLease.Request;
                    activeLease.IsReleased = true;
                    activeLease = null;
                    requestsByFlight.Remove(active.FlightInstanceId);
                }
            }
            if (pending != null) InvalidateRequest(pending, transitionKind, false);
            if (active != null) InvalidateRequest(active, transitionKind, true);
            if (pending != null || active != null) SignalWork();
        }

        /// <summary>
        /// Snapshots and clears under the lock, then invalidates outside it; signals only if
        /// something was removed.
        /// </summary>
        private void InvalidateAll(FlightMikeBrokerTransitionKind transitionKind)
        {
            List<FlightMikeRequest> pending;
            FlightMikeRequest active = null;
            lock (sync)
            {
                ThrowIfDisposed();
                pending = pendingRequests.ToList();
                pendingRequests.Clear();
                requestsByFlight.Clear();
                if (activeLease != null)
                {
                    active = activeLease.Request;
                    activeLease.IsReleased = true;
                    activeLease = null;
                }
            }
            foreach (var request in pending) InvalidateRequest(request, transitionKind, false);
            if (active != null) InvalidateRequest(active, transitionKind, true);
            if (pending.Count > 0 || active != null) SignalWork();
        }

        /// <summary>
        /// Publishes the transition even when the request was already invalidated, because
        /// Invalidate's return value is not checked.
        /// </summary>
        private void InvalidateRequest(
            FlightMikeRequest request,
            FlightMikeBrokerTransitionKind transitionKind,
            bool interruptActiveSpeech)
        {
            if (request == null) return;
            request.Invalidate(interruptActiveSpeech);
            request.DisposeCancellation();
            PublishTransition(new FlightMikeBrokerTransition(
                transitionKind, request, request, null, timestampProvider()));
        }

        private SpeechDeliveryResult CreateFailureResult(FlightMikeRequest request, string detail)
        {
            return new SpeechDeliveryResult(SpeechDeliveryOutcome.Failed,
                request.RequestCorrelationId, request.FlightInstanceId, request.PlanId,
                request.ScenarioSignature, request.StepCorrelationId, request.StepId, request.StepOrder,
                request.EnqueuedAtTicks, null, null, timestampProvider(), null, null, detail);
        }

        /// <summary>
        /// Best-effort wake-up: a full count or a disposed semaphore is ignored.
        /// </summary>
        private void SignalWork()
        {
            try { workSignal.Release(); }
            catch (SemaphoreFullException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread. If one handler throws, later handlers
        /// in the multicast list are skipped, and the exception is only traced.
        /// </summary>
        private void PublishTransition(FlightMikeBrokerTransition transition)
        {
            try { Transitioned?.Invoke(transition); }
            catch (Exception ex) { Trace.TraceWarning($"FlightMikeBroker: transition observer failed: {ex.Message}"); }
        }

        /// <summary>
        /// Only disposed is checked, so calls made while Dispose is in progress still run.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(FlightMikeBroker));
        }
    }
}
