/*
 * Checks internet reachability by resolving the probe host and fetching a small probe page, and
 * reports each check as a row with a timing and a Hungarian detail message. CheckAsync starts the
 * DNS and HTTP checks together, and each check runs under its own linked timeout. A check turns a
 * timeout or network error into a row instead of throwing. The overall conclusion is taken from
 * the HTTP row alone. The service owns the HTTP handler it is given and releases it on Dispose.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Belsarel.Rentalor.Diagnostics;

/// <summary>
/// HttpStatus stays null for DNS rows, and for HTTP rows that timed out or failed before any
/// response arrived.
/// </summary>
public sealed record InternetProbeRow(
    string Label,
    string Target,
    InternetProbeState State,
    long ElapsedMilliseconds,
    string Detail,
    int? HttpStatus = null);

/// <summary>
/// Rows always holds exactly two entries: the DNS row first and the HTTP row second.
/// </summary>
public sealed record InternetConnectivityResult(
    DateTimeOffset StartedUtc,
    DateTimeOffset FinishedUtc,
    InternetProbeConclusion Conclusion,
    IReadOnlyList<InternetProbeRow> Rows);

public sealed class InternetConnectivityService : IDisposable
{
    public const string MicrosoftProbeUrl = "http://www.msftconnecttest.com/connecttest.txt";
    public const string ExpectedContent = "Microsoft Connect Test";
    public const string DocumentationUrl = "https://learn.microsoft.com/en-us/windows-server/networking/ncsi/ncsi-frequently-asked-questions";

    /// <summary>
    /// The body buffer is one byte larger than this limit, so any body that reaches the limit can
    /// never match the short expected text.
    /// </summary>
    private const int MaximumResponseBytes = 4096;

    private readonly Func<string, CancellationToken, Task<IPAddress[]>> resolver;
    private readonly HttpClient client;
    private readonly TimeSpan dnsTimeout;
    private readonly TimeSpan httpTimeout;
    private bool disposed;

    public InternetConnectivityService(
        Func<string, CancellationToken, Task<IPAddress[]>> resolver,
        HttpMessageHandler handler,
        Uri? endpoint = null,
        TimeSpan? dnsTimeout = null,
        TimeSpan? httpTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(handler);
        Endpoint = endpoint ?? new Uri(MicrosoftProbeUrl);
        // The endpoint must be an absolute http or https URI with no user info, no fragment, and
        // at most 2048 characters; anything else throws before any field is set.
        if (!Endpoint.IsAbsoluteUri || Endpoint.Scheme is not ("http" or "https")
            || Endpoint.UserInfo.Length != 0 || Endpoint.Fragment.Length != 0
            || Endpoint.AbsoluteUri.Length > 2048)
            throw new ArgumentException("HTTP(S) próbavégpont szükséges, hitelesítési adat és töredék nélkül.", nameof(endpoint));
        this.dnsTimeout = ValidateTimeout(dnsTimeout ?? TimeSpan.FromSeconds(3));
        this.httpTimeout = ValidateTimeout(httpTimeout ?? TimeSpan.FromSeconds(5));
        this.resolver = resolver;
        // The client's own timeout is infinite because each probe enforces its own deadline
        // through a linked token. Disposing the client also disposes the injected handler.
        client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public Uri Endpoint { get; }

    /// <summary>
    /// Redirects are not followed, so a 3xx response reaches CheckHttpAsync and is reported as
    /// Redirected. MaxResponseHeadersLength is counted in kilobytes.
    /// </summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        Credentials = null,
        DefaultProxyCredentials = null,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        MaxResponseHeadersLength = 16,
        MaxConnectionsPerServer = 2
    };

    public async Task<InternetConnectivityResult> CheckAsync(CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        token.ThrowIfCancellationRequested();
        var started = DateTimeOffset.UtcNow;
        // Both tasks are started before anything is awaited, so they run concurrently. The total
        // wait is bounded by roughly the longer of the two timeouts.
        var dns = CheckDnsAsync(token); var http = CheckHttpAsync(token);
        await Task.WhenAll(dns, http).ConfigureAwait(false);
        // If the caller cancels, the catch filters let the cancellation propagate, and this check
        // also covers cancellation that arrives after both tasks finish.
        token.ThrowIfCancellationRequested();
        var rows = new[] { await dns.ConfigureAwait(false), await http.ConfigureAwait(false) };
        // Passed maps to ExpectedResponse, and Failed or TimedOut map to NoUsableResponse.
        // Redirected, HttpError and UnexpectedResponse all map to UnexpectedResponse.
        var conclusion = rows[1].State == InternetProbeState.Passed
            ? InternetProbeConclusion.ExpectedResponse
            : rows[1].State is InternetProbeState.Failed or InternetProbeState.TimedOut
                ? InternetProbeConclusion.NoUsableResponse
                : InternetProbeConclusion.UnexpectedResponse;
        return new InternetConnectivityResult(started, DateTimeOffset.UtcNow, conclusion, Array.AsReadOnly(rows));
    }

    private async Task<InternetProbeRow> CheckDnsAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(dnsTimeout);
        var timer = Stopwatch.StartNew();
        try
        {
            // WaitAsync enforces the timeout even if the resolver ignores its token.
            var addresses = await resolver(Endpoint.DnsSafeHost, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
            timeout.Token.ThrowIfCancellationRequested();
            // Only IPv4 and IPv6 addresses are kept, deduplicated by their text form and capped at
            // 16. An empty result is UnexpectedResponse, not Failed.
            var usable = addresses.Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                .Select(a => a.ToString()).Distinct().Take(16).ToArray();
            return new InternetProbeRow("DNS-feloldás", Endpoint.DnsSafeHost,
                usable.Length > 0 ? InternetProbeState.Passed : InternetProbeState.UnexpectedResponse,
                timer.ElapsedMilliseconds,
                usable.Length > 0 ? string.Join(" · ", usable) : "A névfeloldás nem adott IPv4- vagy IPv6-címet.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new InternetProbeRow("DNS-feloldás", Endpoint.DnsSafeHost, InternetProbeState.TimedOut, timer.ElapsedMilliseconds,
                "A névfeloldás nem fejeződött be a megadott időn belül.");
        }
        catch (SocketException)
        {
            return new InternetProbeRow("DNS-feloldás", Endpoint.DnsSafeHost, InternetProbeState.Failed, timer.ElapsedMilliseconds,
                "A Windows névfeloldása ehhez a gépnévhez nem adott választ.");
        }
    }

    private async Task<InternetProbeRow> CheckHttpAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(httpTimeout);
        var timer = Stopwatch.StartNew();

        InternetProbeRow Result(InternetProbeState state, string detail, int? status = null) => new(
            "HTTP-próba", Endpoint.AbsoluteUri, state, timer.ElapsedMilliseconds, detail, status);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
            request.Headers.Pragma.ParseAdd("no-cache");
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read below
            // under the size cap instead of being buffered whole.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .WaitAsync(timeout.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 300 and < 400)
                return Result(InternetProbeState.Redirected, "A próba átirányítást kapott. Bejelentkező hálózat vagy hálózati közvetítő is okozhatja; az átirányítást nem követtük.", status);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return Result(InternetProbeState.HttpError, $"HTTP {status} válasz érkezett. Ez a próbaoldal hibáját, tiltását vagy hálózati korlátozást is jelenthet.", status);
            // A declared length over 4096 bytes, or any content encoding, is rejected before any
            // of the body is read.
            if (response.Content.Headers.ContentLength > MaximumResponseBytes || response.Content.Headers.ContentEncoding.Any())
                return Result(InternetProbeState.UnexpectedResponse, "A válasz mérete vagy kódolása eltér a rövid ellenőrző szövegtől.", status);

            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            var bytes = new byte[MaximumResponseBytes + 1];
            var read = 0;
            // The loop stops at end of stream or once 4097 bytes are read. For example, an
            // 8000-byte body with no declared length stops at 4097 bytes and then fails the
            // comparison.
            while (read < bytes.Length)
            {
                var bytesRead = await stream.ReadAsync(bytes.AsMemory(read), timeout.Token).AsTask().WaitAsync(timeout.Token).ConfigureAwait(false);
                if (bytesRead == 0) break;
                read += bytesRead;
            }
            timeout.Token.ThrowIfCancellationRequested();
            // The comparison is exact on the ASCII bytes of the 22-character expected text, so a
            // trailing newline or extra whitespace gives UnexpectedResponse.
            return bytes.AsSpan(0, read).SequenceEqual(Encoding.ASCII.GetBytes(ExpectedContent))
                ? Result(InternetProbeState.Passed, "A próbaoldal a várt ellenőrző szöveget adta vissza.", status)
                : Result(InternetProbeState.UnexpectedResponse, "A várt szöveg helyett más tartalom érkezett. Bejelentkező hálózat, proxy vagy megváltozott próbaoldal is okozhatja.", status);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return Result(InternetProbeState.TimedOut, "A HTTP-próba nem fejeződött be a megadott időn belül.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException)
        {
            return Result(InternetProbeState.Failed, "A próbaoldalhoz nem sikerült teljes HTTP-kapcsolatot létrehozni. Proxy, VPN, tiltás vagy kapcsolathiba is okozhatja.");
        }
    }

    private static TimeSpan ValidateTimeout(TimeSpan timeout)
    {
        // Both bounds are inclusive. The defaults of 3 s and 5 s pass, while 15 s or 10 ms throws.
        if (timeout < TimeSpan.FromMilliseconds(20) || timeout > TimeSpan.FromSeconds(10))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        return timeout;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first. After Dispose, CheckAsync throws
        // ObjectDisposedException.
        if (disposed) return; disposed = true; client.Dispose();
    }
}

/// <summary>
/// LatencyMs is nullable, so a row can be recorded without a measured latency.
/// </summary>
public sealed record PingRow(int Sequence, string Address, long? LatencyMs, string Status);
