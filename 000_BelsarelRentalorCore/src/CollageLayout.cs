namespace Belsarel.Rentalor.Core;

public static class CollageLayout
{
    public static IReadOnlyList<CollageFrame> Calculate(CollageStudioPlan plan) => throw new NotImplementedException();
}
