using System;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Provides exponential smoothing (low-pass filter) functionality for reducing noise in time-series data
    /// </summary>
    /// <typeparam name="T">The type of value to smooth (typically double, Position, etc.)</typeparam>
    public class ExponentialSmoother<T> where T : struct
    {
        /// <summary>
        /// Caps each step so a stall or long pause moves the value at most as much as a 0.5 s gap
        /// would.
        /// </summary>
        private const double MaxDeltaTimeSeconds = 0.5;

        private T smoothedValue;
        private double timeConstantSeconds;
        private bool isInitialized;

        /// <summary>
        /// Creates a new ExponentialSmoother with the specified time constant
        /// </summary>
        /// <param name="timeConstantSeconds">The smoothing time constant in seconds. Larger values = more smoothing. Typical range: 0.1-0.5s</param>
        public ExponentialSmoother(double timeConstantSeconds)
        {
            // Zero or negative would divide by zero or make alpha exceed 1 in the exponent below.
            if (timeConstantSeconds <= 0)
                throw new ArgumentException("Time constant must be positive", nameof(timeConstantSeconds));

            this.timeConstantSeconds = timeConstantSeconds;
            isInitialized = false;
            smoothedValue = default;
        }

        /// <summary>
        /// Updates the smoothed value with the current value and delta time
        /// </summary>
        /// <param name="currentValue">The current raw value</param>
        /// <param name="deltaTimeSeconds">Time elapsed since last update (in seconds)</param>
        /// <returns>The smoothed value</returns>
        public T Update(T currentValue, double deltaTimeSeconds)
        {
            // Guard against excessive deltaTime spikes (limit to 500ms)
            var clampedDeltaTime = Math.Min(deltaTimeSeconds, MaxDeltaTimeSeconds);

            // Handle initialization
            if (!isInitialized)
            {
                // The first reading is taken as is, with no blending against the default value.
                smoothedValue = currentValue;
                isInitialized = true;
                return smoothedValue;
            }

            // Calculate smoothing factor: alpha = exp(-deltaTime / timeConstant)
            var alpha = Math.Exp(-clampedDeltaTime / timeConstantSeconds);

            // Apply exponential smoothing: smoothed = (smoothed * alpha) + (current * (1 - alpha))
            smoothedValue = ApplySmoothing(smoothedValue, currentValue, alpha);

            return smoothedValue;
        }

        /// <summary>
        /// Gets the current smoothed value without updating
        /// </summary>
        public T GetSmoothed() => smoothedValue;

        /// <summary>
        /// Gets whether the smoother has been initialized with at least one value
        /// </summary>
        public bool IsInitialized => isInitialized;

        /// <summary>
        /// Resets the smoother to its initial state
        /// </summary>
        public void Reset()
        {
            isInitialized = false;
            smoothedValue = default;
        }

        /// <summary>
        /// Applies the exponential smoothing formula to generic types
        /// </summary>
        private T ApplySmoothing(T smoothed, T current, double alpha)
        {
            // Dynamic dispatch resolves multiplication by double and addition at run time; a T
            // without those operators compiles but throws when first smoothed.
            dynamic s = smoothed;
            dynamic c = current;

            // Final: smoothed = (smoothed * alpha) + (current * (1 - alpha))
            dynamic result = (s * alpha) + (c * (1 - alpha));
            return (T)result;
        }
    }
}
