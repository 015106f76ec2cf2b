namespace Belsarel.Rentalor.Core.Engines;

public sealed class VerifiedOnlineRuntime : IDisposable
{
    public static Task<VerifiedOnlineRuntime> OpenAsync(string executable, string? deno, CancellationToken token) => throw new NotImplementedException();
    public void EnsurePaths(string executable, string? deno) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
