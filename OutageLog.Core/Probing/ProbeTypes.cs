namespace OutageLog.Core.Probing;

/// <summary>One ping, as far as this product is concerned.</summary>
/// <param name="RttMs">Round trip in milliseconds; null when the ping failed or timed out.</param>
public sealed record PingResult(string Target, bool Ok, int? RttMs);

/// <summary>
/// What a round collected: link state, router and internet pings, and the DNS and HTTP checks.
/// </summary>
public sealed class RoundInput
{
    public DateTime TimeUtc { get; set; }
    /// <summary>
    /// Defaults to true, so a round that never sets it counts as having a link.
    /// </summary>
    public bool HasLink { get; set; } = true;
    public string AdapterName { get; set; } = "";
    public string GatewayAddress { get; set; } = "";
    /// <summary>Whether the router has answered this sitting.</summary>
    public bool GatewayEverAnswered { get; set; }

    public List<PingResult> Internet { get; set; } = new();
    /// <summary>
    /// Has no initial value, so it stays null until the round sets it.
    /// </summary>
    public PingResult Gateway { get; set; }
    public bool? DnsOk { get; set; }
    public int? DnsMs { get; set; }
    public bool? HttpOk { get; set; }
    public int? HttpMs { get; set; }
}

/// <summary>A round's verdict; its name is what the status file and the tray icon show.</summary>
public enum RoundState
{
    Online,
    Slow,
    Down,
}

/// <summary>Where a problem most likely lies. Stored in the log as an integer.</summary>
public enum FaultSource
{
    None = 0,
    Local = 1,
    Provider = 2,
    Dns = 3,
    Unknown = 4,
}

/// <summary>Performs one round of checks: the real network, or fake readings in a test.</summary>
public interface IRoundProbe
{
    /// <param name="forceWeb">Fetch a web page this round even when it is not due.</param>
    Task<RoundInput> MeasureAsync(DateTime nowUtc, bool forceWeb, CancellationToken ct);
}
