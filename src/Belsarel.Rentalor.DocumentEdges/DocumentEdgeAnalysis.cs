using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.DocumentEdges;

/// <summary>
/// SourceSha256 is upper-case hex from Convert.ToHexString. SourceWidth and SourceHeight are the
/// full-resolution sizes the quad refers to.
/// </summary>
public sealed record DocumentEdgeAnalysis(System.Windows.Media.Imaging.BitmapSource Preview, int SourceWidth, int SourceHeight, DocumentQuad? SuggestedQuad, double Confidence, string Message, string SourceSha256);
