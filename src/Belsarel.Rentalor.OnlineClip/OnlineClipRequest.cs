/*
 * Input and outcome records for a clip conversion.
 */
namespace Belsarel.Rentalor.OnlineClip;
/// <summary>
/// Bitrates default to 2500 and 128 kbps.
/// </summary>
public sealed record OnlineClipRequest(string Url, string FormatId, string SourceExtension, string TargetExtension, double StartSeconds, double EndSeconds, int VideoBitrateKbps = 2500, int AudioBitrateKbps = 128);
public sealed record OnlineClipResult(string OutputPath, long Bytes, double DurationSeconds);
