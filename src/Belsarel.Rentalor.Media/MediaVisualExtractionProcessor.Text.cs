using System.Text.Json;

namespace Belsarel.Rentalor.Media;

public sealed partial class MediaVisualExtractionProcessor
{
	/// <summary>
	/// A field of an ffprobe report as text: strings as they are, numbers as their raw JSON text;
	/// a missing field or any other kind gives null.
	/// </summary>
	private static string? Text(JsonElement owner, string property) =>
		!owner.TryGetProperty(property, out var value) ? null : value.ValueKind switch
		{
			JsonValueKind.String => value.GetString(),
			JsonValueKind.Number => value.GetRawText(),
			_ => null
		};
}
