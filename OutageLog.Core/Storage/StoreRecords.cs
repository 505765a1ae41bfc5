using OutageLog.Core.Probing;

namespace OutageLog.Core.Storage;

/// <summary>A stretch of time when nothing was monitored.</summary>
public sealed record GapRecord(DateTime StartUtc, DateTime EndUtc, string Reason)
{
    public TimeSpan Length => EndUtc - StartUtc;
}

/// <summary>The running totals of one from-the-clock minute: one row of the minutes table.</summary>
public sealed class MinuteStat
{
    public DateTime MinuteUtc { get; set; }
    public int Rounds { get; set; }
    public int DownRounds { get; set; }
    public int SlowRounds { get; set; }
    public double SumRttMs { get; set; }
    public int RttSamples { get; set; }
    public int MaxRttMs { get; set; }
    public double SumDnsMs { get; set; }
    public int DnsSamples { get; set; }

    /// <summary>The start of the minute that holds <paramref name="utc"/>.</summary>
    public static DateTime MinuteOf(DateTime utc) =>
        new(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);

    public void Add(RoundResult r)
    {
        Rounds++;
        if (r.State == RoundState.Down) DownRounds++;
        if (r.State == RoundState.Slow) SlowRounds++;
        if (r.InternetRttMs is int rtt)
        {
            SumRttMs += rtt;
            RttSamples++;
            MaxRttMs = Math.Max(MaxRttMs, rtt);
        }
        if (r.DnsMs is int dns)
        {
            SumDnsMs += dns;
            DnsSamples++;
        }
    }
}
