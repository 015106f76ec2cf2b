/*
 * Builds a short temporary preview clip, either audio-only or video, from a local media file by
 * running ffmpeg over a chosen time range. Each factory checks its arguments, then holds a
 * VerifiedFfmpegRuntime and a read-shared handle on the source while inspecting it. It writes the
 * clip into a fresh GUID-named temp directory and re-inspects the output so its duration must
 * match end minus start. Any failure after the directory exists disposes the preview, and callers
 * own and dispose a returned one.
 */
using System.Globalization;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
namespace Belsarel.Rentalor.Media;

public sealed class MediaPlaybackPreview:IDisposable
{
 public string FilePath{get;}
 MediaPlaybackPreview(string path){FilePath=path;}
 public static async Task<MediaPlaybackPreview> CreateAudioAsync(string source,double start,double end,CancellationToken token)
 {
  // Rejects relative paths, NaN or infinite bounds, negative starts, empty or reversed ranges and
  // ends past 86400 seconds before any process runs.
  if(!Path.IsPathFullyQualified(source)||!double.IsFinite(start)||!double.IsFinite(end)||start<0||end<=start||end>86400)throw new UserOperationException("Válassz érvényes hangfájlt és részletet.");
  string engine=RuntimeComponentPaths.Current.FfmpegDirectory;
  using var runtime=new VerifiedFfmpegRuntime(engine,token);
  // Opened with FileShare.Read and held until the method returns, so no writer can open the source
  // during inspection and encoding.
  using var sourceLease=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
  var inspector=new MediaInspectionService(engine);
  var inspected=await inspector.InspectVerifiedAsync(source,runtime,token).ConfigureAwait(false);
  // Allows 0.01 s of slack: an end of 10.005 on a 10.0 s file passes.
  if(!inspected.HasAudio||inspected.DurationSeconds is not {} duration||end>duration+.01)throw new UserOperationException("A kijelölt résznek a hangfájl hosszán belül kell lennie.");
  string directory=Path.Combine(Path.GetTempPath(),"rentalor-playback-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);var preview=new MediaPlaybackPreview(Path.Combine(directory,"preview.m4a"));
  try{string demuxer=MediaInspectionService.Demuxer(Path.GetExtension(source));
   // -n makes ffmpeg refuse to overwrite an existing output, and the input format is forced from
   // the file extension rather than probed.
   var arguments=new List<string>(12){"-v","error","-nostdin","-n","-max_alloc","268435456","-threads","2","-protocol_whitelist","file","-f",demuxer};
   if(demuxer=="mov")arguments.AddRange(["-enable_drefs","0","-use_absolute_path","0"]);
   // Putting -ss before -i seeks the input, and -t then limits the output to end minus start. Only
   // the first audio stream is kept, as stereo 48 kHz AAC.
   arguments.AddRange(["-ss",start.ToString("0.######",CultureInfo.InvariantCulture),"-i",source,"-t",(end-start).ToString("0.######",CultureInfo.InvariantCulture),"-map","0:a:0","-vn","-sn","-dn","-map_metadata","-1","-map_chapters","-1","-ac","2","-ar","48000","-c:a","aac","-b:a","128k","-fs","536870912","-movflags","+faststart","-f","mp4",preview.FilePath]);
   var result=await new ProcessRunner().RunAsync(new ProcessRequest(Path.Combine(engine,"ffmpeg.exe"),arguments,TimeSpan.FromMinutes(10),null,8192),token).ConfigureAwait(false);
   if(result.ExitCode!=0)throw new UserOperationException("A hangelőnézet nem készíthető el.");
   var observed=await inspector.InspectVerifiedAsync(preview.FilePath,runtime,token).ConfigureAwait(false);
   // For start 5 and end 15, the preview must last between 9.8 and 10.2 s.
   if(!observed.HasAudio||observed.DurationSeconds is not {} previewDuration||Math.Abs(previewDuration-(end-start))>.2)throw new UserOperationException("A hangelőnézet túl hosszú. Jelölj ki rövidebb részletet.");
   // Checked again so a cancellation arriving after the last await still discards the clip through
   // the catch.
   token.ThrowIfCancellationRequested();return preview;
  }catch{preview.Dispose();throw;}
 }
 public static async Task<MediaPlaybackPreview> CreateAsync(string source,double start,double end,bool silent,int width,int height,int fps,CancellationToken token)
 {
  if(!Path.IsPathFullyQualified(source)||!File.Exists(source))throw new UserOperationException("Válassz egy helyi videófájlt.");
  if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||end<=start||end>86400||width is<1 or>4096||height is<1 or>4096||fps is<1 or>60)throw new UserOperationException("Ellenőrizd a kijelölt rész kezdetét, hosszát és képméretét.");
  string engine=RuntimeComponentPaths.Current.FfmpegDirectory;
  using var runtime=new VerifiedFfmpegRuntime(engine,token);
  using var sourceLease=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
  var inspector=new MediaInspectionService(engine);
  var inspected=await inspector.InspectVerifiedAsync(source,runtime,token).ConfigureAwait(false);
  // Attached pictures are skipped, and the chosen stream's Index is mapped explicitly below.
  var video=inspected.Streams.FirstOrDefault(item=>item.Kind=="video"&&!item.IsAttachedPicture);
  // The long multiplication keeps the pixel-count check from overflowing int.
  if(video is not{Width:{} originalWidth,Height:{} originalHeight}||(long)originalWidth*originalHeight>40_000_000||inspected.DurationSeconds is not {} duration||end>duration+.01)throw new UserOperationException("A kijelölt résznek a videó hosszán belül kell lennie.");
  string directory=Path.Combine(Path.GetTempPath(),"rentalor-playback-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
  var preview=new MediaPlaybackPreview(Path.Combine(directory,"preview.mp4"));
  try
  {
   // Scales down only, into a box capped at 960x540 and at the requested size, keeping aspect,
   // then pads to even dimensions for yuv420p. A 1000x1000 source gives the box min(1000,960) by
   // min(1000,540), shrinking to 540x540.
   string filter=$"fps={fps},scale=w='min(iw,{Math.Min(960,width)})':h='min(ih,{Math.Min(540,height)})':force_original_aspect_ratio=decrease,pad=ceil(iw/2)*2:ceil(ih/2)*2";
   string demuxer=MediaInspectionService.Demuxer(Path.GetExtension(source));
   var arguments=new List<string>(12){"-v","error","-nostdin","-n","-max_alloc","268435456","-threads","2","-protocol_whitelist","file","-f",demuxer};
   if(demuxer=="mov")arguments.AddRange(["-enable_drefs","0","-use_absolute_path","0"]);
   arguments.AddRange(["-ss",Seconds(start),"-i",source,"-t",Seconds(end-start),"-map",$"0:{video.Index}"]);
   // The trailing ? maps the first audio stream only if one exists, so videos without sound still
   // encode.
   if(silent)arguments.Add("-an"); else arguments.AddRange(["-map","0:a:0?","-c:a","aac","-b:a","96k"]);
   arguments.AddRange(["-sn","-dn","-map_metadata","-1","-map_chapters","-1","-vf",filter,"-c:v",runtime.H264Encoder,"-b:v","900k","-pix_fmt","yuv420p","-threads","2","-fs","536870912","-movflags","+faststart","-f","mp4",preview.FilePath]);
   var result=await new ProcessRunner().RunAsync(new ProcessRequest(Path.Combine(engine,"ffmpeg.exe"),arguments,TimeSpan.FromMinutes(10),null,8192),token).ConfigureAwait(false);
   if(result.ExitCode!=0||!File.Exists(preview.FilePath))throw new UserOperationException("Az előnézet nem készíthető el ebből a videóból.");
   var observed=await inspector.InspectVerifiedAsync(preview.FilePath,runtime,token).ConfigureAwait(false);
   // Tolerance is the larger of 0.15 s and two frame intervals: 0.2 s at 10 fps, 0.15 s at 30 fps.
   if(observed.DurationSeconds is not {} previewDuration||Math.Abs(previewDuration-(end-start))>Math.Max(.15,2.0/fps))throw new UserOperationException("Ez a rész túl hosszú az előnézethez. Jelölj ki rövidebb részletet.");
   token.ThrowIfCancellationRequested();return preview;
  }catch{preview.Dispose();throw;}
 }
 /// <summary>
 /// Invariant culture keeps a dot separator, with up to six decimals: 1.5 gives "1.5" and 2 gives
 /// "2".
 /// </summary>
 internal static string Seconds(double value)=>value.ToString("0.######",CultureInfo.InvariantCulture);
 /// <summary>
 /// Errors are swallowed, so a non-empty directory stays in place and Dispose does not throw for IO
 /// or access failures.
 /// </summary>
 public void Dispose(){try{File.Delete(FilePath);Directory.Delete(Path.GetDirectoryName(FilePath)!);}catch(IOException){}catch(UnauthorizedAccessException){}}
}
