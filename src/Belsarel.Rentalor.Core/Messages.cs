/*
 * Message shown when a chosen media file changed after it was selected.
 */
namespace Belsarel.Rentalor.Core;

public static class Messages
{
    public static string MediaChanged => "A médiafájl megváltozott a kiválasztása óta. Válaszd ki újra.";
}
