/*
 * Turns a stream of per-round results into opened and closed incidents on two independent tracks:
 * outages driven by Down rounds, and slowdowns driven by Slow rounds. Each Feed call runs the
 * outage track and then the slowdown track on the same RoundResult, so one round can yield up to
 * two changes. Problem rounds wait in a pending list until enough consecutive ones arrive. The
 * incident then opens back-dated to the first pending round, and later problem rounds extend it.
 * It closes only after enough consecutive non-problem rounds, ending at the first of them. The
 * EventRecord in a change stays live and keeps being mutated after it is reported, until it
 * closes.
 */
using OutageLog.Core.Probing;

namespace OutageLog.Core.Detection;

// An outage is event-based: confirmed problem rounds are merged into one logged incident until
// the
// connection has been healthy for long enough — never a log line per round. "Connection slow"
// is detected the same way but on a separate track so a brief slowdown is never mislabelled as
// an outage. The two tracks are independent; both are fed from the same round results.

public sealed class DetectorOptions
{
    /// <summary>
    /// Counts are in rounds, not seconds. With the defaults, three Down rounds in a row open an
    /// outage and two non-Down rounds in a row close it.
    /// </summary>
    public int FailRoundsToOpenOutage { get; set; } = 3;
    public int OkRoundsToCloseOutage { get; set; } = 2;
    public int SlowRoundsToOpen { get; set; } = 6;
    public int NormalRoundsToCloseSlow { get; set; } = 3;
}

public sealed record DetectorChange(ChangeType Type, EventRecord Event);

public sealed class OutageDetector
{
    readonly DetectorOptions _o;

    readonly List<RoundResult> _pendingFail = new();
    readonly Dictionary<FaultSource, int> _failTally = new();
    int _okStreak;
    DateTime? _okStreakStart;

    readonly List<RoundResult> _pendingSlow = new();
    readonly Dictionary<FaultSource, int> _slowTally = new();
    int _normalStreak;
    DateTime? _normalStreakStart;

    public EventRecord? OpenOutage { get; private set; }
    public EventRecord? OpenSlowdown { get; private set; }

    /// <summary>
    /// Passing null gives the default thresholds above.
    /// </summary>
    public OutageDetector(DetectorOptions? options = null) => _o = options ?? new DetectorOptions();

    public IReadOnlyList<DetectorChange> Feed(RoundResult r)
    {
        var changes = new List<DetectorChange>();
        FeedOutage(r, changes);
        FeedSlowdown(r, changes);
        return changes;
    }

    /// <summary>Service is stopping: whatever is ongoing ends now.</summary>
    public IReadOnlyList<DetectorChange> CloseAll(DateTime endUtc, string note)
    {
        var changes = new List<DetectorChange>();
        foreach (var ev in new[] { OpenOutage, OpenSlowdown })
        {
            if (ev == null) continue;
            // The end is clamped so that an incident never ends before it starts.
            ev.EndUtc = endUtc < ev.StartUtc ? ev.StartUtc : endUtc;
            ev.Detail = Join(ev.Detail, note);
            changes.Add(new DetectorChange(ChangeType.Closed, ev));
        }
        OpenOutage = null;
        OpenSlowdown = null;
        // Everything is reset, so the next Feed starts counting from scratch, as if the detector
        // were new.
        _pendingFail.Clear(); _failTally.Clear(); _pendingSlow.Clear(); _slowTally.Clear();
        _okStreak = 0; _normalStreak = 0; _okStreakStart = null; _normalStreakStart = null;
        return changes;
    }

