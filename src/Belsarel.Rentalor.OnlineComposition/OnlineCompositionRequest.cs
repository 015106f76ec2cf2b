/*
 * Video and audio URLs with format ids, the container and a height cap, by default 1080.
 */
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineComposition;

public sealed record OnlineCompositionRequest(string VideoUrl, string VideoFormatId, string AudioUrl, string AudioFormatId, CompositionContainer Container, int MaximumHeight = 1080);
