/*
 * Settings for a media conversion: format, size, frame rate, rotation, bitrates, volume, trim
 * range, silence trimming, sample rate, channels, fades and loudness target. Defaults are 2500
 * kbps video, 192 kbps audio, 100% volume, a −16 LUFS target, and silence below −50 dB lasting at
 * least 0.5 seconds.
 */
namespace Belsarel.Rentalor.Core;

public sealed record MediaOptions
{
    public MediaFormat Format { get; init; }
    public int MaxWidth { get; init; }
    public int MaxHeight { get; init; }
    public int Fps { get; init; }
    public int Rotation { get; init; }
    public int VideoBitrateKbps { get; init; } = 2500;
    public int AudioBitrateKbps { get; init; } = 192;
    public int VolumePercent { get; init; } = 100;
    public double StartSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public bool TrimLeadingSilence { get; init; }
    public bool TrimTrailingSilence { get; init; }
    public int SampleRate { get; init; }
    public int AudioChannels { get; init; }
    public double FadeInSeconds { get; init; }
    public double FadeOutSeconds { get; init; }
    public double TargetLufs { get; init; } = -16;
    public double SilenceThresholdDb { get; init; } = -50;
    public double SilenceMinimumSeconds { get; init; } = 0.5;
}
