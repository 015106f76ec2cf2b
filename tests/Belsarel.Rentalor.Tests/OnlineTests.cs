/*
 * Runs rentalor's online-media verbs against media served by a local python http.server, so yt-dlp
 * and ffmpeg work on real HTTP URLs. OnlineServer is shared through xUnit's class fixture. Its
 * constructor writes every file with ffmpeg and fixed text before it starts the server and reads
 * back the port the server chose. Each test builds its URLs with Url. Success tests check the
 * output file, the JSON printed on stdout or probe lines from MediaFiles.Probe. Refusal tests
 * check exit code 1 and a message on stderr, and job refusals also check that the output folder
 * stays empty.
 */
using System.Diagnostics;
using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.OnlineMedia;

namespace Belsarel.Rentalor.Tests;

/// <summary>
/// Media made with ffmpeg and served by python's http.server on 127.0.0.1: a page with one muxed 240p format, a DASH
/// manifest with separate video (v240) and audio (a128) tracks, one whose audio is 2 s shorter, and a page yt-dlp reads as
/// a playlist.
/// </summary>
public sealed class OnlineServer : IDisposable
{
    /// <summary>
    /// Holds every generated file. The server uses it as its root and Dispose deletes it.
    /// </summary>
    private readonly string dir = Rentalor.Folder();
    private readonly Process server;
    /// <summary>
    /// The server is started with port 0, so this is whatever free port it took, parsed from its
    /// first stdout line.
    /// </summary>
    private readonly int port;
    /// <summary>
    /// Appends the name unchanged, so subpaths, query strings and fragments in the name reach
    /// rentalor as written; the refusal tests rely on that.
    /// </summary>
    public string Url(string name) => $"http://127.0.0.1:{port}/{name}";

    public OnlineServer()
    {
        // A 4-second and a 2-second tone. The short one is used only by d.mpd, whose audio
        // therefore ends 2 s before its 4-second video.
        Make("-f lavfi -i sine=frequency=440:duration=4 -c:a aac -movflags +faststart audio.m4a");
        Make("-f lavfi -i sine=frequency=440:duration=2 -c:a aac -movflags +faststart short.m4a");
        Make("-f lavfi -i testsrc=size=320x240:rate=25:duration=4 -c:v libx264 -pix_fmt yuv420p -movflags +faststart video.mp4");
        // Muxes the two earlier outputs without re-encoding, so it must run after both of them.
        // page.html points at the result.
        Make("-i video.mp4 -i audio.m4a -c copy -movflags +faststart both.mp4");
        // Both manifests share the video track and differ only in the audio file. The BaseURL
        // names are relative, so the tracks resolve against the manifest's own URL on the same
        // server.
        foreach (var (name, audio) in new[] { ("m.mpd", "audio.m4a"), ("d.mpd", "short.m4a") })
            File.WriteAllText(Path.Combine(dir, name), $"""
                <?xml version="1.0"?><MPD xmlns="urn:mpeg:dash:schema:mpd:2011" type="static" mediaPresentationDuration="PT4S" profiles="urn:mpeg:dash:profile:isoff-on-demand:2011"><Period>
                <AdaptationSet mimeType="video/mp4"><Representation id="v240" bandwidth="40000" codecs="avc1.64000d" width="320" height="240"><BaseURL>video.mp4</BaseURL></Representation></AdaptationSet>
                <AdaptationSet mimeType="audio/mp4"><Representation id="a128" bandwidth="128000" codecs="mp4a.40.2" audioSamplingRate="44100"><BaseURL>{audio}</BaseURL></Representation></AdaptationSet>
                </Period></MPD>
                """);
        // The single source is the muxed file, and its label 240p matches the format id that the
        // Clip options and the download test expect.
        File.WriteAllText(Path.Combine(dir, "page.html"), """<html><body><video><source src="both.mp4" type='video/mp4; codecs="avc1.42E01E, mp4a.40.2"' label="240p"></video></body></html>""");
        // Unlike page.html, this page has two video elements and no label.
        File.WriteAllText(Path.Combine(dir, "two.html"), """<html><body><video src="video.mp4"></video><video src="both.mp4"></video></body></html>""");
        // Port 0 lets the operating system pick a free port, and -u keeps python's output
        // unbuffered, so the banner line arrives at once.
        var info = new ProcessStartInfo("python3", ["-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", dir]) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Splitting the banner on spaces puts the number at index 5: Serving, HTTP, on, the
        // address, port, then the port. The read blocks until that line is printed.
        server = Process.Start(info)!;
        // "Serving HTTP on 127.0.0.1 port 41234 (http://127.0.0.1:41234/) ..."
        port = int.Parse(server.StandardOutput.ReadLine()!.Split(' ')[5]);
        // Drains stderr, where http.server logs each request, so that pipe cannot fill up and
        // stall the server while tests run.
        server.BeginErrorReadLine();
    }

