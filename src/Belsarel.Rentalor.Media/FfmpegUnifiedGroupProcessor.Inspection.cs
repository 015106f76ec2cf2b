using System.Globalization;
using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Media;

public sealed partial class FfmpegUnifiedGroupProcessor
{
    /// <summary>
    /// Reads a source, segment or result through ffprobe, with the same forced demuxer and file-only
    /// protocol as the encodes, and sums it up: its length, stream counts, the first video stream's
    /// size and frame rate, the first audio stream's rate and channels, the container and its brand.
    /// </summary>
    private async Task<Info> Inspect(string path, CancellationToken token)
    {
        var args = new List<string> { "-hide_banner", "-v", "error" };
        AddInput(args, path);
        args.AddRange(["-show_entries", "format=duration,format_name:format_tags=major_brand:stream=codec_type,codec_name,width,height,avg_frame_rate,r_frame_rate,sample_rate,channels", "-of", "json"]);
        var result = await runner.RunAsync(new ProcessRequest(probe, args, TimeSpan.FromMinutes(1), null, 131_072), token).ConfigureAwait(false);
        // Truncated output would be incomplete JSON, so it is treated as a failed probe.
        if (result.ExitCode != 0 || result.StandardOutputTruncated) throw new UserOperationException("A médiafájl adatai nem olvashatók vagy a fájl sérült: " + Path.GetFileName(path));
        using var document = JsonDocument.Parse(result.StandardOutput);
        int videos = 0, audios = 0, width = 0, height = 0, sampleRate = 0, channels = 0;
        string fps = "", videoCodec = "", audioCodec = "";
        foreach (var stream in document.RootElement.GetProperty("streams").EnumerateArray())
        {
            var type = Field(stream, "codec_type");
            if (type == "video" && videos++ == 0)
            {
                width = Whole(stream, "width"); height = Whole(stream, "height"); videoCodec = Field(stream, "codec_name");
                // The average rate is the one the viewer sees; a stream that does not report it falls back to the base rate.
                fps = Rational(Field(stream, "avg_frame_rate")) > 0 ? Field(stream, "avg_frame_rate") : Field(stream, "r_frame_rate");
                if (width < 1 || height < 1 || !(Rational(fps) is > 0 and <= 1000)) throw new UserOperationException("A videó képmérete vagy képkockasebessége nem olvasható: " + Path.GetFileName(path));
            }
            else if (type == "audio" && audios++ == 0)
            {
                sampleRate = Whole(stream, "sample_rate"); channels = Whole(stream, "channels"); audioCodec = Field(stream, "codec_name");
            }
        }
        var format = document.RootElement.GetProperty("format");
        if (!double.TryParse(Field(format, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) || !double.IsFinite(duration) || duration <= 0 || duration > 86_400)
            throw new UserOperationException("A média időtartama nem olvasható, vagy meghaladja a 24 órát: " + Path.GetFileName(path));
        var brand = format.TryGetProperty("tags", out var tags) ? Field(tags, "major_brand") : "";
        return new Info(duration, videos, audios, width, height, fps, Rational(fps), sampleRate, channels, videoCodec, audioCodec, Field(format, "format_name"), brand);
    }

    /// <summary>A string or number field as text; missing or other kinds give an empty string.</summary>
    private static string Field(JsonElement owner, string property) =>
        !owner.TryGetProperty(property, out var value) ? "" : value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };

    private static int Whole(JsonElement owner, string property) =>
        int.TryParse(Field(owner, property), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
