/*
 * Fixed user-facing texts for path failures; ExpectedMediaFile.Capture reports an unreachable file
 * with PathOperationUnavailable.
 */
namespace Belsarel.Rentalor.Core;

public static class DisplayText
{
    public static string PathTooLong() => "A fájl elérési útja túl hosszú.";
    public static string PathOperationUnavailable() => "A fájl nem érhető el. Ellenőrizd, hogy létezik-e, és nem zárolja-e más program.";
}
