/*
 * Marker interface for image engines; it adds nothing to IToolEngine.
 */
namespace Belsarel.Rentalor.Core.Engines;

public interface IImageEngine : IToolEngine { }
