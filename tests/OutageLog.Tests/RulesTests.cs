/*
 * Unit tests, with no network, for the rules monitoring rests on. They cover how Classifier places
 * a round's fault and how OutageDetector turns a stream of rounds into opened and closed events.
 * They also cover how PlanPolicy maps a tier and feature values to a Plan, and how OutageStore
 * queries and prunes. Further tests check how MinuteStat sums rounds, how DnsClient builds and
 * reads packets, how the logging key is chosen, and how settings are cleaned on save and reread
 * through SettingsCache. Every time is anchored on the fixed instant T, so results never depend on
 * the clock.
 */
using OutageLog.Core.Config;
using OutageLog.Core.Detection;
using OutageLog.Core.Licensing;
using OutageLog.Core.Logging;
using OutageLog.Core.Probing;
using OutageLog.Core.Storage;
using SOLMEVIO.Tools;

namespace OutageLog.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RulesTests
{
    static readonly DateTime T = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Classifier_places_the_fault()
    {
        // SlowRttMs = 200 is the limit the slow cases below are measured against.
        RoundResult C(RoundInput r) => Classifier.Classify(r, new ClassifierOptions { SlowRttMs = 200 });
        Assert.Equal((RoundState.Online, FaultSource.None), Pair(C(Rounds.Online(T))));
        // A round with no link is blamed on this computer.
        Assert.Equal((RoundState.Down, FaultSource.Local), Pair(C(new RoundInput { HasLink = false })));
        Assert.Equal((RoundState.Down, FaultSource.Provider), Pair(C(Rounds.Down(T))));
        var routerGone = Rounds.Down(T);
        routerGone.Gateway = new PingResult("gw", false, null);
        // Once the router stops answering, the fault is local. If the router never answered at
        // all, as set next, its silence proves nothing and the source becomes Unknown.
        Assert.Equal((RoundState.Down, FaultSource.Local), Pair(C(routerGone)));
        routerGone.GatewayEverAnswered = false;
        Assert.Equal((RoundState.Down, FaultSource.Unknown), Pair(C(routerGone)));
        var noNames = Rounds.Online(T);
        noNames.DnsOk = false;
        // Pings pass but name lookup fails, so the round is Down with DNS as the source.
        Assert.Equal((RoundState.Down, FaultSource.Dns), Pair(C(noNames)));
        noNames.HttpOk = true; // a page loaded, so names do work
        Assert.Equal(RoundState.Online, C(noNames).State);
        // A 900 ms ping is above the 200 ms limit, so the round is Slow and the note quotes the
        // figure.
        var slow = C(Rounds.Slow(T));
        Assert.Equal((RoundState.Slow, FaultSource.Provider), Pair(slow));
        Assert.Equal("Slow: ping 900 ms.", slow.Note);
        var lossy = Rounds.Online(T);
        lossy.Internet[1] = lossy.Internet[2] = new PingResult("x", false, null);
        // Losing two of three internet pings also counts as slow, and the note states the loss.
        Assert.Equal("Slow: 2 of 3 pings lost.", C(lossy).Note);
        lossy.Gateway = new PingResult("gw", true, 150);
        // With the router itself replying slowly (150 ms), the same losses are blamed on this
        // side.
        Assert.Equal(FaultSource.Local, C(lossy).Source);
    }

    static (RoundState, FaultSource) Pair(RoundResult r) => (r.State, r.Source);

    /// <summary>
    /// Builds a result at T plus the given second. Only Down rounds carry a note, and rtt stays
    /// null unless given, as on a failed round.
    /// </summary>
    static RoundResult R(int second, RoundState state, FaultSource source = FaultSource.Provider, int? rtt = null) =>
        new(T.AddSeconds(second), state, source, rtt, null, null, null, 0, 3, true, state == RoundState.Down ? "down" : "");

