using System.Text.Json;

namespace Belsarel.Rentalor.Media;

public sealed partial class OnlineMediaService
{
    /// <summary>
    /// Reads yt-dlp's --dump-single-json report. Text is cut to a bounded length, odd numbers become null, the
    /// thumbnail must be an http(s) address, and a format is listed only with a safe id and extension and without
    /// DRM. A codec of "none" means the format lacks that kind of stream; an unreported codec may be present.
    /// </summary>
    private static OnlineMediaInfo ParseInfo(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
        var formats = new List<OnlineMediaFormat>();
        if (root.TryGetProperty("formats", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var id = Text(item, "format_id");
                var ext = Text(item, "ext");
                if (!SafeFormatId(id) || !SafeMediaExtension(ext) || True(item, "has_drm") || formats.Any(format => format.FormatId == id)) continue;
                formats.Add(new OnlineMediaFormat(id!, ext!.ToLowerInvariant(),
                    PositiveInteger(item, "width", 100_000), PositiveInteger(item, "height", 100_000), PositiveNumber(item, "fps", 1000),
                    Text(item, "vcodec") != "none", Text(item, "acodec") != "none",
                    PositiveInteger64(item, "filesize", long.MaxValue) ?? PositiveInteger64(item, "filesize_approx", long.MaxValue)));
            }
        return new OnlineMediaInfo(
            Bounded(Text(root, "title"), 300) ?? "online-media",
            Bounded(Text(root, "uploader"), 200) ?? "",
            PositiveNumber(root, "duration", 31_536_000),
            SafeWebUrl(Text(root, "thumbnail")) ?? "",
            formats.AsReadOnly());
    }
}
