using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.DocumentEdges;

/// <summary>
/// Four document corners in pixel coordinates, in the order top-left, top-right, bottom-right,
/// bottom-left (clockwise on screen).
/// </summary>
public sealed record DocumentQuad(DocumentPoint TopLeft, DocumentPoint TopRight, DocumentPoint BottomRight, DocumentPoint BottomLeft)
{
    public IReadOnlyList<DocumentPoint> Points => [TopLeft, TopRight, BottomRight, BottomLeft];

    /// <summary>
    /// Checks that the corners lie inside an image of the given size and form a convex,
    /// clockwise quadrilateral, and returns the size of the straightened output: the longer of
    /// each pair of opposite edges, counted in pixels (a full 100×80 image gives 100×80).
    /// </summary>
    public (int Width, int Height) Validate(int imageWidth, int imageHeight)
    {
        var points = Points;
        if (points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < 0 || p.Y < 0 || p.X > imageWidth - 1 || p.Y > imageHeight - 1))
            throw new UserOperationException("A dokumentum mind a négy sarkának a képen belül kell lennie.");
        // In image coordinates (y down) a clockwise convex corner has a positive cross product;
        // a concave, crossed or mislabelled set of corners has at least one that is not.
        for (var i = 0; i < 4; i++)
            if (Cross(points[i], points[(i + 1) % 4], points[(i + 2) % 4]) <= 0)
                throw new UserOperationException("A négy sarok nem alkot domború négyszöget a bal felső, jobb felső, jobb alsó, bal alsó sorrendben.");
        var width = (int)Math.Round(Math.Max(Distance(TopLeft, TopRight), Distance(BottomLeft, BottomRight))) + 1;
        var height = (int)Math.Round(Math.Max(Distance(TopLeft, BottomLeft), Distance(TopRight, BottomRight))) + 1;
        if (width < 32 || height < 32 || (long)width * height > 20_000_000)
            throw new UserOperationException("A kiegyenesített dokumentum legalább 32×32 képpontos és legfeljebb 20 megapixeles lehet.");
        return (width, height);
    }

    /// <summary>Shoelace area of a simple polygon, independent of its orientation.</summary>
    public static double Area(IReadOnlyList<DocumentPoint> polygon)
    {
        double twice = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            twice += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(twice) / 2;
    }

    /// <summary>The z component of (a − origin) × (b − origin).</summary>
    public static double Cross(DocumentPoint origin, DocumentPoint a, DocumentPoint b) =>
        (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);

    public static double Distance(DocumentPoint a, DocumentPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