    [Fact]
    public void Detector_opens_on_consecutive_bad_rounds_and_closes_on_healthy_ones()
    {
        // Worked: default options open an outage after three Down rounds in a row. The Slow round
        // at 10 s resets the count begun at 0 s, so the run 15, 20, 25 opens the outage at 25 with
        // its start at 15 s. The source is Local, not the Provider of the run's first round.
        var d = new OutageDetector();
        // A healthy (even slow) round in between restarts the count.
        d.Feed(R(0, RoundState.Down));
        d.Feed(R(5, RoundState.Down));
        d.Feed(R(10, RoundState.Slow));
        Assert.Empty(d.Feed(R(15, RoundState.Down)));
        d.Feed(R(20, RoundState.Down, FaultSource.Local));
        var opened = d.Feed(R(25, RoundState.Down, FaultSource.Local)).Single();
        Assert.Equal((ChangeType.Opened, T.AddSeconds(15), FaultSource.Local), (opened.Type, opened.Event.StartUtc, opened.Event.Source));
        Assert.Empty(d.Feed(R(30, RoundState.Online)));
        // The second Online round closes the outage. Its end is the first healthy round (30 s),
        // and Rounds counts the three Down rounds.
        var closed = d.Feed(R(35, RoundState.Online)).Single();
        Assert.Equal((ChangeType.Closed, T.AddSeconds(30), 3), (closed.Type, closed.Event.EndUtc, closed.Event.Rounds));
        Assert.Null(d.OpenOutage);
    }

    [Fact]
    public void Detector_tracks_slowdowns_apart_and_closes_everything_on_stop()
    {
        // Here three Slow rounds open a slowdown and four non-slow rounds close it.
        var d = new OutageDetector(new DetectorOptions { SlowRoundsToOpen = 3, NormalRoundsToCloseSlow = 4 });
        for (var i = 0; i < 2; i++) d.Feed(R(i * 5, RoundState.Slow, rtt: 300 + i));
        // WorstRttMs keeps the highest of 300, 301 and 250, so it is 301 even though the round
        // that opened the slowdown was faster.
        var opened = d.Feed(R(10, RoundState.Slow, rtt: 250)).Single();
        Assert.Equal((EventKind.Slowdown, 301), (opened.Event.Kind, opened.Event.WorstRttMs));
        // Down rounds count toward closing a slowdown, but three are not enough here.
        for (var i = 0; i < 3; i++) d.Feed(R(15 + i * 5, RoundState.Down));
        // The same three Down rounds meet the default outage threshold, so an outage and a
        // slowdown are open at once.
        Assert.NotNull(d.OpenOutage);
        Assert.NotNull(d.OpenSlowdown);
        // CloseAll ends every open event at the given time and appends the reason to its detail.
        var closed = d.CloseAll(T.AddSeconds(40), "stopped");
        Assert.Equal(2, closed.Count);
        Assert.All(closed, c => Assert.Equal(T.AddSeconds(40), c.Event.EndUtc));
        Assert.EndsWith("stopped", closed[0].Event.Detail);
    }

    [Fact]
    public void Plan_policy_reads_the_tier_then_the_features()
    {
        // Free ignores the feature lookup and returns the shared Plan.Free instance.
        Assert.Same(Plan.Free, PlanPolicy.For(AppLicenseTier.Free, _ => "true"));
        // Trial gets everything even when every feature reads false.
        Assert.Equal(Plan.Everything("Trial"), PlanPolicy.For(AppLicenseTier.Trial, _ => "false"));
        // A licensed tier with no feature values falls back to Business with no history limit
        // (null).
        Assert.Equal(new Plan("Business", null, true, true, true, true), PlanPolicy.For(AppLicenseTier.Licensed, _ => null));
        var home = PlanPolicy.For(AppLicenseTier.Licensed, f => f switch { PlanPolicy.BrandingFeature => "false", PlanPolicy.HistoryFeature => "30", PlanPolicy.AlertsFeature => "yes", _ => null });
        // Once feature values are given, the plan is Home and the history value becomes its day
        // count.
        Assert.Equal(new Plan("Home", 30, true, false, false, true), home);
        // " Unlimited " with spaces is read as no limit, and a negative count gives 7 instead.
        Assert.Null(PlanPolicy.Days(" Unlimited "));
        Assert.Equal(7, PlanPolicy.Days("-5"));
    }