    /// <summary>
    /// Runs ffmpeg in dir with error-only logging, no stdin and overwriting allowed. The arguments
    /// are split on single spaces, so no argument may contain one.
    /// </summary>
    private void Make(string arguments)
    {
        var info = new ProcessStartInfo("ffmpeg") { WorkingDirectory = dir, RedirectStandardError = true };
        foreach (string argument in new[] { "-v", "error", "-nostdin", "-y" }.Concat(arguments.Split(' '))) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // All of stderr is read before WaitForExit, so a full pipe cannot block ffmpeg. A nonzero
        // exit then fails the fixture with ffmpeg's own message.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>
    /// Kills the server before deleting dir recursively, because the files are served until then.
    /// </summary>
    public void Dispose() { server.Kill(); server.Dispose(); Directory.Delete(dir, true); }
}

/// <summary>
/// Every test in the class shares the one OnlineServer. Tests that write files take their own
/// folder from Rentalor.Folder.
/// </summary>
public class OnlineTests(OnlineServer web) : IClassFixture<OnlineServer>
{
    /// <summary>
    /// Audio-job options: the a128 track from the manifest, converted to mp3 at 128 kbps. The
    /// refusal cases reuse this shape with one field changed or dropped.
    /// </summary>
    private const string Audio = """{"formatId":"a128","sourceExtension":"m4a","extension":"mp3","audioOnly":true,"audioBitrateKbps":128}""";
    /// <summary>
    /// Clip-job options: seconds 1 to 3 of the 240p muxed format, so the expected output lasts
    /// about 2 s. Bitrates are given for both streams.
    /// </summary>
    private const string Clip = """{"formatId":"240p","sourceExtension":"mp4","extension":"mp4","requireVideoAndAudio":true,"clipStartSeconds":1,"clipEndSeconds":3,"videoBitrateKbps":500,"audioBitrateKbps":96}""";

    private static JsonElement Json(string output) => JsonDocument.Parse(output).RootElement;

    /// <summary>Runs rentalor with the given variables changed (an empty value removes the variable).</summary>
    private static (int Code, string Output, string Error) RunWith(Dictionary<string, string> environment, params string[] args)
    {
        // Starts the rentalor executable beside the test assembly directly, so that its
        // environment can be changed before launch.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "rentalor"), args) { RedirectStandardOutput = true, RedirectStandardError = true };
        // An empty value deletes the variable rather than setting it to empty, so a test can hide
        // a configured tool path entirely.
        foreach (var (name, value) in environment) if (value.Length == 0) info.Environment.Remove(name); else info.Environment[name] = value;
        // TryAdd keeps a yt-dlp path that the caller already set, as MissingEngine_IsRefused does,
        // and otherwise supplies the default engine location.
        info.Environment.TryAdd("BELSAREL_YTDLP_PATH", "/opt/rentalor-engines/yt-dlp/yt-dlp.exe");
        using var process = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read to its end, so neither pipe can fill
        // and block the child. The error text is collected only after exit.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void AudioConvert_DownloadsTheAudioTrackAndConverts()
    {
        string output = Path.Combine(Rentalor.Folder(), "a.mp3");
        // Takes the audio-only a128 track out of the DASH manifest.
        var run = Rentalor.Run(null, "online.audio_convert", output, web.Url("m.mpd"), "--options", Audio);
        Assert.True(run.Code == 0, run.Error);
        Assert.True(new FileInfo(output).Length > 0);
        // The last thing the job writes on stderr is expected to be a 100% progress report.
        Assert.EndsWith("100%", run.Error.Trim());
        // Only the mp3 may remain in the folder, so no intermediate download or partial file may
        // be left behind.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(output)!));
    }

    [Fact]
    public void Clip_CutsTheRangeFromAMuxedFormat()
    {
        string output = Path.Combine(Rentalor.Folder(), "c.mp4");
        var run = Rentalor.Run(null, "online.clip", output, web.Url("page.html"), "--options", Clip);
        Assert.True(run.Code == 0, run.Error);
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(output)!));
        // The options ask for 1 s to 3 s of the 4-second source, so the result must last 2 s
        // within 0.1 s either way.
        Assert.InRange(MediaFiles.Duration(output), 1.9, 2.1);
    }

