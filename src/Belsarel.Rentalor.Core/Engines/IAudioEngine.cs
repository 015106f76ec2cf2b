/*
 * Marker interface for audio engines; it adds nothing to IToolEngine.
 */
namespace Belsarel.Rentalor.Core.Engines;

public interface IAudioEngine : IToolEngine { }
