/*
 * Holds total and available memory in bytes plus an optional error.
 */
namespace Belsarel.Rentalor.Diagnostics;

public sealed record MemoryInformation(ulong TotalBytes, ulong AvailableBytes, string? Error);