    [Theory]
    [InlineData("Mp4")]
    [InlineData("Mkv")]
    public void Compose_CopiesTheTwoTracksIntoTheContainer(string container)
    {
        // The extension is the container name in lower case, e.g. Mkv gives c.mkv. This keeps it
        // consistent with the container, which a refusal case checks.
        string output = Path.Combine(Rentalor.Folder(), "c." + container.ToLowerInvariant());
        string url = web.Url("m.mpd");
        // Both URLs name the same manifest, and the two format ids pick its separate video and
        // audio tracks.
        var run = Rentalor.Run(null, "online-compose", output, $$"""{"videoUrl":"{{url}}","videoFormatId":"v240","audioUrl":"{{url}}","audioFormatId":"a128","container":"{{container}}"}""");
        Assert.True(run.Code == 0, run.Error);
        // Joins the two reported codecs so that one assertion checks both.
        Assert.Equal("h264/aac", $"{Json(run.Output).GetProperty("videoCodec")}/{Json(run.Output).GetProperty("audioCodec")}");
        // The aac stream must actually be in the written file, not just reported in the JSON.
        Assert.Contains(MediaFiles.Probe(output), line => line == "codec_name=aac");
    }

    [Fact]
    public void Inspect_ListsTheSeparateTracks()
    {
        var run = Rentalor.Run(null, "online-inspect", web.Url("m.mpd"));
        Assert.True(run.Code == 0, run.Error);
        // Keys the formats by id. A duplicate id would make ToDictionary throw and fail the test.
        var formats = Json(run.Output).GetProperty("formats").EnumerateArray().ToDictionary(f => f.GetProperty("id").GetString()!);
        Assert.True(formats["v240"].GetProperty("videoOnly").GetBoolean());
        Assert.True(formats["a128"].GetProperty("audioOnly").GetBoolean());
    }

    [Fact]
    public void Download_SavesTheFormatThatCarriesBothStreams()
    {
        string output = Path.Combine(Rentalor.Folder(), "b.mp4");
        // The page's single source is muxed, so asking for video and audio together must select
        // the 240p format.
        var run = Rentalor.Run(null, "online-download", web.Url("page.html"), output, """{"requireVideoAndAudio":true}""");
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal("240p", Json(run.Output).GetProperty("format").GetProperty("id").GetString());
        // The byte count reported on stdout must equal the size of the file on disk.
        Assert.Equal(new FileInfo(output).Length, Json(run.Output).GetProperty("bytes").GetInt64());
    }

    [Fact]
    public void MediaService_InspectReadsTheFormats()
    {
        var run = Rentalor.Run(null, "online-media-inspect", web.Url("m.mpd"));
        Assert.True(run.Code == 0, run.Error);
        // The media service reports formatId and hasAudio, a different shape from online-inspect's
        // id and videoOnly fields.
        Assert.Contains(Json(run.Output).GetProperty("formats").EnumerateArray(), f => f.GetProperty("formatId").GetString() == "v240" && !f.GetProperty("hasAudio").GetBoolean());
    }

    [Fact]
    public void MediaService_DownloadMergesTheBestAudioIntoAVideoOnlyFormat()
    {
        string folder = Rentalor.Folder();
        // The arguments are URL, output folder, base name and options. v240 has no audio of its
        // own, yet the output is expected to carry aac.
        var run = Rentalor.Run(null, "online-media-download", web.Url("m.mpd"), folder, "vm", """{"selectedFormatId":"v240"}""");
        Assert.True(run.Code == 0, run.Error);
        // Stdout is a JSON string holding the full output path, with .mp4 added to the base name.
        Assert.Equal(Path.Combine(folder, "vm.mp4"), JsonSerializer.Deserialize<string>(run.Output));
        Assert.Contains(MediaFiles.Probe(Path.Combine(folder, "vm.mp4")), line => line == "codec_name=aac");
    }

