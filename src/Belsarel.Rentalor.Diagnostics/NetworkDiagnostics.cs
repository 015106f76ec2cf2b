/*
 * Runs four network probes against a host: DNS lookup, ICMP echo, TCP connect and a hop-by-hop
 * trace. Each probe returns plain records, never throwing for ordinary network failures. Every
 * public probe first passes the host through ValidateHost, checks its numeric ranges, then honours
 * the caller's token. Ping and trace turn a name into one address through AddressAsync, which
 * reuses ResolveAsync. Internal timeouts are kept apart from caller cancellation: caller
 * cancellation always propagates, while a probe's own timeout becomes a TimeoutException or a
 * "TimedOut" status.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Belsarel.Rentalor.Diagnostics;

public sealed record DnsResult(string Host, IReadOnlyList<string> Addresses);
public sealed record TcpResult(string Host, int Port, bool Connected, long LatencyMs, string Status);
public sealed record TraceRow(int Hop, string? Address, long? LatencyMs, string Status);

public sealed class NetworkDiagnosticsService
{
    /// <summary>
    /// Rejects blank input, names over 253 characters, surrounding whitespace, control characters
    /// and path, percent, user-info or bracket characters. IP literals are accepted as they stand.
    /// Any other input must be a DNS-style name. The input is returned unchanged.
    /// </summary>
    public static string ValidateHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253 || host != host.Trim() || host.Any(char.IsControl) || host.Contains('/') || host.Contains('\\') || host.Contains('%') || host.Contains('@') || host.Contains('[') || host.Contains(']')) throw new ArgumentException("Egyszerű gépnév vagy IP-cím szükséges.", nameof(host));
        if (IPAddress.TryParse(host, out _)) return host;
        // Colons are refused because valid IP literals have already returned, so "example.com:80"
        // fails here. Labels must be 1–63 ASCII letters, digits or hyphens, not starting or ending
        // with a hyphen; "a..b" fails on its empty label.
        if (Uri.CheckHostName(host) != UriHostNameType.Dns || host.Contains(':') || host.Split('.').Any(label => label.Length is < 1 or > 63 || label.StartsWith('-') || label.EndsWith('-') || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))) throw new ArgumentException("Érvénytelen DNS-gépnév.", nameof(host));
        return host;
    }

    public async Task<DnsResult> ResolveAsync(string host, CancellationToken token = default)
    {
        ValidateHost(host);
        token.ThrowIfCancellationRequested();
        // Linking keeps the caller's token effective while adding a 3-second lookup limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        // The exception filter tells the two cancellations apart: if the caller cancelled,
        // OperationCanceledException propagates, otherwise the internal timeout fired and is
        // reported as TimeoutException.
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, timeout.Token).ConfigureAwait(false);
            // Distinct drops repeated address strings.
            return new(host, addresses.Select(address => address.ToString()).Distinct().ToArray());
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("A DNS-lekérdezés időtúllépéssel leállt."); }
    }

    public async Task<IReadOnlyList<PingRow>> PingAsync(string host, int count = 4, int timeoutMilliseconds = 1000, CancellationToken token = default)
    {
        ValidateHost(host);
        if (count is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(count));
        ValidateTimeout(timeoutMilliseconds);
        token.ThrowIfCancellationRequested();
        var address = await AddressAsync(host, token).ConfigureAwait(false);
        var rows = new List<PingRow>();
        using var ping = new Ping();
        for (var sequence = 1; sequence <= count; sequence++)
        {
            token.ThrowIfCancellationRequested();
            // A PingException becomes a row carrying the socket error code, or "PingError", and
            // the loop moves on to the next sequence number.
            try
            {
                // Each echo carries a 32-byte zero payload, and the timeout applies per echo, not
                // to the whole run.
                var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(timeoutMilliseconds), new byte[32], cancellationToken: token).ConfigureAwait(false);
                // Round-trip time is recorded only on Success; other statuses get null latency.
                rows.Add(new(sequence, reply.Address?.ToString(), reply.Status == IPStatus.Success ? reply.RoundtripTime : null, reply.Status.ToString()));
            }
            catch (PingException ex) { rows.Add(new(sequence, address.ToString(), null, ex.InnerException is SocketException socket ? socket.SocketErrorCode.ToString() : "PingError")); }
        }
        return rows;
    }

    public async Task<TcpResult> TcpAsync(string host, int port, int timeoutMilliseconds = 3000, CancellationToken token = default)
    {
        ValidateHost(host);
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        ValidateTimeout(timeoutMilliseconds);
        token.ThrowIfCancellationRequested();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // TcpClient.ConnectAsync resolves the name itself, so the measured latency includes the
        // lookup.
        timeout.CancelAfter(timeoutMilliseconds);
        using var client = new TcpClient();
        var timer = Stopwatch.StartNew();
        // The stopwatch starts before connecting, so every outcome reports the elapsed time of the
        // whole attempt.
        try { await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false); return new(host, port, true, timer.ElapsedMilliseconds, "Connected"); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new(host, port, false, timer.ElapsedMilliseconds, "TimedOut"); }
        catch (SocketException ex) { return new(host, port, false, timer.ElapsedMilliseconds, ex.SocketErrorCode.ToString()); }
    }

    /// <summary>
    /// Sends echoes with a TTL equal to the hop number. The loop stops on Success or a
    /// PingException, but continues past other statuses such as TimedOut.
    /// </summary>
    public async Task<IReadOnlyList<TraceRow>> TraceAsync(string host, int maxHops = 30, int timeoutMilliseconds = 1000, CancellationToken token = default)
    {
        ValidateHost(host);
        if (maxHops is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(maxHops));
        ValidateTimeout(timeoutMilliseconds);
        token.ThrowIfCancellationRequested();
        var address = await AddressAsync(host, token).ConfigureAwait(false);
        var rows = new List<TraceRow>();
        using var ping = new Ping();
        for (var hop = 1; hop <= maxHops; hop++)
        {
            token.ThrowIfCancellationRequested();
            var timer = Stopwatch.StartNew();
            try
            {
                var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(timeoutMilliseconds), new byte[32], new PingOptions(hop, false), token).ConfigureAwait(false);
                // A reply address of Any or IPv6Any means no real responder, so it becomes null.
                var responder = reply.Address is { } current && !current.Equals(IPAddress.Any) && !current.Equals(IPAddress.IPv6Any) ? current.ToString() : null;
                // Latency comes from the stopwatch rather than RoundtripTime and is kept only for
                // Success or TtlExpired.
                rows.Add(new(hop, responder, reply.Status is IPStatus.Success or IPStatus.TtlExpired ? timer.ElapsedMilliseconds : null, reply.Status.ToString()));
                if (reply.Status == IPStatus.Success) break;
            }
            catch (PingException ex) { rows.Add(new(hop, null, null, ex.InnerException is SocketException socket ? socket.SocketErrorCode.ToString() : "PingError")); break; }
        }
        return rows;
    }

    private async Task<IPAddress> AddressAsync(string host, CancellationToken token)
    {
        // A literal address skips DNS entirely.
        if (IPAddress.TryParse(host, out var literal)) return literal;
        var resolved = await ResolveAsync(host, token).ConfigureAwait(false);
        // IPv4 addresses sort ahead of others. An empty lookup result raises SocketException with
        // HostNotFound.
        return resolved.Addresses.Select(IPAddress.Parse).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault() ?? throw new SocketException((int)SocketError.HostNotFound);
    }

    /// <summary>
    /// Allows 1 to 10000 milliseconds. The exception names "value", not the caller's parameter.
    /// </summary>
    private static void ValidateTimeout(int value) { if (value is < 1 or > 10000) throw new ArgumentOutOfRangeException(nameof(value)); }
}
