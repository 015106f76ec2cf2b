/*
 * Whether an engine can run, with an optional version or message.
 */
namespace Belsarel.Rentalor.Core.Engines;

public sealed record EngineAvailability(bool IsAvailable, string? Version, string? Message);
