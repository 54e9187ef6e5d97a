// Stand-in for NAudio's Windows decoders: the ACM-based Mp3FileReader and the Media Foundation reader. MP3 decoding
// hands on to the managed NLayer decoder; Media Foundation's other formats fall back to NAudio.Core's WAV and AIFF
// readers, and any other container is reported as not supported. Both give 16-bit PCM, like the real readers.
using NAudio.Wave.SampleProviders;
using NLayer;

namespace NAudio.Wave;

public class Mp3FileReader : WaveStream
{
    private readonly MpegFile mpeg;
    private float[] samples = Array.Empty<float>();

    public Mp3FileReader(string mp3FileName) : this(new MpegFile(mp3FileName))
    {
    }

    public Mp3FileReader(Stream inputStream) : this(new MpegFile(inputStream))
    {
    }

    private Mp3FileReader(MpegFile mpeg)
    {
        this.mpeg = mpeg;
        WaveFormat = new WaveFormat(mpeg.SampleRate, 16, mpeg.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    // The decoder counts positions in bytes of 32-bit float samples; this stream gives 16-bit samples.
    public override long Length => mpeg.Length / 2;

    public override long Position
    {
        get => mpeg.Position / 2;
        set => mpeg.Position = Math.Max(0, value) / WaveFormat.BlockAlign * WaveFormat.BlockAlign * 2;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int wanted = count / WaveFormat.BlockAlign * WaveFormat.Channels;
        if (samples.Length < wanted)
        {
            samples = new float[wanted];
        }

        int read = mpeg.ReadSamples(samples, 0, wanted);
        for (int i = 0; i < read; i++)
        {
            var value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(samples[i] * 32767.0)));
            buffer[offset + i * 2] = (byte)value;
            buffer[offset + i * 2 + 1] = (byte)(value >> 8);
        }

        return read * 2;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            mpeg.Dispose();
        }

        base.Dispose(disposing);
    }
}

public class MediaFoundationReader : WaveStream
{
    private readonly WaveStream source;
    private readonly IWaveProvider pcm;

    public MediaFoundationReader(string file)
    {
        var extension = Path.GetExtension(file).ToLowerInvariant();
        source = extension switch
        {
            ".mp3" => new Mp3FileReader(file),
            ".wav" => new WaveFileReader(file),
            ".aif" or ".aiff" => new AiffFileReader(file),
            _ => throw new NotSupportedException($"No decoder for '{extension}' files: Media Foundation is not available on this system"),
        };
        var format = source.WaveFormat;
        pcm = format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16
            ? source
            : new SampleToWaveProvider16(source.ToSampleProvider());
        WaveFormat = pcm.WaveFormat;
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => source.Length / source.WaveFormat.BlockAlign * WaveFormat.BlockAlign;

    public override long Position
    {
        get => source.Position / source.WaveFormat.BlockAlign * WaveFormat.BlockAlign;
        set => source.Position = Math.Max(0, value) / WaveFormat.BlockAlign * source.WaveFormat.BlockAlign;
    }

    public override int Read(byte[] buffer, int offset, int count) => pcm.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            source.Dispose();
        }

        base.Dispose(disposing);
    }
}
