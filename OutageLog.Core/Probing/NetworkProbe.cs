using System.Diagnostics;

using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using OutageLog.Core.Config;

namespace OutageLog.Core.Probing;

/// <summary>
/// Keeps state across rounds (round count, whether the router ever answered, the cached adapter),
/// so one instance should serve a whole run.
/// </summary>
public sealed class NetworkProbe : IRoundProbe
{
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DnsTimeout = TimeSpan.FromSeconds(3);

    Func<AppSettings> _settings;
    readonly HttpClient _http;
    bool _gatewayEverAnswered;
    int _round;
    NetworkInfo _net;
    DateTime _netAt;

    /// <summary>
    /// <see cref="settings"/> comes in as a function so that a changed setting
    /// takes effect on the next round, with no need to restart the tool.
    /// </summary>
    public NetworkProbe(Func<AppSettings> settings)
    {
        _settings = settings;
        // Redirects are not followed, so a 3xx answer counts as reached. With no proxy, the direct
        // path is measured. The one-second pool lifetime and the closed connections make each
        // request open a fresh connection.
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(4), PooledConnectionLifetime = TimeSpan.FromSeconds(1), PooledConnectionIdleTimeout = TimeSpan.FromSeconds(1) }) { Timeout = TimeSpan.FromSeconds(5) };
        _net = new NetworkInfo(false, "", "", null, null);
        // MinValue makes the first round always read the adapters.
        _netAt = DateTime.MinValue;
    }

    /// <summary>
    /// Runs one round and returns the facts it found. The router ping, the internet
    /// pings and the DNS lookup run in parallel; the web request, when it runs, follows them.
    /// </summary>
    public async Task<RoundInput> MeasureAsync(
        DateTime nowUtc, bool forceWeb, CancellationToken ct)
    {
        var s = _settings();
        // The first round is 1. The count picks the DNS name and the every-third-round web
        // request.
        _round++;

        // The adapter list is re-read periodically, so unplugging the cable mid run is noticed.
        if (nowUtc - _netAt > TimeSpan.FromSeconds(10) || !_net.HasLink)
        {
            // With no link the list is re-read every round, so a reconnect shows up at once rather
            // than up to 10 seconds later.
            _net = ReadNetwork();
            _netAt = nowUtc;
        }
        var net = _net;

        var input = new RoundInput
        {
            TimeUtc = nowUtc,
            HasLink = net.HasLink,
            AdapterName = net.AdapterName,
            GatewayAddress = net.Gateway?.ToString() ?? "",
        };

        // With no link nothing else is probed: router, internet, DNS and web stay unset, and only
        // the sticky router flag is carried over.
        if (!net.HasLink)
        {
            input.GatewayEverAnswered = _gatewayEverAnswered;
            return input;
        }

        // A null result here means the router was not asked, which is not the same as a failed
        // ping.
        var gatewayTask = net.Gateway is null
            ? Task.FromResult<PingResult?>(null)
            : PingAsync(net.Gateway.ToString(), ct).ContinueWith(t => t.Result, ct, TaskContinuationOptions.None, TaskScheduler.Default);

        // One ping per target, all at once. With no targets, Internet ends up empty.
        var internetTasks = s.PingTargets.Select(t => PingAsync(t, ct)).ToList();

        // The name rotates by round: with three names, round 4 asks the second (4 % 3 = 1). With
        // no DNS server or no names, DnsOk stays null.
        var dnsTask = net.DnsServer is null || s.DnsNames.Count == 0
            ? Task.FromResult<DnsClient.DnsAnswer?>(null)
            : DnsAsync(net.DnsServer, s.DnsNames[_round % s.DnsNames.Count], ct);

        // The round waits for the slowest probe, which the 2 s ping and 3 s DNS timeouts bound.
        // The Result reads below are of finished tasks.
        await Task.WhenAll(gatewayTask, dnsTask, Task.WhenAll(internetTasks)).ConfigureAwait(false);

        var gw = input.Gateway = gatewayTask.Result;
        // Sticky: once the router answers in any round, this stays true for the probe's lifetime.
        if (gw is { Ok: true })
            _gatewayEverAnswered = true;
        input.GatewayEverAnswered = _gatewayEverAnswered;
        input.Internet = internetTasks.Select(t => t.Result).ToList();
        if (dnsTask.Result is { } dns)
        {
            input.DnsOk = dns.Ok;
            input.DnsMs = dns.Ok ? dns.ElapsedMs : null;
        }

        // A real web request is slower than a ping, so it is not paid for every round:
        // it runs every third round, when asked for, and whenever no ping answered or DNS failed.
        var noPingAnswered = input.Internet.Count == 0 || input.Internet.All(p => !p.Ok);

        // Rounds 3, 6, 9 and so on ask for a page. With an empty ping target list, every round
        // does.
        if (forceWeb || noPingAnswered || input.DnsOk == false || _round % 3 == 0)
        {
            var (ok, ms) = await WebAsync(s.WebTargets, ct).ConfigureAwait(false);
            input.HttpOk = ok;
            input.HttpMs = ok ? ms : null;
        }

        return input;
    }

    /// <summary>
    /// Unreachable targets give a failed result rather than an exception. Only cancellation of ct
    /// propagates.
    /// </summary>
    static async Task<PingResult> PingAsync(string target, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(target, PingTimeout, null, null, ct).ConfigureAwait(false);
            // A reply reported as 0 ms is raised to 1, so a success never shows 0 ms.
            return reply.Status == IPStatus.Success
                ? new PingResult(target, true, (int)Math.Max(1, reply.RoundtripTime))
                : new PingResult(target, false, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is PingException or System.Net.Sockets.SocketException or InvalidOperationException or ArgumentException)
        {
            return new PingResult(target, false, null);
        }
    }

    static async Task<DnsClient.DnsAnswer?> DnsAsync(IPAddress server, string name, CancellationToken ct)
        => await DnsClient.QueryAsync(server, name, DnsTimeout, ct).ConfigureAwait(false);

    /// <summary>
    /// Tries targets in order and stops at the first 2xx or 3xx. Time runs to the response headers,
    /// not the body. Each failing target can cost up to 5 s; an empty list gives (false, 0).
    /// </summary>
    async Task<(bool Ok, int Ms)> WebAsync(IReadOnlyList<string> targets, CancellationToken ct)
    {
        foreach (var url in targets)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.ConnectionClose = true;
                using var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                if (code is >= 200 and < 400)
                    return (true, (int)sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                // This target failed: try the next one.
            }
        }
        return (false, 0);
    }

    /// <summary>
    /// The active network link, or a value of <c>HasLink=false</c> if there is none.
    /// Some machines have several links (Wi-Fi, Ethernet, a virtual switch, a VPN); the
    /// one chosen for the classifier is the one used for normal internet: real Ethernet,
    /// then Wi-Fi, then anything else that has an IPv4 gateway and an IPv4 address.
    /// </summary>
    public static NetworkInfo ReadNetwork()
    {
        try
        {
            var candidates = new List<(int Pref, NetworkInfo Net)>();

            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;

                var ip = adapter.GetIPProperties();
                var gateway = ip.GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !a.Equals(IPAddress.Any));
                if (gateway is null)
                    continue;
                if (!ip.UnicastAddresses.Any(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    continue; // an address could not be found on this network
                // May be null, and then the DNS check is skipped for this adapter.
                var dns = ip.DnsAddresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                var type = adapter.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                    var t => t.ToString(),
                };
                var pref = type == "Ethernet" ? 0 : type == "Wi-Fi" ? 1 : 2;
                candidates.Add((
                    pref,
                    new NetworkInfo(HasLink: true, AdapterName: adapter.Name, Kind: type, Gateway: gateway, DnsServer: dns)));
            }

            // OrderBy is stable, so between two adapters of the same kind the one listed first
            // wins.
            return candidates.OrderBy(c => c.Pref).Select(c => c.Net).FirstOrDefault()
                ?? new NetworkInfo(HasLink: false, AdapterName: "", Kind: "", Gateway: null, DnsServer: null);
        }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException)
        {
            // If the adapters cannot be read, the result is the same as having no link.
            return new NetworkInfo(HasLink: false, AdapterName: "", Kind: "", Gateway: null, DnsServer: null);
        }
    }
}
