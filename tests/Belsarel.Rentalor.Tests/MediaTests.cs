/*
 * Runs the media tools end to end through Rentalor.Run on small files that the MediaFiles fixture
 * makes once with ffmpeg, and checks each result with ffprobe. MediaFiles is shared by the class
 * through IClassFixture, so all its encodes finish before the first test and tests only read its
 * files afterwards. Successful jobs go through Tool and Produced, which also require the output
 * folder to hold nothing but the result. Refusals go through Refused, which requires exit code 1,
 * a message fragment and, when an output is given, an empty folder. The online media service gets
 * a canned process result in place of a real run.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
using Belsarel.Rentalor.Media;

namespace Belsarel.Rentalor.Tests;

/// <summary>Test media made once with ffmpeg's lavfi sources: 3 s video with sound, silent video, a tone, and a tone between silences.</summary>
public sealed class MediaFiles
{
    public string Dir { get; } = Rentalor.Folder();
    public string Path(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>
    /// The files must exist before any test runs, so a failing ffmpeg call here fails the fixture
    /// and every test that uses it.
    /// </summary>
    public MediaFiles()
    {
        // Three seconds of 320x240 test pattern at 25 fps with a stereo 440 Hz AAC track; -t 3
        // caps the output and -shortest keeps the endless sine from outlasting the video.
        Make("-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 -t 3 -c:v libx264 -pix_fmt yuv420p -c:a aac -ac 2 -shortest v.mp4");
        // Eight seconds of video with no audio stream: long enough for the GIF span that starts at
        // 5 s, and used where a missing sound track must be refused.
        Make("-f lavfi -i testsrc=size=320x240:rate=25 -t 8 -c:v libx264 -pix_fmt yuv420p silent.mp4");
        // A 4 s stereo tone; a.mp3 is encoded from it, so both carry the same signal.
        Make("-f lavfi -i sine=frequency=440:sample_rate=44100:duration=4 -ac 2 a.wav");
        Make("-i a.wav a.mp3");
        // An 8 kHz mono tone, used where a 64 kbit/s AAC request must be refused.
        Make("-f lavfi -i sine=frequency=440:sample_rate=8000:duration=2 -ac 1 m8.wav");
        // One lavfi graph joins 1 s of silence, 2 s of tone and 1 s of silence with concat, so
        // trimming both silent edges should leave about 2 s. The graph holds no spaces because
        // Make splits its arguments on spaces.
        Make("-f lavfi -i anullsrc=r=44100:cl=stereo:d=1[s1];sine=frequency=440:sample_rate=44100:duration=2,aformat=channel_layouts=stereo[t];anullsrc=r=44100:cl=stereo:d=1[s2];[s1][t][s2]concat=n=3:v=0:a=1 sil.wav");
        // The same bytes as v.mp4 under an extension the tools should not accept, so only the name
        // decides the refusal.
        File.Copy(Path("v.mp4"), Path("v.xyz"));
    }

    private void Make(string arguments)
    {
        var info = new ProcessStartInfo("ffmpeg") { WorkingDirectory = Dir, RedirectStandardError = true };
        // Splitting on single spaces means no argument may contain a space; each piece becomes its
        // own ArgumentList entry and is not shell-parsed. Relative names land in Dir, the working
        // directory.
        foreach (string argument in new[] { "-v", "error", "-nostdin", "-y" }.Concat(arguments.Split(' '))) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Standard error is drained before WaitForExit, so a long error output cannot fill the
        // pipe and leave both processes waiting; the text becomes the assertion message.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>ffprobe's view of a file: "key=value" lines of the format and every stream.</summary>
    public static string[] Probe(string file)
    {
        var info = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true };
        // default=nw=1 drops the section wrappers and prints plain key=value lines, one per field
        // per stream, so a file with two streams gives two codec_name lines.
        foreach (string argument in new[] { "-v", "error", "-show_entries", "format=format_name,duration:stream=codec_name,width,height,r_frame_rate,sample_rate,channels,nb_frames", "-of", "default=nw=1", file })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // Trimming removes any carriage return, so callers can match whole lines such as
        // "width=160" with Assert.Contains.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static double Duration(string file) =>
        double.Parse(Probe(file).First(line => line.StartsWith("duration=", StringComparison.Ordinal))[9..], CultureInfo.InvariantCulture);
}

public class MediaTests(MediaFiles media) : IClassFixture<MediaFiles>
{
    /// <summary>
    /// Builds the argument list in the order id, output path, the fixture paths of the inputs, then
    /// "--options" and the JSON. Returns the output path together with the exit code and the
    /// captured streams.
    /// </summary>
    private (string Out, (int Code, string Output, string Error) Run) Tool(string id, string output, string options, params string[] inputs)
    {
        // A new folder for each call lets Produced and Refused judge everything in that folder as
        // this job's doing.
        string path = Path.Combine(Rentalor.Folder(), output);
        return (path, Rentalor.Run(null, [id, path, .. inputs.Select(media.Path), "--options", options]));
    }

    /// <summary>
    /// expected is a space-separated list of exact ffprobe lines that must all appear. A duration
    /// of 0 skips the length check; otherwise the result must fall within 0.1 s, so 1.5 accepts 1.4
    /// to 1.6.
    /// </summary>
    private static void Produced(string path, (int Code, string Output, string Error) run, string expected, double duration = 0)
    {
        Assert.True(run.Code == 0, run.Error);
        string[] probe = MediaFiles.Probe(path);
        foreach (string fact in expected.Split(' ')) Assert.Contains(fact, probe);
        if (duration > 0) Assert.InRange(MediaFiles.Duration(path), duration - 0.1, duration + 0.1);
        // Only the result is left: no private work folder next to it.
        Assert.Equal([Path.GetFileName(path)], Directory.GetFileSystemEntries(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
    }

    private static void Refused((int Code, string Output, string Error) run, string message, string? output = null)
    {
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        // With an output path given, its folder must be empty: neither a partial result nor work
        // files may survive a refusal.
        if (output is not null) Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(output)!));
    }

    /// <summary>
    /// Worked cases: fitting 320x240 into 161x161 keeps 4:3 and is expected as the even 160x120;
    /// rotating by 90 swaps to 240x320; trimming the 4 s mp3 from 1 s for 2 s gives 2 s; sil.wav
    /// loses both 1 s silences and keeps 2 s.
    /// </summary>
    [Theory]
    [InlineData("video.convert", "v.mp4", "o.webm", """{"format":"Webm"}""", "codec_name=vp9 codec_name=opus width=320", 0)]
    [InlineData("video.compress", "v.mp4", "o.mp4", """{"format":"Mp4","videoBitrateKbps":100,"audioBitrateKbps":32}""", "codec_name=h264 codec_name=aac", 0)]
    [InlineData("video.trim", "v.mp4", "o.mkv", """{"format":"Mkv","startSeconds":0.5,"durationSeconds":1.5}""", "codec_name=h264 format_name=matroska,webm", 1.5)]
    [InlineData("video.remove_audio", "v.mp4", "o.mov", """{"format":"Mov"}""", "codec_name=h264", 3)]
    [InlineData("video.resize", "v.mp4", "o.mp4", """{"format":"Mp4","maxWidth":161,"maxHeight":161}""", "width=160 height=120", 0)]
    [InlineData("video.fps", "v.mp4", "o.mp4", """{"format":"Mp4","fps":10}""", "r_frame_rate=10/1", 0)]
    [InlineData("video.rotate", "v.mp4", "o.mp4", """{"format":"Mp4","rotation":90}""", "width=240 height=320", 0)]
    [InlineData("audio.convert", "a.wav", "o.aac", """{"format":"Aac"}""", "format_name=aac codec_name=aac", 4)]
    [InlineData("audio.extract", "v.mp4", "o.m4a", """{"format":"M4a"}""", "codec_name=aac sample_rate=44100", 3)]
    [InlineData("audio.trim", "a.mp3", "o.opus", """{"format":"Opus","startSeconds":1,"durationSeconds":2}""", "codec_name=opus", 2)]
    [InlineData("audio.compress", "a.wav", "o.ogg", """{"format":"Ogg","audioBitrateKbps":64}""", "codec_name=vorbis", 4)]
    [InlineData("audio.fade", "a.wav", "o.wav", """{"format":"Wav","fadeInSeconds":1,"fadeOutSeconds":1}""", "codec_name=pcm_s16le", 4)]
    [InlineData("audio.normalize", "a.wav", "o.mp3", """{"format":"Mp3","targetLufs":-16}""", "codec_name=mp3 sample_rate=48000", 0)]
    [InlineData("audio.trim_silence", "sil.wav", "o.wav", """{"format":"Wav","trimLeadingSilence":true,"trimTrailingSilence":true}""", "codec_name=pcm_s16le", 2)]
    [InlineData("audio.channels", "a.wav", "o.mp3", """{"format":"Mp3","audioChannels":1}""", "channels=1", 0)]
    [InlineData("audio.sample_rate", "a.mp3", "o.wav", """{"format":"Wav","sampleRate":22050}""", "sample_rate=22050", 0)]
    public void FfmpegJobMakesTheRequestedMedia(string id, string input, string output, string options, string expected, double duration)
    {
        var (path, run) = Tool(id, output, options, input);
        Produced(path, run, expected, duration);
    }

    [Fact]
    public void VolumeScalesTheSignal()
    {
        // Halving the volume of the 4 s tone must keep the WAV codec and the length.
        var (path, run) = Tool("audio.volume", "half.wav", """{"format":"Wav","volumePercent":50}""", "a.wav");
        Produced(path, run, "codec_name=pcm_s16le", 4);
        // 16-bit little-endian samples follow the "data" chunk header.
        static double Peak(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            // Finds the first ASCII "data" tag, skips it and its 4-byte size, and reads the rest
            // as 16-bit pairs. Widening to int before Math.Abs keeps -32768 from overflowing.
            return bytes[(System.Text.Encoding.ASCII.GetString(bytes).IndexOf("data", StringComparison.Ordinal) + 8)..].Chunk(2).Max(pair => Math.Abs((int)BitConverter.ToInt16(pair)));
        }
        // The result's peak divided by the source's peak must fall within 0.49–0.51, so 50 percent
        // is expected to scale the amplitude linearly.
        Assert.InRange(Peak(path) / Peak(media.Path("a.wav")), 0.49, 0.51);
    }

    [Fact]
    public void FrameIsAPngWithinTheLimits()
    {
        // A frame taken at 1.2 s and fitted inside 160x160 keeps 4:3 as 160x120; a still image has
        // no length to check.
        var (path, run) = Tool("video.frame", "f.png", """{"startSeconds":1.2,"maxWidth":160,"maxHeight":160}""", "v.mp4");
        Produced(path, run, "codec_name=png width=160 height=120");
    }

    [Fact]
    public void GifHasTheFramesTheFpsFilterRoundsTo()
    {
        // 1.3 s at 7 fps is 9.1 frames: ffmpeg makes 9, which must be accepted.
        var (path, run) = Tool("video.gif", "g.gif", """{"startSeconds":5,"durationSeconds":1.3,"fps":7,"maxWidth":160,"maxHeight":160}""", "silent.mp4");
        // The span from 5 s to 6.3 s fits inside the 8 s silent.mp4, and the 320x240 frames are
        // fitted into 160x160 as 160x120.
        Produced(path, run, "codec_name=gif width=160 height=120 nb_frames=9");
    }

    [Fact]
    public void ReplaceAudioTakesAnMp3Soundtrack()
    {
        // The MP3 replaces the AAC track of v.mp4; the expected 3 s is the video's length, not the
        // 4 s of the MP3.
        var (path, run) = Tool("video.replace_audio", "r.webm", """{"format":"Webm","videoBitrateKbps":500}""", "v.mp4", "a.mp3");
        Produced(path, run, "codec_name=vp9 codec_name=opus sample_rate=48000 channels=2", 3);
    }

    [Theory]
    [InlineData("video.join", "Mp4", "v.mp4", "silent.mp4")]
    public void JoinIsRegisteredBehindItsWindowsGuard(string id, string format, string first, string second)
    {
        // The $$ raw string keeps single braces as literal JSON, and {{format}} inserts the format
        // name.
        var (path, run) = Tool(id, "j." + format.ToLowerInvariant(), $$"""{"format":"{{format}}"}""", first, second);
        Refused(run, "Windows szükséges", path);
    }

    [Fact]
    public void InspectReportsStreamsAndTheLengthOfAnMp3()
    {
        var run = Rentalor.Run(null, "media-inspect", media.Path("a.mp3"));
        Assert.True(run.Code == 0, run.Error);
        using var result = JsonDocument.Parse(run.Output);
        // The MP3 made from a 4 s tone may report slightly more than 4 s, so the range 4–4.1 is
        // accepted.
        Assert.InRange(result.RootElement.GetProperty("durationSeconds").GetDouble(), 4, 4.1);
        Assert.Equal(44100, result.RootElement.GetProperty("streams")[0].GetProperty("sampleRate").GetInt32());
        Assert.False(result.RootElement.GetProperty("hasVideo").GetBoolean());
    }

    [Theory]
    [InlineData("media-preview-audio", "a.mp3", "0.5 2", "codec_name=aac sample_rate=48000", 1.5)]
    [InlineData("media-preview", "v.mp4", "0.5 2.5 false 640 360 10", "codec_name=h264 r_frame_rate=10/1 codec_name=aac", 2)]
    public void PreviewCoversTheChosenSpan(string verb, string input, string span, string expected, double duration)
    {
        // The span values follow the path as separate arguments; the expected lengths show the
        // first two are start and end, so 0.5 to 2.5 gives 2 s and 0.5 to 2 gives 1.5 s.
        var run = Rentalor.Run(null, [verb, media.Path(input), .. span.Split(' ')]);
        Assert.True(run.Code == 0, run.Error);
        string file = JsonDocument.Parse(run.Output).RootElement.GetProperty("filePath").GetString()!;
        // The finally block removes the preview's whole directory, which comes from the reported
        // filePath, even when a probe assertion fails.
        try
        {
            string[] probe = MediaFiles.Probe(file);
            foreach (string fact in expected.Split(' ')) Assert.Contains(fact, probe);
            Assert.InRange(MediaFiles.Duration(file), duration - 0.2, duration + 0.2);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }

    /// <summary>
    /// Each case breaks one option rule. Trimming 2 s from the 2 s point needs 4 s of a 3 s video,
    /// and a frame at 5 s lies past the video's end.
    /// </summary>
    [Theory]
    [InlineData("video.fps", """{"format":"Mp4","fps":121}""", "1–120")]
    [InlineData("video.resize", """{"format":"Mp4","maxWidth":1,"maxHeight":100}""", "2–8192")]
    [InlineData("video.rotate", """{"format":"Mp4","rotation":45}""", "270 fok")]
    [InlineData("video.trim", """{"format":"Mp4","startSeconds":2,"durationSeconds":2}""", "időtartamán belül")]
    [InlineData("audio.volume", """{"format":"Wav","volumePercent":401}""", "hangerő")]
    [InlineData("audio.normalize", """{"format":"Wav","targetLufs":-5}""", "LUFS")]
    [InlineData("audio.trim_silence", """{"format":"Wav"}""", "legalább az egyik szélt")]
    [InlineData("audio.trim_silence", """{"format":"Wav","trimLeadingSilence":true,"silenceThresholdDb":-10}""", "csendküszöb")]
    [InlineData("audio.channels", """{"format":"Wav","audioChannels":3}""", "Monó vagy sztereó")]
    [InlineData("audio.sample_rate", """{"format":"Opus","sampleRate":44100}""", "48000 Hz")]
    [InlineData("audio.fade", """{"format":"Wav","fadeInSeconds":2,"fadeOutSeconds":2}""", "átmenet")]
    [InlineData("video.gif", """{"durationSeconds":16,"fps":10,"maxWidth":100,"maxHeight":100}""", "15 másodperc")]
    [InlineData("video.frame", """{"startSeconds":5,"maxWidth":100,"maxHeight":100}""", "videó hosszán belül")]
    [InlineData("video.replace_audio", """{"format":"Mp4","audioBitrateKbps":321}""", "32–320")]
    public void OptionsOutOfRangeAreRefused(string id, string options, string message)
    {
        // Every case passes both inputs, so replace_audio also has its soundtrack and the refusal
        // must come from the options.
        var (path, run) = Tool(id, "o.out", options, "v.mp4", "a.mp3");
        Refused(run, message, path);
    }

    /// <summary>
    /// Cases: the renamed v.xyz, an audio-only output for video conversion, silent.mp4 for
    /// extraction, m8.wav for 64 kbit/s AAC, and a.wav as a video source.
    /// </summary>
    [Theory]
    [InlineData("video.convert", "v.xyz", """{"format":"Mp4"}""", "Nem támogatott médiakonténer")]
    [InlineData("video.convert", "v.mp4", """{"format":"Mp3"}""", "illő videó- vagy hangformátumot")]
    [InlineData("audio.compress", "a.wav", """{"format":"Flac"}""", "Hangtömörítéshez")]
    [InlineData("audio.extract", "silent.mp4", """{"format":"Wav"}""", "nem tartalmaz hangsávot")]
    [InlineData("audio.convert", "m8.wav", """{"format":"Aac","audioBitrateKbps":64}""", "legfeljebb 48 kbit/s")]
    [InlineData("video.frame", "a.wav", """{"maxWidth":100,"maxHeight":100}""", "nem tartalmaz mozgóképsávot")]
    [InlineData("video.replace_audio", "a.wav", """{"format":"Mp4"}""", "nem tartalmaz mozgóképsávot")]
    [InlineData("video.replace_audio", "v.mp4", """{"format":"Mp3"}""", "MP4, MOV, MKV vagy WebM")]
    public void SourcesAndFormatsThatDoNotFitAreRefused(string id, string input, string options, string message)
    {
        var (path, run) = Tool(id, "o.out", options, input, "a.mp3");
        Refused(run, message, path);
    }

    [Fact]
    public void CompressionThatDoesNotShrinkIsThrownAway()
    {
        // 50000 kbit/s on a 3 s 320x240 clip is expected not to come out smaller than the source,
        // so the job must be refused and leave the folder empty.
        var (path, run) = Tool("video.compress", "big.mp4", """{"format":"Mp4","videoBitrateKbps":50000}""", "v.mp4");
        Refused(run, "nem készült kisebb", path);
    }

    [Fact]
    public void AnExistingOutputIsNeverReplaced()
    {
        var (path, _) = Tool("audio.convert", "o.mp3", """{"format":"Mp3"}""", "a.wav");
        var again = Rentalor.Run(null, "audio.convert", path, media.Path("a.wav"), "--options", """{"format":"Mp3"}""");
        // No output path is passed to Refused because the folder still holds the first run's
        // result.
        Refused(again, "már létezik");
    }

    /// <summary>
    /// v.xyz exists under an unsupported extension, and missing.mp4 was never made.
    /// </summary>
    [Theory]
    [InlineData("v.xyz", "nem támogatott")]
    [InlineData("missing.mp4", "nem érhető el")]
    public void InspectRefusesUnknownOrMissingFiles(string name, string message) =>
        Refused(Rentalor.Run(null, "media-inspect", media.Path(name)), message);

    [Fact]
    public async Task TheEngineFolderMustHoldFfmpegAndFfprobe()
    {
        // A new, empty folder serves as the engine folder, so inspection must throw a
        // UserOperationException that names the engine.
        var error = await Assert.ThrowsAsync<UserOperationException>(() => new MediaInspectionService(Rentalor.Folder()).InspectAsync(media.Path("a.wav")));
        Assert.Contains("FFmpeg motor", error.Message);
    }

    [Fact]
    public async Task OnlineInfoKeepsOnlySafeFormatsAndReadsTheirStreams()
    {
        // The canned metadata mixes entries that should be kept with entries that should be
        // dropped: a DRM format, a path-like id, an extension containing ';', and a javascript:
        // thumbnail.
        const string json = """
            {"title":"Clip","uploader":"Me","duration":12.5,"thumbnail":"javascript:alert(1)","formats":[
             {"format_id":"a1","ext":"m4a","vcodec":"none","acodec":"mp4a","filesize_approx":1000},
             {"format_id":"v1","ext":"mp4","vcodec":"avc1","acodec":"none","width":640,"height":360,"fps":25,"filesize":5000},
             {"format_id":"both","ext":"MP4","width":-3},
             {"format_id":"drm","ext":"mp4","has_drm":true},
             {"format_id":"../x","ext":"mp4"},{"format_id":"badext","ext":"mp4;rm"}]}
            """;
        // The last constructor argument replaces process execution with a lambda that returns this
        // JSON as standard output with exit code 0.
        var service = new OnlineMediaService("/usr/bin/yt-dlp", null, (request, token) => Task.FromResult(new ProcessResult(0, json, "", false, false)));
        var info = await service.InspectAsync("https://example.org/clip");
        Assert.Equal(("Clip", "Me", 12.5, ""), (info.Title, info.Uploader, info.Duration, info.ThumbnailUrl));
        // Only the first three formats remain, in source order. The upper-case "MP4" is
        // lower-cased, and "both", which has no codec fields, gets both flags true and its
        // negative width becomes null.
        Assert.Equal(new[] {
            new OnlineMediaFormat("a1", "m4a", null, null, null, false, true, 1000),
            new OnlineMediaFormat("v1", "mp4", 640, 360, 25, true, false, 5000),
            new OnlineMediaFormat("both", "mp4", null, null, null, true, true, null) }, info.Formats);
    }

    [Theory]
    [InlineData("nul")]
    public async Task DownloadRefusesAnUnusableOutputName(string name)
    {
        // The format list is empty because the output name check must fail; "nul" is a reserved
        // device name on Windows.
        var service = new OnlineMediaService("/usr/bin/yt-dlp", null, (request, token) => Task.FromResult(new ProcessResult(0, """{"title":"t","formats":[]}""", "", false, false)));
        var error = await Assert.ThrowsAsync<UserOperationException>(() => service.DownloadAsync("https://example.org/clip", Rentalor.Folder(), name, new OnlineDownloadOptions()));
        Assert.Contains("kimeneti név", error.Message);
    }
}
