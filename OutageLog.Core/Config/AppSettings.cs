namespace OutageLog.Core.Config;

public sealed class AppSettings
{
    public int Version { get; set; } = 1;

    /// <summary>Seconds between check rounds (the user-facing "Check every" setting).</summary>
    public int IntervalSeconds { get; set; } = 5;

    // Public anycast resolvers: independent of any single network path or provider.
    public List<string> PingTargets { get; set; } = new() { "1.1.1.1", "8.8.8.8", "9.9.9.9" };

    // Names deliberately NOT resolvable on the LAN (no AD/split-horizon DNS) so queries always
    // go out to the resolver — a reached server then proves the DNS infrastructure is alive.
    public List<string> DnsNames { get; set; } = new() { "www.microsoft.com", "www.cloudflare.com" };

    /// <summary>Web probe URLs; only http and https addresses are kept.</summary>
    public List<string> WebTargets { get; set; } = new()
    {
        "http://www.msftconnecttest.com/connecttest.txt",
    };

    /// <summary>Round trip above this marks the round Slow rather than Normal.</summary>
    public int SlowRttMs { get; set; } = 200;

    /// <summary>Consecutive bad rounds before an outage opens.</summary>
    public int FailRoundsToOpenOutage { get; set; } = 3;

    /// <summary>Consecutive healthy rounds before it closes (flapping guard).</summary>
    public int OkRoundsToCloseOutage { get; set; } = 2;

    public int SlowRoundsToOpen { get; set; } = 6;
    public int NormalRoundsToCloseSlow { get; set; } = 3;

    public AlertSettings Alerts { get; set; } = new();

    /// <summary>
    /// For example, 1 becomes 3 and 300 becomes 60.
    /// </summary>
    public int ClampedInterval => Math.Clamp(IntervalSeconds, 3, 60);

    /// <summary>Clamps and dedupes every value so a hand-edited file can't wedge the detector.</summary>
    public AppSettings Sanitized()
    {
        // Changes this instance in place and returns it.
        IntervalSeconds = ClampedInterval;
        SlowRttMs = Math.Clamp(SlowRttMs, 50, 5000);
        // At least 2, so a single bad round never opens an outage.
        FailRoundsToOpenOutage = Math.Clamp(FailRoundsToOpenOutage, 2, 30);
        OkRoundsToCloseOutage = Math.Clamp(OkRoundsToCloseOutage, 1, 30);
        SlowRoundsToOpen = Math.Clamp(SlowRoundsToOpen, 3, 120);
        NormalRoundsToCloseSlow = Math.Clamp(NormalRoundsToCloseSlow, 1, 60);
        PingTargets = Clean(PingTargets, new() { "1.1.1.1", "8.8.8.8", "9.9.9.9" }, max: 6);
        DnsNames = Clean(DnsNames, new() { "www.microsoft.com", "www.cloudflare.com" }, max: 6);
        // Take(4) runs before the URL filter, so a non-web entry still uses a slot: five entries
        // led by an ftp address keep only three. An all-invalid list falls back below.
        WebTargets = Clean(WebTargets, new() { "http://www.msftconnecttest.com/connecttest.txt" }, max: 4)
            .Where(IsHttpUrl).ToList();
        if (WebTargets.Count == 0)
            WebTargets = new() { "http://www.msftconnecttest.com/connecttest.txt" };
        Alerts ??= new();
        Alerts.Smtp ??= new();
        Alerts.Smtp.To ??= new();
        Alerts.Smtp.Host ??= "";
        Alerts.Smtp.User ??= "";
        Alerts.Smtp.From ??= "";
        // Outage alerts may be immediate at 0 minutes; slowdown alerts wait at least a minute.
        Alerts.OutageMinutesBeforeAlert = Math.Clamp(Alerts.OutageMinutesBeforeAlert, 0, 24 * 60);
        Alerts.SlowdownMinutesBeforeAlert = Math.Clamp(Alerts.SlowdownMinutesBeforeAlert, 1, 24 * 60);
        return this;
    }

    /// <summary>
    /// Copy of these settings with the three checkpoint lists put back to their defaults.
    /// </summary>
    public AppSettings WithDefaultTargets()
    {
        var defaults = new AppSettings();
        // Alerts is the same object as in this instance, not a copy, so changes through either
        // show in both.
        return new AppSettings
        {
            Version = Version,
            IntervalSeconds = IntervalSeconds,
            PingTargets = defaults.PingTargets,
            DnsNames = defaults.DnsNames,
            WebTargets = defaults.WebTargets,
            SlowRttMs = SlowRttMs,
            FailRoundsToOpenOutage = FailRoundsToOpenOutage,
            OkRoundsToCloseOutage = OkRoundsToCloseOutage,
            SlowRoundsToOpen = SlowRoundsToOpen,
            NormalRoundsToCloseSlow = NormalRoundsToCloseSlow,
            Alerts = Alerts,
        };
    }

    static List<string> Clean(List<string>? list, List<string> fallback, int max)
    {
        // Null entries become empty and are dropped. Entries are trimmed before deduping.
        var cleaned = (list ?? new())
            .Select(s => (s ?? "").Trim())
            .Where(s => s.Length > 0 && s.Length <= 200)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
        // A list left empty falls back to the defaults.
        return cleaned.Count > 0 ? cleaned : fallback;
    }

    /// <summary>
    /// Uri lower-cases the scheme, so HTTP and HTTPS addresses written in capitals pass too.
    /// </summary>
    static bool IsHttpUrl(string s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
}
