/*
 * Builds report figures for a UTC period from the store's per-minute rollups, events and gaps. It
 * clamps the period, then totals monitored, down and slow time, availability and RTT and DNS
 * averages, and groups outages by source. It then splits minutes and events into calendar days of
 * the report's zone. Events with no end count up to the period end. Separate helpers supply the
 * method paragraphs, interval overlap and duration text.
 */
using OutageLog.Core.Config;
using OutageLog.Core.Detection;
using OutageLog.Core.Probing;
using OutageLog.Core.Storage;

namespace OutageLog.Core.Reporting;

/// <summary>
/// Assembles <see cref="ReportData"/> from stored minute rollups and events for a local-date period.
/// </summary>
public static class ReportBuilder
{
    /// <summary>Builds a report model for <c>[fromUtc, toUtc)</c> in UTC.</summary>
    /// <param name="nowUtc">Clock override; <c>null</c> uses <see cref="DateTime.UtcNow"/>.</param>
    public static ReportData Build(OutageStore store, DateTime fromUtc, DateTime toUtc, ReportProfile profile,
        AppSettings settings, TimeZoneInfo? zone = null, bool branded = false, string version = "",
        DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        // Clipping to now keeps future time out of the totals. An empty or reversed range becomes
        // one minute, so PeriodSeconds stays positive.
        if (toUtc > now) toUtc = now;
        if (toUtc <= fromUtc) toUtc = fromUtc.AddMinutes(1);

        var data = new ReportData
        {
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Zone = zone ?? TimeZoneInfo.Local,
            GeneratedUtc = now,
            Version = version,
            ComputerName = Environment.MachineName,
            Profile = profile,
            Branded = branded,
            PeriodSeconds = (toUtc - fromUtc).TotalSeconds,
        };

        var minutes = store.Minutes(fromUtc, toUtc);
        var events = store.Events(fromUtc, toUtc);
        var gaps = store.Gaps(fromUtc, toUtc);
        data.Events = events;
        data.Gaps = gaps;

        // Only minutes with at least one round count, at 60 s each.
        data.MonitoredSeconds = minutes.Count(m => m.Rounds > 0) * 60d;
        data.GapSeconds = gaps.Sum(g => Overlap(g.StartUtc, g.EndUtc, fromUtc, toUtc));

        var outages = events.Where(e => e.Kind == EventKind.Outage).ToList();
        var slowdowns = events.Where(e => e.Kind == EventKind.Slowdown).ToList();
        data.OutageCount = outages.Count;
        // Open outages (null EndUtc) run to toUtc. Each is clipped to the period, so one that
        // began before fromUtc counts only from fromUtc.
        data.DownSeconds = outages.Sum(e => Overlap(e.StartUtc, e.EndUtc ?? toUtc, fromUtc, toUtc));
        data.LongestOutageSeconds = outages.Count > 0
            ? outages.Max(e => Overlap(e.StartUtc, e.EndUtc ?? toUtc, fromUtc, toUtc)) : 0;
        data.SlowdownCount = slowdowns.Count;
        data.SlowdownSeconds = slowdowns.Sum(e => Overlap(e.StartUtc, e.EndUtc ?? toUtc, fromUtc, toUtc));

        // Down time is capped at monitored time, which keeps the result within 0 to 100. For
        // example, 600 s down over 86 400 s monitored gives about 99.31. The result is null when
        // nothing was monitored.
        data.AvailabilityPercent = data.MonitoredSeconds > 0
            ? Math.Max(0, 100 * (1 - Math.Min(data.DownSeconds, data.MonitoredSeconds) / data.MonitoredSeconds))
            : null;

        var rttSamples = minutes.Sum(m => m.RttSamples);
        // A sample-weighted average over all minutes, not a mean of per-minute averages; null when
        // there are no samples.
        data.AvgRttMs = rttSamples > 0 ? minutes.Sum(m => m.SumRttMs) / rttSamples : null;
        data.MaxRttMs = minutes.Count > 0 && minutes.Any(m => m.RttSamples > 0)
            ? minutes.Max(m => m.MaxRttMs) : null;
        var dnsSamples = minutes.Sum(m => m.DnsSamples);
        data.AvgDnsMs = dnsSamples > 0 ? minutes.Sum(m => m.SumDnsMs) / dnsSamples : null;

        // Sources are ordered by clipped outage seconds, largest first.
        data.OutageSources = outages.GroupBy(e => e.Source)
            .Select(g => new SourceSummary(g.Key, g.Count(), g.Sum(e => Overlap(
                e.StartUtc, e.EndUtc ?? toUtc, fromUtc, toUtc))))
            .OrderByDescending(s => s.Seconds).ToList();

        // Day rollup in the report's zone.
        // SpecifyKind makes the conversion treat the stored time as UTC whatever Kind it carries.
        DateOnly LocalDate(DateTime utc) =>
            DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), data.Zone));
        // Keyed by local date and sorted, so the rows come out in date order; a missing date reads
        // as all zeros.
        var days = new SortedDictionary<DateOnly, (double Mon, double Down, int Out, int Slow, double RttSum, int RttN)>();
        foreach (var m in minutes)
        {
            var d = LocalDate(m.MinuteUtc);
            var cur = days.GetValueOrDefault(d);
            days[d] = (cur.Mon + (m.Rounds > 0 ? 60 : 0), cur.Down, cur.Out, cur.Slow,
                cur.RttSum + m.SumRttMs, cur.RttN + m.RttSamples);
        }
        foreach (var e in events)
        {
            var start = e.StartUtc < fromUtc ? fromUtc : e.StartUtc;
            var end = (e.EndUtc ?? toUtc) > toUtc ? toUtc : e.EndUtc ?? toUtc;
            var first = true;
            // Splits each clipped event at local midnights. An outage from 23:30 to 00:45 gives
            // 1800 s on the first day and 2700 s on the next. The `first` flag adds the event to
            // the count only on its start day. Because the condition is <=, a zero-length event
            // still runs once and is counted.
            for (var cursor = start; cursor <= end;)
            {
                var date = LocalDate(cursor);
                // The local midnight is converted back to UTC, so segment lengths follow the
                // zone's actual day boundaries.
                var nextMidnight = TimeZoneInfo.ConvertTimeToUtc(date.AddDays(1).ToDateTime(TimeOnly.MinValue), data.Zone);
                var segEnd = nextMidnight < end ? nextMidnight : end;
                var cur = days.GetValueOrDefault(date);
                var seconds = Math.Max(0, (segEnd - cursor).TotalSeconds);
                days[date] = e.Kind == EventKind.Outage
                    ? (cur.Mon, cur.Down + seconds, cur.Out + (first ? 1 : 0), cur.Slow, cur.RttSum, cur.RttN)
                    : (cur.Mon, cur.Down, cur.Out, cur.Slow + (first ? 1 : 0), cur.RttSum, cur.RttN);
                first = false;
                if (segEnd >= end) break;
                cursor = segEnd;
            }
        }
        // Daily down time is capped at that day's monitored seconds. A day with events but no
        // monitored minutes therefore shows 0 down but keeps its counts. Average RTT is null
        // without samples.
        data.Days = days.Select(kv => new DayRow(kv.Key, kv.Value.Mon, Math.Min(kv.Value.Down, kv.Value.Mon),
            kv.Value.Out, kv.Value.Slow, kv.Value.RttN > 0 ? kv.Value.RttSum / kv.Value.RttN : null)).ToList();

        data.Method = MethodLines(settings);
        return data;
    }

    /// <summary>The "how to read this report" method paragraphs.</summary>
    public static List<string> MethodLines(AppSettings s) =>
    [
        $"Every {s.ClampedInterval} seconds this computer pinged its router and {s.PingTargets.Count} public internet addresses ({string.Join(", ", s.PingTargets)}), asked its own DNS server to look up a name, and about every third round fetched a small web page.",
        $"A round counted as down when no internet address and no web page answered. An outage was logged after {s.FailRoundsToOpenOutage} failed rounds in a row and ended after {s.OkRoundsToCloseOutage} good rounds.",
        $"A slowdown was logged when the delay stayed above {s.SlowRttMs} ms (or most pings were lost) for {s.SlowRoundsToOpen} rounds in a row.",
        "\"Likely source\" compares the router with the internet: if the router answered but the internet did not, the fault is beyond the router (provider); if the router did not answer, it is between this computer and the router.",
    ];

    /// <summary>Intersection in seconds, clipped to zero.</summary>
    public static double Overlap(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd)
    {
        // Example: 10:00–10:30 against 10:15–11:00 overlaps from 10:15 to 10:30, giving 900 s;
        // disjoint intervals give 0.
        var start = aStart > bStart ? aStart : bStart;
        var end = aEnd < bEnd ? aEnd : bEnd;
        return end > start ? (end - start).TotalSeconds : 0;
    }

    /// <summary>Compact human duration: <c>3 h 20 min</c>, <c>12 min 05 s</c>, <c>40 s</c>.</summary>
    public static string Duration(double seconds)
    {
        // Rounds to whole seconds and turns negatives into 0. For example, 12005 s gives "3 h 20
        // min" with the seconds dropped, and 725 s gives "12 min 05 s".
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} min {t.Seconds:00} s";
        return $"{t.Seconds} s";
    }
}
