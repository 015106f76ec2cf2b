/*
 * Settings for one online download: the chosen format id and extension, audio-only or video-only
 * flags, optional bitrates, a separate audio URL and format, and an optional clip range in
 * seconds.
 */
namespace Belsarel.Rentalor.Core;

public sealed record OnlineJobOptions
{
    public string FormatId { get; init; } = "";
    public string Extension { get; init; } = "";
    public string? SourceExtension { get; init; }
    public bool AudioOnly { get; init; }
    public bool VideoOnly { get; init; }
    public bool RequireVideoAndAudio { get; init; }
    public int? AudioBitrateKbps { get; init; }
    public int? VideoBitrateKbps { get; init; }
    public string? AudioUrl { get; init; }
    public string? AudioFormatId { get; init; }
    public double? ClipStartSeconds { get; init; }
    public double? ClipEndSeconds { get; init; }
}
