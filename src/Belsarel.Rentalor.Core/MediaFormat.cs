namespace Belsarel.Rentalor.Core;

/// <summary>Media output formats; the lower-case name is also the file extension. Aac is raw AAC in an ADTS stream.</summary>
public enum MediaFormat { Mp4, Mov, Mkv, Webm, Mp3, M4a, Aac, Opus, Ogg, Wav, Flac }
