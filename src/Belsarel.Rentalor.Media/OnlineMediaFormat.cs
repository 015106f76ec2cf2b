namespace Belsarel.Rentalor.Media;

/// <summary>
/// A normalized yt-dlp format metadata record.
/// </summary>
public sealed record OnlineMediaFormat(
	string FormatId,
	string Ext,
	int? Width,
	int? Height,
	double? Fps,
	bool HasVideo,
	bool HasAudio,
	long? FileSize);
