namespace Belsarel.Rentalor.Media;

/// <summary>Normalized media information suitable for editor preview/export decisions.</summary>
public sealed record MediaInspectionResult(string SourcePath, long FileSizeBytes, string Container,
    string? ContainerDescription, double? DurationSeconds, long? BitRate,
    IReadOnlyList<MediaStreamInformation> Streams)
{
    /// <summary>Whether at least one genuine visual stream exists.</summary>
    public bool HasVideo => Streams.Any(stream => stream.Kind == "video" && !stream.IsAttachedPicture);
    /// <summary>Whether at least one audio stream exists.</summary>
    public bool HasAudio => Streams.Any(stream => stream.Kind == "audio");
}