    [Fact]
    public void MediaService_DownloadsWithoutFfmpegWhenMetadataWouldNeedIt()
    {
        string folder = Rentalor.Folder();
        // Removes the ffmpeg path variable and points PATH at a missing folder, while the yt-dlp
        // path still comes from RunWith's default. No options are passed.
        var run = RunWith(new() { ["BELSAREL_FFMPEG_PATH"] = "", ["PATH"] = "/nonexistent" }, "online-media-download", web.Url("page.html"), folder, "p");
        Assert.True(run.Code == 0, run.Error);
        // The muxed format from page.html is still expected to be saved as p.mp4 with ffmpeg
        // unreachable.
        Assert.True(File.Exists(Path.Combine(folder, "p.mp4")));
    }

    [Theory]
    [InlineData("online-inspect", "playlist/m.mpd", "Lejátszási listák nem támogatottak")]
    [InlineData("online-inspect", "m.mpd?a=1&LIST=x", "Lejátszási listák nem támogatottak")]
    [InlineData("online-inspect", "m.mpd#t", "bejelentkezési adatok nélkül")]
    [InlineData("online-inspect", "two.html", "lejátszási lista nem támogatott")]
    [InlineData("online-media-inspect", "m.mpd", "bejelentkezési adatok nélkül")]
    public void Urls_PlaylistsCredentialsAndFragmentsAreRefused(string verb, string name, string message)
    {
        string url = web.Url(name);
        // Only the media-service case gains user info in the URL. The other cases carry their
        // playlist marker, query or fragment in the file name.
        if (verb == "online-media-inspect") url = url.Replace("http://", "http://user:secret@");
        var run = Rentalor.Run(null, verb, url);
        // Every refusal in this class is expected as exit code 1 with the message on stderr.
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
    }

    [Theory]
    [InlineData("online-inspect", "A yt-dlp nem található vagy nem nyitható meg")]
    [InlineData("online-media-inspect", "A yt-dlp nem található. Add meg")]
    public void MissingEngine_IsRefused(string verb, string message)
    {
        // Both the configured engine path and PATH point to places that do not exist.
        var run = RunWith(new() { ["BELSAREL_YTDLP_PATH"] = "/nonexistent/yt-dlp.exe", ["PATH"] = "/nonexistent" }, verb, web.Url("m.mpd"));
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
    }

