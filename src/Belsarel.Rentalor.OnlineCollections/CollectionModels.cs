/*
 * Immutable records for a collection: its listed entries, a snapshot with duplicate and limit
 * details, a chosen entry with its format, and a download request with job options.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.OnlineMedia;

namespace Belsarel.Rentalor.OnlineCollections;

public sealed record CollectionEntry(
    int Index,
    string Url,
    string Title,
    double? DurationSeconds,
    string? Error);

/// <summary>
/// Record equality compares Entries by list reference, so two snapshots with equal entries in
/// separate lists are unequal.
/// </summary>
public sealed record CollectionSnapshot(
    string Title,
    IReadOnlyList<CollectionEntry> Entries,
    int DuplicatesRemoved,
    bool LimitReached);

public sealed record CollectionDownloadSelection(
    string Url,
    string Title,
    OnlineFormat Format);

public sealed record CollectionDownloadRequest(
    string Url,
    OnlineJobOptions Options);
