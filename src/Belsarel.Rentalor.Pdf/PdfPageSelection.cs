using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

/// <summary>
/// Page lists as the user writes them: 1-based numbers and ranges separated by commas, e.g. "1, 3-5, 9-7"
/// (a range may run backwards). Results are 0-based page indices; a page may be named only once.
/// </summary>
public static class PdfPageSelection
{
    /// <summary>The pages of pdf.split's parts: one part per page, or one part per listed range.</summary>
    public static IReadOnlyList<int[]> Split(PdfOptions options, int pageCount)
    {
        if (options.SplitMode == PdfSplitMode.EveryPage)
            return Enumerable.Range(0, pageCount).Select(index => new[] { index }).ToList();
        if (options.SplitMode != PdfSplitMode.Ranges)
            throw new UserOperationException("Ismeretlen szétbontási mód.");
        return Items(options.Pages, pageCount);
    }

    /// <summary>The listed pages in the listed order; an empty list means every page when allowAll is true.</summary>
    public static int[] Parse(string pages, int pageCount, bool allowAll)
    {
        if (allowAll && string.IsNullOrWhiteSpace(pages)) return Enumerable.Range(0, pageCount).ToArray();
        return Items(pages, pageCount).SelectMany(item => item).ToArray();
    }

    private static List<int[]> Items(string? pages, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(pages) || pages.Length > 20_000)
            throw new UserOperationException("Add meg az oldalakat, például: 1, 3-5.");
        var items = new List<int[]>();
        var seen = new HashSet<int>();
        foreach (var item in pages.Split(',', StringSplitOptions.TrimEntries))
        {
            var bounds = item.Split(['-', '–'], StringSplitOptions.TrimEntries);
            if (bounds.Length > 2 || !bounds.All(bound => int.TryParse(bound, out _)))
                throw new UserOperationException($"Érvénytelen oldalmegadás: „{item}”. Példa: 1, 3-5.");
            int first = int.Parse(bounds[0]), last = int.Parse(bounds[^1]);
            if (first < 1 || last < 1 || first > pageCount || last > pageCount)
                throw new UserOperationException($"A(z) „{item}” oldal nem létezik; a PDF {pageCount} oldalas.");
            var step = last >= first ? 1 : -1;
            var range = Enumerable.Range(0, Math.Abs(last - first) + 1).Select(offset => first - 1 + offset * step).ToArray();
            if (!range.All(seen.Add))
                throw new UserOperationException("Minden oldal csak egyszer szerepelhet a felsorolásban.");
            items.Add(range);
        }
        return items;
    }
}
