/*
 * Marker interface for office engines; it adds nothing to IToolEngine.
 */
namespace Belsarel.Rentalor.Core.Engines;

public interface IOfficeEngine : IToolEngine { }
