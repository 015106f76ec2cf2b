/*
 * Four document crop corners, tied to the source size and SourceSha256.
 */
namespace Belsarel.Rentalor.Core;

public sealed record DocumentCropCorners(DocumentCropPoint TopLeft, DocumentCropPoint TopRight, DocumentCropPoint BottomRight, DocumentCropPoint BottomLeft, int SourceWidth, int SourceHeight, string SourceSha256);
