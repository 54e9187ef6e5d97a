/*
 * Carries one speech delivery job: identity fields, a delivery delegate and a completion task that
 * the broker settles. A linked cancellation source joins the caller's token with the request's own
 * invalidation, so the token given to the delivery delegate trips on either one. Invalidation is
 * one-way and thread-safe: it cancels that source, optionally calls a speech interrupt and cancels
 * the completion task, after which Complete does nothing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    internal sealed class FlightMikeRequest
    {
        /// <summary>
        /// Optional liveness check; when null the request counts as current.
        /// </summary>
        private readonly Func<bool>                                            isCurrent;
        private readonly Action                                                cancelActiveSpeech;
        private readonly Func<CancellationToken, Task<SpeechDeliveryResult>> deliverAsync;
        /// <summary>
        /// Kept apart from the linked source, so AttachCancellation registers only on the caller's
        /// cancellation and not on invalidation.
        /// </summary>
        private readonly CancellationToken                                     originalCancellationToken;
        private readonly CancellationTokenSource                               cancellationSource;
        private int                                                            invalidated;
        private CancellationTokenRegistration                                  cancellationRegistration;
        /// <summary>
        /// 0 means none registered, 1 registered, 2 disposed; the exchanges let the registration be
        /// created at most once.
        /// </summary>
        private int                                                            cancellationRegistrationAttached;

        internal FlightMikeRequest(
            string requestCorrelationId,
            string flightInstanceId,
            string planId,
            string scenarioSignature,
            string stepCorrelationId,
            string stepId,
            int? stepOrder,
            bool isRequired,
            Func<CancellationToken, Task<SpeechDeliveryResult>> deliverAsync,
            Func<bool>       isCurrent = null,
            Action           cancelActiveSpeech = null,
            CancellationToken cancellationToken = default)
        {
            RequestCorrelationId = RequireIdentity(requestCorrelationId, nameof(requestCorrelationId));
            FlightInstanceId     = RequireIdentity(flightInstanceId, nameof(flightInstanceId));
            PlanId               = RequireIdentity(planId, nameof(planId));
            ScenarioSignature    = RequireIdentity(scenarioSignature, nameof(scenarioSignature));
            StepCorrelationId    = RequireIdentity(stepCorrelationId, nameof(stepCorrelationId));
            StepId               = RequireIdentity(stepId, nameof(stepId));
            // A null stepOrder passes because the lifted comparison is false; only negative values
            // are rejected.
            if (stepOrder < 0) throw new ArgumentOutOfRangeException(nameof(stepOrder));
            this.deliverAsync = deliverAsync ?? throw new ArgumentNullException(nameof(deliverAsync));
            this.isCurrent = isCurrent;
            this.cancelActiveSpeech = cancelActiveSpeech;
            originalCancellationToken = cancellationToken;
            cancellationSource        = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            IsRequired                = isRequired;
            StepOrder                 = stepOrder;
            // RunContinuationsAsynchronously keeps code awaiting Completion from running inline
            // inside TrySetResult or TrySetCanceled, so the broker's release and invalidation
            // paths are not held up by awaiters.
            CompletionSource          = new TaskCompletionSource<SpeechDeliveryResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string   RequestCorrelationId { get; }
        public string   FlightInstanceId { get; }
        public string   PlanId { get; }
        public string   ScenarioSignature { get; }
        public string   StepCorrelationId { get; }
        public string   StepId { get; }
        public int?     StepOrder { get; }
        public bool     IsRequired { get; }
        public long     EnqueueSequence { get; internal set; }
        public long     EnqueuedAtTicks { get; internal set; }
        internal TaskCompletionSource<SpeechDeliveryResult> CompletionSource { get; }
        internal Task<SpeechDeliveryResult> Completion => CompletionSource.Task;
        internal CancellationToken DeliveryCancellationToken => cancellationSource.Token;

        internal bool IsInvalidated => Volatile.Read(ref invalidated) != 0;

        internal void AttachCancellation(Action callback)
        {
            // Does nothing for a token that can never cancel, such as default.
            if (callback == null || !originalCancellationToken.CanBeCanceled) return;
            if (Interlocked.Exchange(ref cancellationRegistrationAttached, 1) == 0)
                cancellationRegistration = originalCancellationToken.Register(callback);
        }

        /// <summary>
        /// Returns false once invalidated or cancelled through either token. Otherwise isCurrent
        /// decides: null counts as current, and a check that throws counts as not current.
        /// </summary>
        internal bool CanRun()
        {
            if (IsInvalidated || DeliveryCancellationToken.IsCancellationRequested) return false;
            try { return isCurrent?.Invoke() != false; }
            catch (Exception ex)
            {
                Trace.TraceWarning($"FlightMikeBroker: request {RequestCorrelationId} identity validation failed: {ex.Message}");
                return false;
            }
        }

        internal Task<SpeechDeliveryResult> DeliverAsync() => deliverAsync(DeliveryCancellationToken);

        /// <summary>
        /// Only the first call acts and returns true. The linked source may already be disposed,
        /// which is tolerated, and exceptions from the interrupt callback are traced. The
        /// completion is cancelled only if no result was set first.
        /// </summary>
        internal bool Invalidate(bool interruptActiveSpeech)
        {
            if (Interlocked.Exchange(ref invalidated, 1) != 0) return false;
            try { cancellationSource.Cancel(); }
            catch (ObjectDisposedException) { }
            if (interruptActiveSpeech)
            {
                try { cancelActiveSpeech?.Invoke(); }
                catch (Exception ex) { Trace.TraceWarning($"FlightMikeBroker: cancellation callback failed for {RequestCorrelationId}: {ex.Message}"); }
            }
            CompletionSource.TrySetCanceled();
            return true;
        }

        internal void Complete(SpeechDeliveryResult result)
        {
            // Ignored after invalidation, and TrySetResult ignores a second result.
            if (!IsInvalidated) CompletionSource.TrySetResult(result);
        }

        internal void DisposeCancellation()
        {
            if (Interlocked.Exchange(ref cancellationRegistrationAttached, 2) == 1)
                cancellationRegistration.Dispose();
            cancellationSource.Dispose();
        }

        /// <summary>
        /// Rejects null, empty or whitespace values and returns them trimmed, so " F-1 " becomes
        /// "F-1".
        /// </summary>
        private static string RequireIdentity(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty identity is required.", parameterName);
            return value.Trim();
        }
    }
}
