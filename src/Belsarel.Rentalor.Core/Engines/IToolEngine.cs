/*
 * Every engine exposes its capability and reports its availability asynchronously, with
 * cancellation.
 */
namespace Belsarel.Rentalor.Core.Engines;

public interface IToolEngine
{
    EngineCapability Capability { get; }
    Task<EngineAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default);
}
