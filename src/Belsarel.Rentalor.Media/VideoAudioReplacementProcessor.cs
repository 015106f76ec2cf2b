/*
 * Replaces a video's soundtrack by re-encoding the first moving-picture stream of a local video
 * together with the first audio stream of a second local file into a new MP4, MOV, MKV or WebM
 * file. ProcessAsync validates paths and options, keeps both inputs open for reading, and probes
 * them through MediaInspectionService. When the probe gives no video-stream length,
 * MeasureVideoDuration finds it with a decode pass. A single ffmpeg run then writes into a private
 * folder beside the output, and the result is re-inspected before it is moved to the output path
 * and the folder is removed.
 */
using System.Globalization;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Media;

/// <summary>
/// When engineDirectory is null, the ffmpeg folder from RuntimeComponentPaths.Current is used for
/// the runtime check, the executable and the inspection service alike.
/// </summary>
public sealed class VideoAudioReplacementProcessor(string? engineDirectory = null) : IMediaGroupProcessor
{
    private readonly string directory = Path.GetFullPath(engineDirectory??RuntimeComponentPaths.Current.FfmpegDirectory);
    private readonly string executable = Path.Combine(Path.GetFullPath(engineDirectory??RuntimeComponentPaths.Current.FfmpegDirectory),"ffmpeg.exe");
    private readonly MediaInspectionService inspection = new(Path.GetFullPath(engineDirectory??RuntimeComponentPaths.Current.FfmpegDirectory));
    private readonly ProcessRunner runner = new();
    public bool CanProcess(string toolId) => toolId=="video.replace_audio";
    public string GetSuffix(string toolId,MediaOptions options)
    {
        // Doubles as validation of the tool id and format, so ProcessAsync relies on it before any
        // work; for example, Mkv yields ".mkv".
        if(!CanProcess(toolId)||options.Format is not(MediaFormat.Mp4 or MediaFormat.Mov or MediaFormat.Mkv or MediaFormat.Webm))throw new UserOperationException("A hangsávcsere MP4, MOV, MKV vagy WebM videót készíthet.");
        return "."+options.Format.ToString().ToLowerInvariant();
    }
    public async Task ProcessAsync(string toolId,IReadOnlyList<string> sourcePaths,string temporaryOutputPath,MediaOptions options,Action<double> progress,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string suffix=GetSuffix(toolId,options);
        // Order matters: sourcePaths[0] is the video and sourcePaths[1] the new sound, and both
        // must be fully qualified and free of control characters.
        if(sourcePaths.Count!=2||sourcePaths.Any(path=>!Path.IsPathFullyQualified(path)||path.Any(char.IsControl))||!Path.IsPathFullyQualified(temporaryOutputPath))throw new UserOperationException("Pontosan egy helyi videó és egy új hangfájl szükséges, ebben a sorrendben.");
        if(options.VideoBitrateKbps is <100 or >100_000||options.AudioBitrateKbps is <32 or >320)throw new UserOperationException("A videóbitráta 100–100000, a hangbitráta 32–320 kbit/s lehet.");
        string[]paths=[.. sourcePaths.Select(Path.GetFullPath)];
        // Comparison happens after normalization and ignores case, so two spellings of one file
        // are rejected.
        if(string.Equals(paths[0],paths[1],StringComparison.OrdinalIgnoreCase))throw new UserOperationException("A videóhoz külön új hangforrást válassz.");
        string output=Path.GetFullPath(temporaryOutputPath);
        // Checked up front so no encoding is wasted; the final File.Move also refuses to
        // overwrite.
        if(File.Exists(output)||Directory.Exists(output))throw new UserOperationException("A kimeneti név már foglalt.");
        // Rejects UNC paths and any colon after the drive prefix, so a path such as C:\a.mp4:extra
        // is refused.
        foreach(string path in paths)if(path.StartsWith(@"\\",StringComparison.Ordinal)||path.AsSpan(2).Contains(':'))throw new UserOperationException("Csak közvetlen helyi médiafájl választható.");
        using VerifiedFfmpegRuntime runtime=new(directory,cancellationToken);
        List<FileStream>leases=[];
        string? privateDirectory=null;
        try
        {
            // FileShare.Read lets other readers in but blocks writers while the inputs are probed
            // and encoded; the streams are closed in the finally block.
            foreach(string path in paths)leases.Add(new(path,FileMode.Open,FileAccess.Read,FileShare.Read));
            // 21,474,836,480 bytes is 20 GiB, summed across both inputs.
            if(leases.Sum(lease=>lease.Length)>21_474_836_480L)throw new UserOperationException("A két bemenet összesen legfeljebb 20 GiB lehet.");
            MediaInspectionResult first=await inspection.InspectVerifiedAsync(paths[0],runtime,cancellationToken).ConfigureAwait(false);
            MediaInspectionResult sound=await inspection.InspectVerifiedAsync(paths[1],runtime,cancellationToken).ConfigureAwait(false);
            MediaStreamInformation video=first.Streams.FirstOrDefault(stream=>stream.Kind=="video"&&!stream.IsAttachedPicture)??throw new UserOperationException("Az első fájl nem tartalmaz mozgóképsávot.");
            MediaStreamInformation audio=sound.Streams.FirstOrDefault(stream=>stream.Kind=="audio")??throw new UserOperationException("Az új hangforrás nem tartalmaz hangsávot.");
            // The pixel cap allows 8000×5000 (40,000,000) but not 8001×5000. The container
            // duration serves as the progress estimate.
            if(video.Width is not {} width||video.Height is not {} height||(long)width*height>40_000_000||first.DurationSeconds is not{} estimate||estimate<=0||estimate>86_400||sound.DurationSeconds is not{} soundDuration||soundDuration<=0||soundDuration>86_400||audio.Channels is not{} channels||channels<1||channels>8||audio.SampleRate is not{} sampleRate||sampleRate is<8000 or>192000)throw new UserOperationException("Legfeljebb 24 órás, ismert hosszú média, 40 megapixeles videó és 1–8 csatornás, 8–192 kHz-es hang használható.");
            // Falls back to a decode pass only when the stream itself reports no duration; that
            // pass reports progress 0–9 before this method reports 10.
            double videoDuration=video.DurationSeconds??await MeasureVideoDuration(paths[0],video.Index,estimate,progress,cancellationToken).ConfigureAwait(false);
            if(!double.IsFinite(videoDuration)||videoDuration<=0||videoDuration>86_400)throw new UserOperationException("A videósáv pontos hossza nem állapítható meg.");
            progress(10);
            cancellationToken.ThrowIfCancellationRequested();
            // Placing the folder beside the output keeps the final move within that directory.
            privateDirectory=Path.Combine(Path.GetDirectoryName(output)!,".rentalor-replace-audio-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(privateDirectory);
            string encoded=Path.Combine(privateDirectory,"result"+suffix);
            // -n refuses to overwrite, -max_alloc caps a single allocation at 256 MiB, and
            // progress goes to standard output every 0.2 s.
            List<string>arguments=["-hide_banner","-v","error","-nostdin","-nostats","-n","-max_alloc","268435456","-progress","pipe:1","-stats_period","0.2"];
            foreach(string path in paths)
            {
                string demuxer=MediaInspectionService.Demuxer(Path.GetExtension(path));
                // Each input gets a forced demuxer and a file/pipe-only protocol list; for mov,
                // external data references and absolute paths are disabled.
                arguments.AddRange(["-protocol_whitelist","file,pipe","-f",demuxer]);
                if(demuxer=="mov")arguments.AddRange(["-enable_drefs","0","-use_absolute_path","0"]);
                arguments.AddRange(["-i",path]);
            }
            // The pad filter rounds dimensions up to even for yuv420p, so 1919×1081 becomes
            // 1920×1082. apad extends short audio with silence, and -t cuts both streams to the
            // measured video length.
            arguments.AddRange(["-map","0:"+video.Index,"-map","1:"+audio.Index,"-map_metadata","-1","-map_chapters","-1","-sn","-dn","-vf","setpts=PTS-STARTPTS,pad=ceil(iw/2)*2:ceil(ih/2)*2","-pix_fmt","yuv420p","-c:v",options.Format==MediaFormat.Webm?"libvpx-vp9":runtime.H264Encoder,"-b:v",options.VideoBitrateKbps.ToString(CultureInfo.InvariantCulture)+"k","-af","aresample=48000,asetpts=PTS-STARTPTS,apad","-ar","48000","-ac","2","-c:a",options.Format==MediaFormat.Webm?"libopus":"aac","-b:a",options.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture)+"k","-t",videoDuration.ToString("R",CultureInfo.InvariantCulture)]);
            if(options.Format==MediaFormat.Webm)arguments.AddRange(["-deadline","good","-cpu-used","4"]);
            if(options.Format is MediaFormat.Mp4 or MediaFormat.Mov)arguments.AddRange(["-movflags","+faststart"]);
            arguments.AddRange(["-f",options.Format==MediaFormat.Mkv?"matroska":options.Format.ToString().ToLowerInvariant(),encoded]);
            // Progress only ever rises. At an estimate of 100 s, out_time_us=50000000 gives
            // 10+83×0.5 = 51.5, clamped to 10–93.
            double lastProgress=10;
            ProcessResult result=await runner.RunAsync(new(executable,arguments.AsReadOnly(),TimeSpan.FromHours(24),
                StandardOutputLine:line=>{if(line.StartsWith("out_time_us=",StringComparison.Ordinal)&&long.TryParse(line.AsSpan("out_time_us=".Length),out long measured)){double value=Math.Clamp(10+83*measured/1_000_000.0/estimate,10,93);if(value>lastProgress){lastProgress=value;progress(value);}}}),cancellationToken).ConfigureAwait(false);
            // A zero exit code alone is not trusted; the file must also exist and be non-empty.
            if(result.ExitCode!=0||!File.Exists(encoded)||new FileInfo(encoded).Length<=0)throw new UserOperationException("A hangsávcsere nem sikerült. Ellenőrizd a videót, az új hangot és a választott formátumot.");
            cancellationToken.ThrowIfCancellationRequested();
            progress(95);
            MediaInspectionResult actual=await inspection.InspectVerifiedAsync(encoded,runtime,cancellationToken).ConfigureAwait(false);
            MediaStreamInformation? actualVideo=actual.Streams.SingleOrDefault(stream=>stream.Kind=="video"&&!stream.IsAttachedPicture);
            MediaStreamInformation? actualAudio=actual.Streams.SingleOrDefault(stream=>stream.Kind=="audio");
            // The output must hold exactly one video and one 48 kHz stereo audio stream. Its
            // length must match the video within max(0.3 s, 2 frames); at 5 fps that tolerance is
            // 0.4 s, and an unknown rate counts as 10 fps, giving 0.3 s.
            if(actual.Streams.Count!=2||actualVideo is null||actualAudio is null||actualAudio.SampleRate!=48_000||actualAudio.Channels!=2||actual.DurationSeconds is not{} actualDuration||actualDuration<=0||actualDuration>86_400||Math.Abs(actualDuration-videoDuration)>Math.Max(.3,2/(video.AverageFramesPerSecond??10)))throw new UserOperationException("A kimeneti videó hosszának vagy az új hangsávnak az ellenőrzése nem sikerült.");
            cancellationToken.ThrowIfCancellationRequested();
            progress(99);
            cancellationToken.ThrowIfCancellationRequested();
            // overwrite is false, so a file created at the output path meanwhile makes the move
            // throw rather than be replaced.
            File.Move(encoded,output,false);
        }
        finally
        {
            foreach(FileStream lease in leases)lease.Dispose();
            // Cleanup is given the parent folder and the prefix together with the path, and runs
            // whether or not the move happened.
            if(privateDirectory is not null)await TemporaryDirectoryCleanup.TryDeleteAsync(privateDirectory,Path.GetDirectoryName(output),".rentalor-replace-audio-").ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Decodes only the given video stream to a null muxer and takes the largest out_time_us seen
    /// as the exact length in seconds.
    /// </summary>
    private async Task<double>MeasureVideoDuration(string source,int streamIndex,double estimate,Action<double>progress,CancellationToken token)
    {
        string demuxer=MediaInspectionService.Demuxer(Path.GetExtension(source));
        List<string>arguments=["-v","error","-nostdin","-nostats","-max_alloc","268435456","-progress","pipe:1","-protocol_whitelist","file,pipe","-f",demuxer];
        if(demuxer=="mov")arguments.AddRange(["-enable_drefs","0","-use_absolute_path","0"]);
        arguments.AddRange(["-i",source,"-map","0:"+streamIndex,"-an","-sn","-dn","-vf","setpts=PTS-STARTPTS","-f","null","-"]);
        long measured=0;double last=0;
        // Reports 0–9 progress against the estimate: 50 s into a 100 s estimate gives 4.5.
        ProcessResult result=await runner.RunAsync(new(executable,arguments,TimeSpan.FromHours(24),
            StandardOutputLine:line=>{if(line.StartsWith("out_time_us=",StringComparison.Ordinal)&&long.TryParse(line.AsSpan("out_time_us=".Length),out long value)){measured=Math.Max(measured,value);double normalized=Math.Clamp(9*value/1_000_000.0/estimate,0,9);if(normalized>last){last=normalized;progress(normalized);}}}),token).ConfigureAwait(false);
        if(result.ExitCode!=0||measured<=0)throw new UserOperationException("A videósáv hosszmérése nem sikerült.");
        // Converts microseconds to seconds, so 12,500,000 becomes 12.5.
        return measured/1_000_000.0;
    }
}