    void FeedOutage(RoundResult r, List<DetectorChange> changes)
    {
        // Only Down counts as a failure here. A Slow round falls into the else branch and counts
        // as healthy for the outage track.
        if (r.State == RoundState.Down)
        {
            _okStreak = 0;
            _okStreakStart = null;
            // The tally keeps counting for the whole life of an open outage, including the pending
            // rounds that opened it, so Source reflects every failed round so far.
            Tally(_failTally, r.Source);

            if (OpenOutage != null)
            {
                OpenOutage.Rounds++;
                OpenOutage.Source = Dominant(_failTally);
                // A note is appended only if it is non-empty and not already contained in Detail,
                // and only while Detail is under 400 characters. The final length can therefore
                // exceed 400 by one note.
                if (r.Note.Length > 0 && !OpenOutage.Detail.Contains(r.Note) && OpenOutage.Detail.Length < 400)
                    OpenOutage.Detail = Join(OpenOutage.Detail, r.Note);
                return;
            }

            _pendingFail.Add(r);
            if (_pendingFail.Count >= _o.FailRoundsToOpenOutage)
            {
                var first = _pendingFail[0];
                OpenOutage = new EventRecord
                {
                    Kind = EventKind.Outage,
                    StartUtc = first.TimeUtc, // back-dated to when it began
                    Source = Dominant(_failTally),
                    Rounds = _pendingFail.Count,
                    Detail = string.Join(" ",
                        _pendingFail.Select(p => p.Note).Where(n => n.Length > 0).Distinct().Take(3)),
                };
                changes.Add(new DetectorChange(ChangeType.Opened, OpenOutage));
                // Pending rounds are dropped once folded into the incident. Later Down rounds go
                // through the open-outage branch instead.
                _pendingFail.Clear();
            }
        }
        else
        {
            if (OpenOutage == null)
            {
                // Any non-Down round with nothing open breaks the run, which is what makes the
                // opening threshold count consecutive rounds.
                _pendingFail.Clear();
                _failTally.Clear();
                return;
            }

            _okStreak++;
            // The streak start is kept from the first healthy round. A Down round in between
            // resets it, so, for example, OK, Down, OK, OK closes at the third round's time.
            _okStreakStart ??= r.TimeUtc;
            if (_okStreak >= _o.OkRoundsToCloseOutage)
            {
                // The end is the time of the first round of the closing streak, not of the round
                // that reached the threshold.
                OpenOutage.EndUtc = _okStreakStart < OpenOutage.StartUtc ? OpenOutage.StartUtc : _okStreakStart;
                changes.Add(new DetectorChange(ChangeType.Closed, OpenOutage));
                OpenOutage = null;
                _failTally.Clear();
                _okStreak = 0;
                _okStreakStart = null;
            }
        }
    }

    void FeedSlowdown(RoundResult r, List<DetectorChange> changes)
    {
        // A Down round is not Slow, so it breaks a pending slowdown run and counts toward closing
        // an open slowdown.
        if (r.State == RoundState.Slow)
        {
            _normalStreak = 0;
            _normalStreakStart = null;
            Tally(_slowTally, r.Source);

            if (OpenSlowdown != null)
            {
                OpenSlowdown.Rounds++;
                OpenSlowdown.Source = Dominant(_slowTally);
                // Rounds with no internet round trip leave WorstRttMs unchanged.
                if (r.InternetRttMs is int rtt && rtt > (OpenSlowdown.WorstRttMs ?? 0))
                    OpenSlowdown.WorstRttMs = rtt;
                return;
            }

            _pendingSlow.Add(r);
            if (_pendingSlow.Count >= _o.SlowRoundsToOpen)
            {
                OpenSlowdown = new EventRecord
                {
                    Kind = EventKind.Slowdown,
                    StartUtc = _pendingSlow[0].TimeUtc,
                    Source = Dominant(_slowTally),
                    Rounds = _pendingSlow.Count,
                    WorstRttMs = _pendingSlow.Max(p => p.InternetRttMs),
                    Detail = "Connection slow: high delay or lost pings.",
                };
                changes.Add(new DetectorChange(ChangeType.Opened, OpenSlowdown));
                _pendingSlow.Clear();
            }
        }
        else
        {
            if (OpenSlowdown == null)
            {
                _pendingSlow.Clear();
                _slowTally.Clear();
                return;
            }

            _normalStreak++;
            _normalStreakStart ??= r.TimeUtc;
            if (_normalStreak >= _o.NormalRoundsToCloseSlow)
            {
                OpenSlowdown.EndUtc = _normalStreakStart < OpenSlowdown.StartUtc ? OpenSlowdown.StartUtc : _normalStreakStart;
                changes.Add(new DetectorChange(ChangeType.Closed, OpenSlowdown));
                OpenSlowdown = null;
                _slowTally.Clear();
                _normalStreak = 0;
                _normalStreakStart = null;
            }
        }
    }

    static void Tally(Dictionary<FaultSource, int> t, FaultSource s) => t[s] = t.GetValueOrDefault(s) + 1;

    /// <summary>
    /// Returns the source with the highest count. Ties are broken in the fixed order below; for
    /// example, {Provider:2, Local:2, Dns:1} gives Local.
    /// </summary>
    static FaultSource Dominant(Dictionary<FaultSource, int> t)
    {
        if (t.Count == 0) return FaultSource.Unknown;
        int max = t.Values.Max();
        // Local > Provider > Dns > Unknown on ties.
        foreach (var candidate in new[] { FaultSource.Local, FaultSource.Provider, FaultSource.Dns, FaultSource.Unknown })
            if (t.GetValueOrDefault(candidate) == max)
                return candidate;
        // Reached when the top count belongs to a source other than these four.
        return FaultSource.Unknown;
    }

    /// <summary>
    /// Empty sides are skipped, so the result never gains a leading or trailing space.
    /// </summary>
    static string Join(string a, string b) => a.Length == 0 ? b : (b.Length == 0 ? a : a + " " + b);
}
