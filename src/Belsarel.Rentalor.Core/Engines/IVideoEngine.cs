/*
 * Marker interface for video engines; it adds nothing to IToolEngine.
 */
namespace Belsarel.Rentalor.Core.Engines;

public interface IVideoEngine : IToolEngine { }
