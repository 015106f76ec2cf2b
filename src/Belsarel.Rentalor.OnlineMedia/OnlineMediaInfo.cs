/*
 * An online item's title, its optional duration and its listed formats.
 */
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineMedia;

public sealed record OnlineMediaInfo(string Title, double? Duration, IReadOnlyList<OnlineFormat> Formats);
