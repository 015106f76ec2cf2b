/*
 * Immutable description of one media stream: kind, codec, dimensions, audio format, bit rate,
 * duration.
 */
namespace Belsarel.Rentalor.Media;
public sealed record MediaStreamInformation(int Index,string Kind,string Codec,string? Profile,int? Width,int? Height,string? PixelFormat,double? AverageFramesPerSecond,int? SampleRate,int? Channels,string? ChannelLayout,int? BitsPerSample,long? BitRate,double? DurationSeconds,bool IsAttachedPicture);
