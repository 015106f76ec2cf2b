namespace Belsarel.Rentalor.Media;

public enum OnlineDownloadMode { VideoAndAudio, AudioOnly, VideoOnly }
