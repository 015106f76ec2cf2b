namespace Belsarel.Rentalor.Core;

/// <summary>
/// Places the frames of a collage plan on its canvas, in canvas units, below the title band and
/// inside the margin.
/// </summary>
public static class CollageLayout
{
    public static IReadOnlyList<CollageFrame> Calculate(CollageStudioPlan plan)
    {
        var count = plan.Images.Count;
        if (count is < 1 or > 100 || count != plan.SourceSha256s.Count || plan.CanvasWidth < 1 || plan.CanvasHeight < 1
            || (long)plan.CanvasWidth * plan.CanvasHeight > 40_000_000 || !double.IsFinite(plan.Margin) || plan.Margin < 0
            || plan.Margin > Math.Min(plan.CanvasWidth, plan.CanvasHeight) / 4.0)
            throw new UserOperationException("A kollázs terve érvénytelen: 1–100 kép, legfeljebb 40 megapixeles vászon és a rövidebb oldal negyedénél kisebb margó szükséges.");
        // The title and subtitle take the same line heights as the renderer draws them with.
        var header = 0.0;
        if (plan.Title.Length > 0) header += Math.Clamp(plan.CanvasWidth / 24.0, 28, 72) * 1.15;
        if (plan.Subtitle.Length > 0) header += Math.Clamp(plan.CanvasWidth / 65.0, 14, 28) * 1.15;
        var left = plan.Margin;
        var top = plan.Margin + (header > 0 ? plan.Margin * 0.65 + header : 0);
        var width = plan.CanvasWidth - 2 * plan.Margin;
        var height = plan.CanvasHeight - top - plan.Margin;
        var gap = Math.Max(8, plan.Margin / 2);
        // A film strip is one row; the other templates use the column count that keeps the cells
        // closest to the canvas area's own proportions.
        var columns = plan.Template == CollageTemplate.FilmStrip ? count : Math.Clamp((int)Math.Ceiling(Math.Sqrt(count * width / Math.Max(1, height))), 1, count);
        var rows = (count + columns - 1) / columns;
        var cellWidth = (width - gap * (columns - 1)) / columns;
        var cellHeight = (height - gap * (rows - 1)) / rows;
        // Film frames keep a 3:2 shape and are centred vertically.
        if (plan.Template == CollageTemplate.FilmStrip) { cellHeight = Math.Min(cellHeight, cellWidth * 2 / 3); top += (height - cellHeight) / 2; }
        if (cellWidth < 16 || cellHeight < 16)
            throw new UserOperationException("Ennyi kép nem fér el ezen a vásznon. Növeld a vászonméretet vagy csökkentsd a margót.");
        var frames = new List<CollageFrame>(count);
        for (var index = 0; index < count; index++)
        {
            int row = index / columns, column = index % columns;
            // An incomplete last row is centred.
            var inRow = Math.Min(columns, count - row * columns);
            var x = left + (width - (inRow * cellWidth + (inRow - 1) * gap)) / 2 + column * (cellWidth + gap);
            var y = top + row * (cellHeight + gap);
            frames.Add(new CollageFrame(index, x, y, cellWidth, cellHeight, 0, plan.Images[index].Caption.Length > 0));
        }
        return frames;
    }
}
