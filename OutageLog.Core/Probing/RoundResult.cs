namespace OutageLog.Core.Probing;

/// <summary>
/// One round's verdict: its time, state and fault source, with the measured timings and ping counts.
/// </summary>
public sealed record RoundResult(
    DateTime TimeUtc,
    RoundState State,
    FaultSource Source,
    int? InternetRttMs,
    int? GatewayRttMs,
    int? DnsMs,
    int? HttpMs,
    int PingsOk,
    int PingsTotal,
    bool LinkUp,
    string Note);

/// <summary>Thresholds used when judging a round.</summary>
public sealed class ClassifierOptions
{
    /// <summary>A ping over this counts as slow.</summary>
    public int SlowRttMs { get; set; } = 250;
    /// <summary>A gateway ping over this counts as slow.</summary>
    public int GatewaySlowMs { get; set; } = 100;
}