    [Fact]
    public void Store_queries_overlap_open_events_gaps_and_prune()
    {
        using var data = new DataFolder();
        using var store = OutageStore.OpenReadWrite(data.File("outagelog.db"));
        var old = new EventRecord { Kind = EventKind.Outage, StartUtc = T.AddDays(-10), EndUtc = T.AddDays(-10).AddMinutes(5) };
        var open = new EventRecord { Kind = EventKind.Outage, StartUtc = T.AddDays(-9) };
        var slow = new EventRecord { Kind = EventKind.Slowdown, StartUtc = T.AddHours(-1), EndUtc = T.AddMinutes(-50) };
        foreach (var e in new[] { old, open, slow }) store.InsertEvent(e);
        // Events returns the events that overlap the window. open overlaps because it has no end,
        // while old ended days before the window starts.
        Assert.Equal(new[] { open.Id, slow.Id }, store.Events(T.AddHours(-2), T).Select(e => e.Id));
        Assert.Equal(slow.Id, store.Events(T.AddHours(-2), T, EventKind.Slowdown).Single().Id);
        Assert.Equal(open.Id, store.OpenEvent(EventKind.Outage)!.Id);
        // Only old is a closed outage: open has no end, and slow is not an outage.
        Assert.Equal(old.Id, store.UnalertedClosedOutages(T.AddDays(-11)).Single().Id);
        old.Alerted = true;
        // UpdateEvent stores the Alerted flag, so the next query skips this event.
        store.UpdateEvent(old);
        Assert.Empty(store.UnalertedClosedOutages(T.AddDays(-11)));

        store.AddGap(new GapRecord(T, T, "zero length is dropped"));
        store.AddGap(new GapRecord(T.AddDays(-8), T.AddDays(-8).AddHours(1), "off"));
        Assert.Single(store.Gaps(T.AddDays(-30), T.AddDays(1)));
        store.SaveMinute(new MinuteStat { MinuteUtc = T.AddDays(-8), Rounds = 1 });
        store.SaveMinute(new MinuteStat { MinuteUtc = T, Rounds = 1 });
        // DataSpan spans the first and last saved minute.
        Assert.Equal((T.AddDays(-8), T), store.DataSpan());

        // Old rows go; the open outage stays whatever its age.
        Assert.Equal(3, store.Prune(T.AddDays(-7)));
        Assert.Equal(open.Id, store.OpenEvent(EventKind.Outage)!.Id);
    }

    [Fact]
    public void A_minute_sums_its_rounds()
    {
        // MinuteOf drops the seconds, so 59.9 s past T still maps to T.
        var m = new MinuteStat { MinuteUtc = MinuteStat.MinuteOf(T.AddSeconds(59.9)) };
        Assert.Equal(T, m.MinuteUtc);
        m.Add(R(0, RoundState.Slow, rtt: 300) with { DnsMs = 10 });
        m.Add(R(5, RoundState.Online, rtt: 100));
        m.Add(R(10, RoundState.Down));
        // Worked: there are three rounds, one Down and one Slow. The Down round has no RTT, so two
        // samples sum to 300 + 100 = 400 with a maximum of 300. Only the first round carried a DNS
        // time.
        Assert.Equal((3, 1, 1, 400d, 2, 300, 10d, 1), (m.Rounds, m.DownRounds, m.SlowRounds, m.SumRttMs, m.RttSamples, m.MaxRttMs, m.SumDnsMs, m.DnsSamples));
    }

