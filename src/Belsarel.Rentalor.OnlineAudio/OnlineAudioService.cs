/*
 * Downloads one audio-only format, chosen by id through yt-dlp, converts it with ffmpeg, and moves
 * the result to a new local file. ConvertAsync first validates the request and the output path,
 * then re-inspects the URL to confirm the format still exists. The work happens in a uniquely
 * named folder beside the output. Stream count and duration are checked before and after
 * conversion, and output size is capped. A finally block hands the work folder to cleanup whatever
 * the outcome.
 */
using Belsarel.Rentalor.Core; using Belsarel.Rentalor.Core.Engines; using Belsarel.Rentalor.Media; using Belsarel.Rentalor.OnlineMedia;
namespace Belsarel.Rentalor.OnlineAudio;
public sealed record OnlineAudioRequest(string Url, string FormatId, string SourceExtension, string TargetExtension, int BitrateKbps=192);
public sealed record OnlineAudioResult(string OutputPath, long Bytes, double DurationSeconds);
public sealed class OnlineAudioService
{
    /// <summary>
    /// 2^31 bytes (2 GiB); applied to every non-source file in the work folder while converting,
    /// and again to the finished candidate.
    /// </summary>
    public const long MaximumOutputBytes = 2147483648L;
    private readonly YtDlpEngine downloader; private readonly FfmpegEngine converter; private readonly MediaInspectionService inspector; private readonly string ffmpegDirectory;
    /// <summary>
    /// An injected runner replaces how yt-dlp processes are executed; the ffmpeg directory is
    /// normalized once and shared by converter and inspector.
    /// </summary>
    public OnlineAudioService(string ytDlpExecutable,string ffmpegDirectory,string? denoPath=null,Func<ProcessRequest,CancellationToken,Task<ProcessResult>>? downloaderRunner=null){downloader=downloaderRunner is null?new YtDlpEngine(ytDlpExecutable,denoPath):new YtDlpEngine(ytDlpExecutable,downloaderRunner,denoPath);this.ffmpegDirectory=Path.GetFullPath(ffmpegDirectory);converter=new(this.ffmpegDirectory);inspector=new(this.ffmpegDirectory);}
    /// <summary>
    /// Format id must be 1–64 ASCII letters, digits, '-', '.' or '_'; source extension comes from a
    /// fixed list; bitrate must lie in 32–320 kbps. The target maps to a MediaFormat, so "aac" is
    /// accepted as a target but not as a source.
    /// </summary>
    public static MediaFormat Validate(OnlineAudioRequest request){YtDlpEngine.ValidateUrl(request.Url);if(request.FormatId.Length is < 1 or > 64||request.FormatId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-' or '.' or '_'))||request.SourceExtension is not("mp4" or "mp3" or "m4a" or "wav" or "ogg" or "webm" or "flac" or "opus")||request.BitrateKbps is < 32 or > 320)throw new UserOperationException("Érvénytelen forráshangsáv vagy bitráta.");return request.TargetExtension switch{"mp3"=>MediaFormat.Mp3,"m4a"=>MediaFormat.M4a,"wav"=>MediaFormat.Wav,"flac"=>MediaFormat.Flac,"opus"=>MediaFormat.Opus,"ogg"=>MediaFormat.Ogg,"aac"=>MediaFormat.Aac,_=>throw new UserOperationException("MP3, M4A, WAV, FLAC, Opus, Ogg vagy AAC kimenetet válassz.")};}
    public async Task<OnlineAudioResult> ConvertAsync(OnlineAudioRequest request,string outputPath,IProgress<double>? progress=null,CancellationToken token=default)
    {
        var format=Validate(request);token.ThrowIfCancellationRequested();
        // The extension must match the target case-insensitively, so C:\out\song.MP3 passes for
        // "mp3".
        if(!Path.IsPathFullyQualified(outputPath)||!Path.GetExtension(outputPath).Equals("."+request.TargetExtension,StringComparison.OrdinalIgnoreCase))throw new UserOperationException("Teljes kimeneti útvonal és a kiválasztott kiterjesztés szükséges.");
        // Rejects paths starting with \\ and any colon after the drive prefix. It then walks every
        // ancestor up to the root, refusing reparse points, and refuses an existing file or
        // directory.
        var output=Path.GetFullPath(outputPath);if(output.StartsWith(@"\\",StringComparison.Ordinal)||output[2..].Contains(':'))throw new UserOperationException("Helyi kimeneti útvonal szükséges.");if(!Directory.Exists(Path.GetDirectoryName(output)))throw new UserOperationException("A kimeneti mappa nem létezik.");for(var current=Path.GetDirectoryName(output);current is not null;current=Path.GetDirectoryName(current))if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new UserOperationException("Hivatkozott kimeneti mappa nem támogatott.");if(File.Exists(output)||Directory.Exists(output))throw new UserOperationException("A kimenet már létezik; nem írjuk felül.");
        // One verified runtime serves every inspection and the conversion, and is disposed when
        // the method returns.
        using var runtime=new VerifiedFfmpegRuntime(ffmpegDirectory,token);
        var formats=(await downloader.InspectAsync(request.Url,token).ConfigureAwait(false)).Formats.Where(f=>f.Id==request.FormatId).ToArray();
        // Exactly one format must carry the id, and it must still be audio-only with the expected
        // extension.
        if(formats.Length!=1||!formats[0].AudioOnly||formats[0].Extension!=request.SourceExtension)throw new UserOperationException("A kiválasztott önálló hangsáv már nem érhető el ebben a formátumban.");
        // Creating the work folder in the output's own directory keeps the final File.Move on the
        // same volume.
        var parentPath=Path.GetDirectoryName(output)!;var directory=Path.Combine(parentPath,".rentalor-online-audio-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
        try
        {
            // Download progress is scaled into 0–40, assuming the reported value runs 0–100.
            var source=Path.Combine(directory,"source."+request.SourceExtension);var download=await downloader.DownloadAsync(request.Url,source,new(request.FormatId,1080,true,false,false),new Forward(value=>progress?.Report(value*.4)),token).ConfigureAwait(false);
            if(!download.Format.AudioOnly||download.Format.Id!=request.FormatId||download.Format.Extension!=request.SourceExtension)throw new UserOperationException("A letöltött hangsáv eltér a kiválasztottól.");
            // Keeping the source open with FileShare.Read stops other writers from changing it
            // during inspection and conversion.
            using var openedSource=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
            // A null duration also fails, because `is not > 0` matches null; the upper limit of
            // 86400 s is 24 hours.
            var input=await inspector.InspectVerifiedAsync(source,runtime,token).ConfigureAwait(false);if(input.Streams.Count!=1||input.Streams[0].Kind!="audio"||input.DurationSeconds is not > 0 or >86400)throw new UserOperationException("Pontosan egy önálló hangsáv szükséges, legfeljebb 24 órás időtartammal. Videót és borítóképet nem dobunk el csendben.");
            var candidate=Path.Combine(directory,"converted."+request.TargetExtension);using var conversionCancellation=CancellationTokenSource.CreateLinkedTokenSource(token);using var monitorCancellation=new CancellationTokenSource();var tooLarge=0;
            // Files named source.* are skipped so only conversion output counts. The first
            // oversized file sets the flag and cancels the conversion.
            void Check(){foreach(var file in Directory.EnumerateFiles(directory,"*",SearchOption.AllDirectories)){if(!Path.GetFileName(file).StartsWith("source.",StringComparison.Ordinal)&&new FileInfo(file).Length>MaximumOutputBytes){Interlocked.Exchange(ref tooLarge,1);conversionCancellation.Cancel();return;}}}
            // Polls every 100 ms. An IOException from a file being written or removed is ignored,
            // and the loop ends only when monitorCancellation fires.
            async Task Monitor(){try{while(true){await Task.Delay(100,monitorCancellation.Token).ConfigureAwait(false);try{Check();}catch(IOException){}}}catch(OperationCanceledException)when(monitorCancellation.IsCancellationRequested){}}
            // Conversion progress maps to 40 + value×0.55, e.g. 50 → 67.5. A cancellation caused
            // by the size flag becomes a user error, while other cancellations propagate. The
            // monitor is always stopped and awaited before the final size check.
            var monitor=Task.Run(Monitor);try{await converter.ProcessVerifiedAsync("audio.convert",source,candidate,new(){Format=format,AudioBitrateKbps=request.BitrateKbps},value=>{Check();progress?.Report(40+value*.55);},conversionCancellation.Token,runtime).ConfigureAwait(false);Check();}catch(OperationCanceledException)when(Volatile.Read(ref tooLarge)!=0){throw new UserOperationException("Az átalakított hang meghaladná a 2 GiB kimeneti korlátot.");}finally{monitorCancellation.Cancel();await monitor.ConfigureAwait(false);}token.ThrowIfCancellationRequested();var info=new FileInfo(candidate);if(Volatile.Read(ref tooLarge)!=0||info.Length<=0||info.Length>MaximumOutputBytes)throw new UserOperationException("Az átalakított hang mérete érvénytelen (legfeljebb 2 GiB).");
            // Output duration must be within 0.3 s of input: for a 180.0 s input, 180.25 passes
            // and 180.4 fails. A move without overwrite fails if the output appeared meanwhile.
            var outputInfo=await inspector.InspectVerifiedAsync(candidate,runtime,token).ConfigureAwait(false);if(outputInfo.Streams.Count!=1||outputInfo.Streams[0].Kind!="audio"||outputInfo.DurationSeconds is not > 0||Math.Abs(outputInfo.DurationSeconds.Value-input.DurationSeconds!.Value)>.3)throw new UserOperationException("A kimeneti hangsáv vagy időtartam ellenőrzése sikertelen.");progress?.Report(99);token.ThrowIfCancellationRequested();File.Move(candidate,output,false);progress?.Report(100);return new(output,info.Length,outputInfo.DurationSeconds!.Value);
        }finally{await TemporaryDirectoryCleanup.TryDeleteAsync(directory,parentPath,".rentalor-online-audio-").ConfigureAwait(false);}
    }
    /// <summary>
    /// Adapts a plain delegate to IProgress so lambdas can be passed where the engines expect a
    /// progress reporter.
    /// </summary>
    private sealed class Forward(Action<double> action):IProgress<double>{public void Report(double value)=>action(value);} }
