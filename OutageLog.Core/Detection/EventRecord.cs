using OutageLog.Core.Probing;

namespace OutageLog.Core.Detection;

/// <summary>One logged incident: an outage or a slowdown.</summary>
public sealed class EventRecord
{
    public long Id { get; set; }
    public EventKind Kind { get; set; }
    public DateTime StartUtc { get; set; }
    /// <summary>
    /// Null while the incident is open. The detector never sets it earlier than StartUtc.
    /// </summary>
    public DateTime? EndUtc { get; set; }
    public FaultSource Source { get; set; }
    /// <summary>
    /// Includes the rounds collected before the incident opened.
    /// </summary>
    public int Rounds { get; set; }
    public int? WorstRttMs { get; set; }
    public bool Alerted { get; set; }

    /// <summary>Duration, or null while the incident is still open.</summary>
    public TimeSpan? Length => EndUtc is DateTime end ? end - StartUtc : null;

    public string Detail { get; set; } = "";
}

/// <summary>What an incident is. Stored in the log as an integer.</summary>
public enum EventKind
{
    Outage = 1,
    Slowdown = 2,
}

/// <summary>What the detector did with an incident this round.</summary>
public enum ChangeType
{
    Opened,
    Closed,
}
