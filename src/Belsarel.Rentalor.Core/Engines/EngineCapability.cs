/*
 * An engine's id, display name and list of supported operation names.
 */
namespace Belsarel.Rentalor.Core.Engines;

public sealed record EngineCapability(string Id, string DisplayName, IReadOnlyList<string> Operations);
