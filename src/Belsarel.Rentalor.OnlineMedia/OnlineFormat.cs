/*
 * One listed online format: its id, extension, height, size, frame rate, bitrate, codecs and track
 * flags.
 */
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineMedia;

public sealed record OnlineFormat(string Id, string Extension, int? Height, bool AudioOnly, long? FileSizeBytes, bool VideoOnly, double? Fps, double? Bitrate, bool? HasAudio, string? VideoCodec, string? AudioCodec);
