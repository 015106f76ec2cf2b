using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

public enum OnlineDownloadMode { VideoAndAudio, AudioOnly, VideoOnly }
