using System.Text.Json;

namespace Belsarel.Rentalor.Media;

public sealed partial class MediaVisualExtractionProcessor
{
    private static string? Text(JsonElement owner, string property) => throw new NotImplementedException();
}
