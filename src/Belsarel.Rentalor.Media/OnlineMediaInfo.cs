/*
 * Immutable summary of online media and its formats; duration may be missing.
 */
namespace Belsarel.Rentalor.Media;

public sealed record OnlineMediaInfo(string Title, string Uploader, double? Duration, string ThumbnailUrl, IReadOnlyList<OnlineMediaFormat> Formats);
