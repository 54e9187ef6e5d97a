using NAudio.Wave;

namespace EliteG19s;

/// <summary>
/// Represents a bass shaker context that can be used to emulate
/// bass-shaker like functionality.
/// </summary>
public interface IBassShakerContext
{
    /// <summary>
    /// Called to add a given waveform as a mixer input.
    /// </summary>
    /// <param name="input">The mixer input.</param>
    void AddMixerInput(ISampleProvider input);

    /// <summary>
    /// Called to remove a waveform being used as a mixer input.
    /// </summary>
    /// <param name="input">The mixer input.</param>
    void RemoveMixerInput(ISampleProvider input);

    /// <summary>
    /// Called to register a sample provider as a generator.
    /// </summary>
    /// <param name="provider">The sample provider to register.</param>
    /// <param name="name">The name of the sample provider.</param>
    void RegisterGenerator(ISampleProvider provider, string name);

    /// <summary>
    /// Returns the wave format to be used by the bass shaker.
    /// </summary>
    WaveFormat ShakerFormat { get; }

    /// <summary>
    /// Called to unregister a sample provider as a generator.
    /// </summary>
    /// <param name="provider">The sample provider to unregister.</param>
    void UnregisterGenerator(ISampleProvider provider);

    /// <summary>
    /// Called when <paramref name="provider"/> updates its frequency and/or
    /// gain settings.
    /// </summary>
    /// <param name="provider">The sample provider that updated.</param>
    void MarkGeneratorUpdated(ISampleProvider provider);

    /// <summary>
    /// Gets the frequency to emit on the bass shaker for the given position
    /// within the frequency domain as a floating-point value in the range
    /// of 0 to 1.
    /// </summary>
    /// <param name="position">The position within the frequency domain in
    /// the range of 0 to 1.</param>
    /// <returns>A valid frequency to be emitted on the bass shaker.</returns>
    float GetFrequencyInRange(float position);

    /// <summary>
    /// Rescales the given gain into a compensated range based on the maximum gain
    /// of the device.
    /// </summary>
    /// <param name="gain">The gain value to be compensated.</param>
    float CompensateGain(float gain);

    /// <summary>
    /// Gets the maximum value for gain.
    /// </summary>
    float MaxGain { get; }

    /// <summary>
    /// Gets whether the bass shaker is available for generating haptic feedback.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Gets the frequency pair for the left and right bass shakers based on a
    /// given position within the frequency domain. 
    /// </summary>
    /// <param name="position">A floating-point value in the range [0, 1] where 0
    /// represents the lowest frequency and 1 represents the highest frequency. Position
    /// values outside of this range may cause undefined behavior.</param>
    /// <returns>A <see cref="BassShakerFrequencyPair"/> that contains the left and
    /// right frequencies.</returns>
    BassShakerFrequencyPair GetFrequenciesInRange(float position);
}
