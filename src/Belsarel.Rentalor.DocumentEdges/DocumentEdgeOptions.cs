using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.DocumentEdges;

/// <summary>
/// A null hash or a SourceWidth of 0 skips the matching source check in CorrectAsync.
/// </summary>
public sealed record DocumentEdgeOptions(DocumentQuad Corners, ImageOutputFormat Format, int Quality, string? SourceSha256 = null, int SourceWidth = 0, int SourceHeight = 0);
