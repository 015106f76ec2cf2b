/*
 * Two immutable records: settings for an online download, and the saved file's path, byte count
 * and format.
 */
using System.Text.Json;

namespace Belsarel.Rentalor.OnlineMedia;

/// <summary>
/// By default no format id is set, MaximumHeight is 1080 and all three flags are false.
/// </summary>
public sealed record OnlineDownloadOptions(
    string? FormatId = null,
    int MaximumHeight = 1080,
    bool AudioOnly = false,
    bool VideoOnly = false,
    bool RequireVideoAndAudio = false);

public sealed record OnlineDownloadResult(string OutputPath, long Bytes, OnlineFormat Format);
