/*
 * The output path and size, the two formats used, their codecs and the duration in seconds.
 */
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineComposition;

public sealed record OnlineCompositionResult(string OutputPath, long Bytes, Belsarel.Rentalor.OnlineMedia.OnlineFormat VideoFormat, Belsarel.Rentalor.OnlineMedia.OnlineFormat AudioFormat, string VideoCodec, string AudioCodec, double DurationSeconds);
