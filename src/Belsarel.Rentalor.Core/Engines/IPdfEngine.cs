/*
 * Marker interface for PDF engines; it adds nothing to IToolEngine.
 */
namespace Belsarel.Rentalor.Core.Engines;

public interface IPdfEngine : IToolEngine { }