    [Theory]
    [InlineData("m.mpd", "v240", "a128", "Mp4", ".mp4", 200, "nem szerepel egyértelműen")]
    [InlineData("m.mpd", "a128", "v240", "Mkv", ".mkv", 1080, "nem szerepel egyértelműen")]
    [InlineData("m.mpd", "v240", "a128", "Webm", ".webm", 1080, "nem támogatja ezt a kodekpárt")]
    [InlineData("d.mpd", "v240", "a128", "Mkv", ".mkv", 1080, "negyed másodperccel eltér")]
    [InlineData("m.mpd", "v240", "a128", "Mp4", ".mkv", 1080, "a választott konténer kiterjesztésével")]
    public void Compose_RefusesTracksThatDoNotFit(string manifest, string video, string audio, string container, string extension, int height, string message)
    {
        // Cases: a maximumHeight of 200 under the 240-line video, the video and audio ids swapped,
        // a Webm container for the h264/aac pair, d.mpd whose audio is 2 s short, and an .mkv file
        // named for an Mp4 container.
        string folder = Rentalor.Folder(), url = web.Url(manifest);
        var run = Rentalor.Run(null, "online-compose", Path.Combine(folder, "c" + extension),
            $$"""{"videoUrl":"{{url}}","videoFormatId":"{{video}}","audioUrl":"{{url}}","audioFormatId":"{{audio}}","container":"{{container}}","maximumHeight":{{height}}}""");
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        // A refused compose must leave the folder empty, with no partial output.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Theory]
    [InlineData("online.audio_convert", "m.mpd", "a.mp3", """{"formatId":"a128","sourceExtension":"m4a","extension":"mp3","audioOnly":true}""", "hangkonverziós beállítások szükségesek")]
    [InlineData("online.audio_convert", "m.mpd", "a.mp3", """{"formatId":"v240","sourceExtension":"mp4","extension":"mp3","audioOnly":true,"audioBitrateKbps":128}""", "már nem érhető el")]
    [InlineData("online.audio_convert", "m.mpd", "missing/a.mp3", Audio, "A kimeneti mappa nem létezik")]
    [InlineData("online.clip", "page.html", "c.mp4", """{"formatId":"240p","sourceExtension":"mp4","extension":"mp4","audioOnly":true,"clipStartSeconds":1,"clipEndSeconds":3,"videoBitrateKbps":500,"audioBitrateKbps":96}""", "részletbeállítások szükségesek")]
    [InlineData("online.clip", "page.html", "c.mp4", """{"formatId":"240p","sourceExtension":"mp4","extension":"mp4","requireVideoAndAudio":true,"clipStartSeconds":3,"clipEndSeconds":3,"videoBitrateKbps":500,"audioBitrateKbps":96}""", "részlethatár")]
    [InlineData("online.clip", "page.html", "c.avi", """{"formatId":"240p","sourceExtension":"mp4","extension":"avi","requireVideoAndAudio":true,"clipStartSeconds":1,"clipEndSeconds":3,"videoBitrateKbps":500,"audioBitrateKbps":96}""", "WebM kimenetet válassz")]
    [InlineData("online.clip", "page.html", "c.mp4", """{"formatId":"240p","sourceExtension":"mp4","extension":"mp4","requireVideoAndAudio":true,"clipStartSeconds":3,"clipEndSeconds":9,"videoBitrateKbps":500,"audioBitrateKbps":96}""", "a média időtartamán belül")]
    public void Jobs_RefuseOptionsFormatsAndOutputsThatDoNotFit(string tool, string name, string output, string options, string message)
    {
        // Cases: no audio bitrate, the video track v240 requested as audio, an output in a missing
        // subfolder, audioOnly set on a clip, a zero-length 3-to-3 clip, an avi output, and an end
        // at 9 s on 4-second media.
        string folder = Rentalor.Folder();
        var run = Rentalor.Run(null, tool, Path.Combine(folder, output), web.Url(name), "--options", options);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Theory]
    [InlineData("""{"title":"t","formats":[{"format_id":"a","ext":"m4a","protocol":"https","vcodec":"none","acodec":"mp4a"},{"format_id":"v","ext":"mp4","protocol":"https","vcodec":"avc1","acodec":"none"},{"format_id":"b","ext":"webm","protocol":"http","vcodec":"vp9","acodec":"opus"},{"format_id":"hls","ext":"mp4","protocol":"m3u8_native","vcodec":"avc1","acodec":"aac"},{"format_id":"big","ext":"mp4","protocol":"https","filesize":2000000000},{"format_id":"a b","ext":"mp4","protocol":"https"},{"format_id":"x","ext":"mkv","protocol":"https"},{"format_id":"drm","ext":"mp4","protocol":"https","has_drm":true}]}""", "a:audio v:video b:both")]
    [InlineData("""{"title":"t","ext":"mp3","format_id":"0","protocol":"http"}""", "0:audio")]
    [InlineData("""{"_type":"playlist","entries":[]}""", null)]
    [InlineData("""{"is_live":true,"formats":[]}""", null)]
    [InlineData("""{"formats":[{"format_id":"hls","ext":"mp4","protocol":"m3u8"}]}""", null)]
    public void ParseMetadata_KeepsOnlyDirectSafeFormats(string json, string? expected)
    {
        // A null expectation means ParseMetadata must throw UserOperationException. This covers a
        // playlist, a live stream, and a list whose only format uses m3u8.
        if (expected is null) { Assert.Throws<UserOperationException>(() => YtDlpEngine.ParseMetadata(json)); return; }
        // Labels each kept format. "?" marks one that is neither audio-only, nor video-only, nor
        // known to have audio.
        string Kind(OnlineFormat f) => f.AudioOnly ? "audio" : f.VideoOnly ? "video" : f.HasAudio == true ? "both" : "?";
        // In the first case only a, v and b of the eight formats are expected to remain. Each
        // other format differs by an HLS protocol, a 2 GB filesize, a space in its id, an mkv
        // extension or a DRM flag. The second case has no formats list, and its top-level mp3
        // entry is expected as one audio format with id 0.
        Assert.Equal(expected, string.Join(' ', YtDlpEngine.ParseMetadata(json).Formats.Select(f => f.Id + ":" + Kind(f))));
    }
}
