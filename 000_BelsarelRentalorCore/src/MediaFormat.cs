namespace Belsarel.Rentalor.Core;

public enum MediaFormat { Mp4, Mov, Mkv, WebM, Webm = WebM, Mp3, M4a, Aac, Adts, Opus, Ogg, Wav, Flac }