    [Fact]
    public void Dns_query_and_response_parsing()
    {
        // The name's trailing dot is accepted, and the packet begins with the id that was passed
        // in.
        var q = DnsClient.BuildQuery(0x1234, "www.example.com.");
        Assert.Equal(new byte[] { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'w' }, q.Take(14));
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1 }, q.Skip(q.Length - 5));
        // An empty label between two dots is refused.
        Assert.Throws<ArgumentException>(() => DnsClient.BuildQuery(1, "a..b"));
        var reply = (byte[])q.Clone();
        // These two bytes turn the copy into a reply, setting the response flag and a response
        // code of 3, which ParseResponse returns.
        reply[2] |= 0x80;
        reply[3] = 0x83;
        Assert.Equal(3, DnsClient.ParseResponse(reply, 0x1234));
        // A reply whose id differs from the one sent gives null.
        Assert.Null(DnsClient.ParseResponse(reply, 0x1235));
        Assert.Null(DnsClient.ParseResponse(q, 0x1234)); // a query, not a response
        // A buffer shorter than the 12-byte DNS header gives null.
        Assert.Null(DnsClient.ParseResponse(new byte[11], 0));
    }

    [Fact]
    public void AutoTicket_uses_the_override_then_the_embedded_key_and_only_project_keys()
    {
        // A trimmed override with the at_ prefix wins over the embedded key. An override of only
        // the prefix is ignored, and an embedded key without the prefix yields null.
        Assert.Equal("at_env", AutoTicketLogging.ResolveKey("at_baked", " at_env "));
        Assert.Equal("at_baked", AutoTicketLogging.ResolveKey("at_baked", "at_"));
        Assert.Null(AutoTicketLogging.ResolveKey("xx_baked", null));
        // With only an unprefixed key, no sink is added and added comes back false.
        AutoTicketLogging.AddAutoTicket(new Serilog.LoggerConfiguration(), "app", "1.0.0", null, "sk_wrong", null, out var added);
        Assert.False(added);
        AutoTicketLogging.AddAutoTicket(new Serilog.LoggerConfiguration(), "app", "1.0.0", "at_key", null, null, out added);
        Assert.True(added);
    }

    [Fact]
    public void Settings_save_load_and_sanitize()
    {
        using var data = new DataFolder();
        // With no settings file in the fresh folder, Load returns the defaults.
        Assert.Equal(new AppSettings().PingTargets, SettingsStore.Load().PingTargets);
        var s = new AppSettings { IntervalSeconds = 1, PingTargets = new() { " 10.0.0.9 ", "10.0.0.9", "" }, WebTargets = new() { "ftp://x", "HTTPS://ok.example/" } };
        s.Alerts.OnDns = false;
        s.Alerts.SlowdownMinutesBeforeAlert = 0;
        SettingsStore.Save(s);
        var loaded = SettingsStore.Load();
        // Worked: an interval of 1 is raised to 3. After trimming, the duplicate and blank targets
        // go. The ftp address is dropped, while the upper-case HTTPS one is kept as typed, and 0
        // minutes before a slowdown alert becomes 1.
        Assert.Equal(3, loaded.IntervalSeconds);
        Assert.Equal(new[] { "10.0.0.9" }, loaded.PingTargets);
        Assert.Equal(new[] { "HTTPS://ok.example/" }, loaded.WebTargets);
        Assert.Equal(1, loaded.Alerts.SlowdownMinutesBeforeAlert);
        // Turning off OnDns removes only the DNS source from alerts.
        Assert.False(loaded.Alerts.WantsSource(FaultSource.Dns));
        Assert.True(loaded.Alerts.WantsSource(FaultSource.Provider));

        var cache = new SettingsCache();
        // The cache reads the saved file first, so the later change can be seen.
        Assert.Equal(3, cache.Get().IntervalSeconds);
        File.WriteAllText(Paths.SettingsFile, "{ not json");
        // The write time is moved a minute ahead so that the cache sees the file as changed.
        File.SetLastWriteTimeUtc(Paths.SettingsFile, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(5, cache.Get().IntervalSeconds); // changed and unreadable: the defaults
    }
}
