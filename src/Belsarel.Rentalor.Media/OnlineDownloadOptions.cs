/*
 * Groups download choices into an immutable record; omitted arguments take the listed defaults.
 */
namespace Belsarel.Rentalor.Media;

public sealed record OnlineDownloadOptions(
    string? SelectedFormatId = null,
    string AudioFormat = "mp3",
    bool DownloadThumbnail = false,
    bool EmbedMetadata = true,
    OnlineDownloadMode Mode = OnlineDownloadMode.VideoAndAudio
);
