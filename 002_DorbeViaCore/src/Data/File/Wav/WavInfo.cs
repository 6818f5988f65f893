/*
 * Carries an audio stream's format name, channel count, sample rate, bit depth and duration, set
 * only at initialization.
 */
using System;

namespace DorbeVia.Core.Data.File.Wav;

public sealed class WavInfo
{
    public string Format { get; init; } = "";
    public int Channels { get; init; }
    public int SampleRate { get; init; }
    public int BitsPerSample { get; init; }
    public TimeSpan Duration { get; init; }
}
