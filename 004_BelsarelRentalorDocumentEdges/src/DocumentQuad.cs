using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.DocumentEdges;

public sealed record DocumentQuad(DocumentPoint TopLeft, DocumentPoint TopRight, DocumentPoint BottomRight, DocumentPoint BottomLeft)
{
    public IReadOnlyList<DocumentPoint> Points => [TopLeft, TopRight, BottomRight, BottomLeft];
    public (int Width, int Height) Validate(int imageWidth, int imageHeight) => throw new NotImplementedException();
    public static double Area(IReadOnlyList<DocumentPoint> polygon) => throw new NotImplementedException();
    public static double Cross(DocumentPoint origin, DocumentPoint a, DocumentPoint b) => throw new NotImplementedException();
    public static double Distance(DocumentPoint a, DocumentPoint b) => throw new NotImplementedException();
}
