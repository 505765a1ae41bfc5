using OutageLog.Core.Alerts;
using OutageLog.Core.Config;
using OutageLog.Core.Detection;
using OutageLog.Core.Licensing;
using OutageLog.Core.Probing;
using OutageLog.Core.Reporting;
using OutageLog.Core.Storage;
using Serilog;
using SOLMEVIO.Tools;

namespace OutageLog.Core.Engine;

/// <summary>
/// The always-on part: checks the line every few seconds, keeps the running minutes, records what happens, sends the
/// alarms that are due, and writes the status file.
/// </summary>
/// <remarks>
/// Everything the application reads — the log, the settings, how wide a window it is allowed — goes through a small seam
/// (<see cref="IRoundProbe"/> for the checking, <see cref="OutageStore"/> for the log) and through two plain functions that
/// are asked again on every round, so changing a setting means no restart. Errors from the log are caught here and never
/// stop the loop; the next round tries again.
/// </remarks>
public sealed class MonitorEngine
{
    private readonly IRoundProbe _probe;
    private readonly Func<AppSettings> _settings;
    private readonly Func<Plan> _plan;
    private readonly OutageStore _store;
    private readonly IAlertSink? _alerts;
    private readonly string _version;
    private readonly Func<string> _licenseText;
    private readonly Func<DateTime> _clock;
    private readonly string? _statusPath;
    private readonly OutageDetector _detector;
    /// <summary>
    /// The detector holds this same options object. StepAsync rewrites its thresholds from the
    /// settings on every round, so a changed setting reaches the detector without a restart.
    /// </summary>
    private readonly DetectorOptions _detectorOptions = new();

    private MinuteStat? _minute;
    private DateTime? _lastRoundUtc;
    private RoundState? _lastState;
    private FaultSource _lastSource;
    private DateTime _stateSince;
    private long _rounds;
    /// <summary>
    /// MinValue makes the first round pass the 30-second checks at once, so its heartbeat, minute
    /// row and alarm sweep happen straight away.
    /// </summary>
    private DateTime _lastPersist = DateTime.MinValue;
    private DateTime _lastPrune = DateTime.MinValue;
    private DateTime _lastAlertCheck = DateTime.MinValue;
    private string? _notice;
    private RoundResult? _last;
    private RoundInput? _lastInput;

    /// <param name="probe">Performs one round's checks. A test provides fake readings.</param>
    /// <param name="settings">Read again on every round, so changing a setting needs no restart.</param>
    /// <param name="plan">How wide a window the user is allowed to see.</param>
    /// <param name="store">The log.</param>
    /// <param name="alerts">The e-mail path, or <see langword="null"/> when alarms are not wanted.</param>
    /// <param name="version">The app's version, shown in the file the GUI reads.</param>
    /// <param name="licenseText">What the licence permits this moment, and until when.</param>
    /// <param name="clock">What the time is, for the tests.</param>
    /// <param name="statusPath">Where the status file goes, or <see langword="null"/> for the program folder.</param>
    public MonitorEngine(IRoundProbe probe, Func<AppSettings> settings, Func<Plan> plan, OutageStore store, IAlertSink? alerts, string version, Func<string>? licenseText = null, Func<DateTime>? clock = null, string? statusPath = null)
    {
        _probe = probe;
        _settings = settings;
        _plan = plan;
        _store = store;
        _alerts = alerts;
        _version = version;
        _licenseText = licenseText ?? (() => "");
        _clock = clock ?? (() => DateTime.UtcNow);
        _statusPath = statusPath;
        _detector = new OutageDetector(_detectorOptions);
    }

    /// <summary>The most recent reading, or <see langword="null"/> before the first round.</summary>
    public RoundResult? LastResult => _last;

    /// <summary>
    /// How long without any round before time away is recorded rather than bridged: six intervals, and never less than a
    /// minute, so a slow probe round never counts as time away.
    /// </summary>
    private TimeSpan GapThreshold => TimeSpan.FromSeconds(Math.Max(60, 6L * _settings().ClampedInterval));

    /// <summary>
    /// The service's part: close any episode that run left open, record the time away since the last round, and write the
    /// first-run date.
    /// </summary>
    /// <remarks>
    /// Every step writes to the log, and the log may be locked, gone, or unwritable — an anti-virus program holding it, a
    /// sync client replacing the file underneath, a permissions change made while the service was off. A step that fails is
    /// logged (so a support request says what went wrong), remembered so the status file can say so, and the next step and
    /// the next round go on as if nothing had gone wrong: without that guard one locked table stopped every round from the
    /// very first.
    /// </remarks>
    public Task StartAsync()
    {
        var now = _clock();
        // The old heartbeat is read before anything writes a new one. It is the last moment the
        // previous run was known to be alive, and both the closing of open episodes and the gap
        // depend on it.
        var previousHeartbeat = Safe(() => _store.Heartbeat());

        // Episodes the previous run left open end where that run was known to be alive.
        foreach (var kind in new[] { EventKind.Outage, EventKind.Slowdown })
        {
            var open = Safe(() => _store.OpenEvent(kind));
            if (open is not null)
            {
                // The episode ends at the last heartbeat, which can be up to 30 seconds behind the
                // real stop. A missing heartbeat, or one not after the start, gives a zero-length
                // episode rather than one that ends before it began.
                open.EndUtc = previousHeartbeat is { } hb && hb > open.StartUtc ? hb : open.StartUtc;
                // AnnounceAsync looks for "Monitoring stopped" in the detail to withhold the
                // alarm, so this wording and that check must change together.
                open.Detail = (open.Detail + " Monitoring stopped while this was going on.").Trim();
                Safe(() => _store.UpdateEvent(open));
            }
        }

        // A first run has no heartbeat, so no gap is recorded. With a 5-second interval the
        // threshold is max(60, 30) = 60 seconds; with a 20-second interval it is 120.
        if (previousHeartbeat is { } previous && now - previous > GapThreshold)
        {
            Safe(() => _store.AddGap(new GapRecord(previous, now, "OutageLog was not running (computer off, asleep, or the service was stopped).")));
        }

        Safe(() => _store.SetHeartbeat(now));
        if (Safe(() => _store.GetMeta(OutageStore.FirstRunKey)) is null)
        {
            Safe(() => _store.SetMeta(OutageStore.FirstRunKey, OutageStore.Text(now)));
        }
        _lastRoundUtc = now;
        // Prune also sets _lastPrune, so the hourly prune in StepAsync counts from start-up.
        Prune(now);

        return Task.CompletedTask;
    }

    /// <summary>
    /// One check round, fully processed: the running minutes, the log, the alarms, and the status file. Never throws —
    /// probing problems arrive inside the <see cref="RoundResult"/>, and log trouble lands in <c>Notice</c> and the next
    /// round tries again.
    /// </summary>
    public async Task<RoundResult> StepAsync(CancellationToken ct)
    {
        var now = _clock();
        var settings = _settings();
        _detectorOptions.FailRoundsToOpenOutage = settings.FailRoundsToOpenOutage;
        _detectorOptions.OkRoundsToCloseOutage = settings.OkRoundsToCloseOutage;
        _detectorOptions.SlowRoundsToOpen = settings.SlowRoundsToOpen;
        _detectorOptions.NormalRoundsToCloseSlow = settings.NormalRoundsToCloseSlow;

        // This uses the same threshold as start-up, measured from the last round rather than the
        // last heartbeat.
        if (_lastRoundUtc is { } prev && now - prev > GapThreshold)
        {
            // Sleep or pause: close whatever was open, record the time just as time away (probing nothing meanwhile), and
            // start over with the state rather than carrying an old "down" forward as if it were still true.
            Persist(_detector.CloseAll(prev, "Monitoring was interrupted while this was going on."));
            // The unfinished minute is written and dropped, so the next round starts a fresh row
            // instead of adding to a minute from before the gap.
            FlushMinute(keep: false);
            Safe(() => _store.AddGap(new GapRecord(prev, now, "OutageLog could not watch (computer asleep or the program was paused).")));
            // Clearing the state makes the next round count as a change, so _stateSince restarts
            // at the first reading after the gap.
            _lastState = null;
        }

        var input = await _probe.MeasureAsync(now, false, ct).ConfigureAwait(false);
        var result = Classifier.Classify(input, new ClassifierOptions { SlowRttMs = settings.SlowRttMs });
        _last = result;
        _lastInput = input;
        _rounds++;

        // A change of source alone, with the same state, also restarts the "since" time shown in
        // the status file.
        if (_lastState != result.State || _lastSource != result.Source)
        {
            _stateSince = now;
            _lastState = result.State;
            _lastSource = result.Source;
        }

        // Detector changes are written at once, outside the 30-second throttle below, so opening
        // or closing an episode is never held back.
        Persist(_detector.Feed(result));
        AddToMinute(result, now);
        _lastRoundUtc = now;

        // Progress of open episodes and the heartbeat go to disk at most every 30 seconds: a verdict made is never lost, but a
        // close that never happens (the service is killed) takes at most half a minute of it.
        if (now - _lastPersist >= TimeSpan.FromSeconds(30))
        {
            _lastPersist = now;
            foreach (var open in new[] { _detector.OpenOutage, _detector.OpenSlowdown })
            {
                // An Id of 0 means the episode has no row yet, so there is nothing to update.
                // Persist inserts it on its next change.
                if (open is not null && open.Id > 0)
                {
                    Safe(() => _store.UpdateEvent(open));
                }
            }
            Safe(() => _store.SetHeartbeat(now));
            FlushMinute(keep: true);
        }

        if (now - _lastPrune >= TimeSpan.FromHours(1))
        {
            Prune(now);
        }
        // Alarms are swept at most every 30 seconds, on a timer separate from the persist timer.
        if (now - _lastAlertCheck >= TimeSpan.FromSeconds(30))
        {
            _lastAlertCheck = now;
            await SendPendingAlertsAsync(result, now, ct).ConfigureAwait(false);
        }

        WriteStatus(now, stopped: false);
        return result;
    }

    /// <summary>
    /// What the service runs: a round every interval until cancelled, surviving a bad round; closes what is open on the way
    /// out.
    /// </summary>
    /// <remarks>
    /// The whole start-up is guarded, the same as the rounds: the work is to open the log and close what the previous run
    /// left open, and a log that is locked at that moment must not be what stops the service from ever running. Each round
    /// runs under its own cancellation bound of 25 seconds — a round that is still going then is given up on, and the next
    /// one goes ahead.
    /// </remarks>
    public async Task RunAsync(CancellationToken stoppingToken)
    {
        try
        {
            await StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The log refused a write at start-up. Monitoring goes on regardless: the rounds write to the same place and
            // remember and keep going themselves, and the status file says what is wrong.
            Log.Warning(ex, "Start-up bookkeeping failed; monitoring goes on");
            _notice = "Start-up bookkeeping failed: " + ex.GetType().Name;
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var started = _clock();
                try
                {
                    // The round's token is linked to the stopping token, so a stop also cancels
                    // the round in progress. The 25-second bound applies only to this round.
                    using var round = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    round.CancelAfter(TimeSpan.FromSeconds(25));
                    await StepAsync(round.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Only a timeout of this round lands here. On a stop the exception passes to
                    // the outer catch and the loop ends.
                    Log.Warning("A check round took too long and was skipped");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "A check round failed");
                    _notice = "A check round failed: " + ex.GetType().Name;
                }

                // The interval is counted from the start of the round: with a 10-second interval
                // and a 3-second round, the wait is 7 seconds.
                var wait = TimeSpan.FromSeconds(_settings().ClampedInterval) - (_clock() - started);
                if (wait < TimeSpan.FromMilliseconds(500))
                {
                    // A round that runs longer than the interval still leaves half a second before
                    // the next, so the loop never runs without pausing.
                    wait = TimeSpan.FromMilliseconds(500);
                }
                // On a stop, Task.Delay throws OperationCanceledException. The outer catch takes
                // it, and Stop runs in the finally.
                await Task.Delay(wait, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // the service is stopping
        }
        finally
        {
            Stop();
        }
    }

    /// <summary>
    /// Closes whatever episode is open and writes a final heartbeat, so "when did monitoring stop" has an answer for
    /// everything up to that moment. Called on a clean stop.
    /// </summary>
    public void Stop()
    {
        var now = _clock();
        // Episodes close at the stop time with a detail that AnnounceAsync matches ("OutageLog
        // stopped"), so no alarm is sent for them.
        Persist(_detector.CloseAll(now, "OutageLog stopped while this was going on."));
        FlushMinute(keep: false);
        Safe(() => _store.SetHeartbeat(now));
        WriteStatus(now, stopped: true);
    }

    /// <summary>Adds a round to the current from-the-clock minute, closing that minute's row first when the round is in a new minute.</summary>
    private void AddToMinute(RoundResult r, DateTime now)
    {
        var minute = MinuteStat.MinuteOf(now);
        if (_minute is not null && _minute.MinuteUtc != minute)
        {
            var done = _minute;
            Safe(() => _store.SaveMinute(done));
            _minute = null;
        }
        _minute ??= new MinuteStat { MinuteUtc = minute };
        _minute.Add(r);
    }

    /// <summary>Writes the running minute. <paramref name="keep"/> continues adding to the same row next round.</summary>
    private void FlushMinute(bool keep = false)
    {
        if (_minute is null)
        {
            return;
        }
        var m = _minute;
        // With keep set, the row is saved now and saved again later, including the rounds still to
        // come in the same minute.
        Safe(() => _store.SaveMinute(m));
        if (!keep)
        {
            _minute = null;
        }
    }

    /// <summary>
    /// Puts a batch of detector news into the log: a new episode is inserted, a changed one updated, and one that has no row
    /// yet is inserted.
    /// </summary>
    private void Persist(IReadOnlyList<DetectorChange> changes)
    {
        foreach (var change in changes)
        {
            var e = change.Event;
            if (change.Type == ChangeType.Opened)
            {
                Safe(() => _store.InsertEvent(e));
            }
            else if (e.Id == 0)
            {
                // An episode with no row yet.
                Safe(() => _store.InsertEvent(e));
            }
            else
            {
                Safe(() => _store.UpdateEvent(e));
            }
            Log.Information("{Kind} {Change}: {Source} {Start:u}{End}", e.Kind, change.Type, e.Source, e.StartUtc, e.EndUtc is { } end ? " to " + end.ToString("u") : "");
        }
    }

    /// <summary>Drops rows past the history window; a plan that keeps everything passes no window and deletes nothing.</summary>
    private void Prune(DateTime now)
    {
        _lastPrune = now;
        // The window is read from the plan on every prune, so a licence change narrows or widens
        // it at the next hourly prune.
        if (_plan().HistoryDays is { } days)
        {
            Safe(() => _store.Prune(now - TimeSpan.FromDays(days)));
        }
    }

    /// <summary>
    /// Sends the alarms that have now become due: a closed episode past the configured minimum, at most once (the flag lives
    /// in the log, so a restart cannot repeat it), and nothing at all for episodes that happened while monitoring was not
    /// running, because those are recovered and plainly marked, not discovered.
    /// </summary>
    /// <remarks>
    /// A failed send does NOT set <c>Alerted</c>, so the same episode is re-tried next sweep — the user gets the email when
    /// the server comes back, instead of silently losing the alarm. A slowdown gets the same treatment.
    /// </remarks>
    private async Task SendPendingAlertsAsync(RoundResult last, DateTime now, CancellationToken ct)
    {
        // No sweep runs on a round that found the line down. Nothing is marked, so pending alarms
        // wait for the next round that is not down.
        if (_alerts is null || !_plan().Alerts || last.State == RoundState.Down)
        {
            return;
        }
        var rules = _settings().Alerts;
        var local = TimeZoneInfo.Local;

        // Times in the message are the computer's local time; the log holds UTC.
        string Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, local).ToString("yyyy-MM-dd HH:mm:ss");

        // Outages are asked for over the last 24 hours. A failed read gives an empty list, and the
        // sweep is tried again 30 seconds later.
        var pending = Safe(() => _store.UnalertedClosedOutages(now - TimeSpan.FromHours(24))) ?? [];
        foreach (var e in pending)
        {
            var seconds = (e.EndUtc!.Value - e.StartUtc).TotalSeconds;
            await AnnounceAsync(e, seconds, rules.OutageMinutesBeforeAlert, rules.WantsSource(e.Source), () => new AlertMessage
            {
                Title = $"Internet was down for {ReportBuilder.Duration(seconds)}",
                Body = $"Outage from {Local(e.StartUtc)} to {Local(e.EndUtc!.Value)}. Most likely place: {FaultSourceText.Plain(e.Source)}. {FaultSourceText.Reason(e.Source)}",
                TimeUtc = now
            }, ct).ConfigureAwait(false);
        }

        // With slowdown alarms off, closed slowdowns are left unmarked rather than marked as not
        // wanted.
        if (!rules.OnSlowdown)
        {
            return;
        }
        // Slowdowns are looked up over the last hour only, against 24 hours for outages.
        var recent = Safe(() => _store.UnalertedClosed(EventKind.Slowdown, now - TimeSpan.FromHours(1))) ?? [];
        foreach (var e in recent)
        {
            var seconds = (e.EndUtc!.Value - e.StartUtc).TotalSeconds;
            // Slowdowns pass wanted as true, so the per-source choice applies to outages only.
            await AnnounceAsync(e, seconds, rules.SlowdownMinutesBeforeAlert, true, () => new AlertMessage
            {
                Title = $"Internet was slow for {ReportBuilder.Duration(seconds)}",
                Body = $"Slowdown from {Local(e.StartUtc)} to {Local(e.EndUtc!.Value)}. Most likely place: {FaultSourceText.Plain(e.Source)}. {e.Detail}".TrimEnd(),
                TimeUtc = now
            }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Sends one alarm when it is wanted and the episode is past the minimum; marks the episode only when the send succeeds or the alarm is not wanted. Returns whether the episode is now marked.</summary>
    private async Task<bool> AnnounceAsync(EventRecord e, double seconds, int minMinutes, bool wanted, Func<AlertMessage> message, CancellationToken ct)
    {
        // These match the phrases that StartAsync, StepAsync and Stop add to the detail. The match
        // is case-sensitive, so rewording either side stops the alarm from being withheld.
        var monitorOff = e.Detail.Contains("Monitoring stopped", StringComparison.Ordinal)
            || e.Detail.Contains("interrupted", StringComparison.Ordinal)
            || e.Detail.Contains("OutageLog stopped", StringComparison.Ordinal);
        // The minimum is compared in seconds: a 5-minute minimum needs at least 300, so a
        // 299-second episode is marked without sending a mail.
        if (wanted && !monitorOff && seconds >= minMinutes * 60)
        {
            // The message is built only here, so an alarm that is not sent never formats its text.
            var sent = await _alerts!.SendAsync(message(), ct).ConfigureAwait(false);
            if (!sent)
            {
                // The sink said the message didn't go. Don't mark the row as alerted; the next sweep re-tries it.
                return false;
            }
        }

        // Either the alarm was sent, or the rule didn't ask for it (the alarm is turned off, the episode is too short, or
        // monitoring was not running during it). Only a failed send leaves the row unmarked so the next sweep retries.
        e.Alerted = true;
        Safe(() => _store.UpdateEvent(e));
        return true;
    }

    /// <summary>Writes the status file, built from this round and the current detector state.</summary>
    private void WriteStatus(DateTime now, bool stopped)
    {
        // _last is read once, so every field describes the same round.
        var last = _last;
        var plan = _plan();
        var status = new ServiceStatus
        {
            HeartbeatUtc = now,
            Stopped = stopped,
            Version = _version,
            PlanName = plan.Name,
            LicenseText = _licenseText(),
            IntervalSeconds = _settings().ClampedInterval,
            State = last?.State.ToString() ?? "Starting",
            Source = last is { State: not RoundState.Online } ? FaultSourceText.Plain(last.Source) : "",
            StateNote = last?.Note ?? "",
            StateSinceUtc = _stateSince == default ? now : _stateSince,
            InternetRttMs = last?.InternetRttMs,
            GatewayRttMs = last?.GatewayRttMs,
            DnsMs = last?.DnsMs,
            HttpMs = last?.HttpMs,
            PingsOk = last?.PingsOk ?? 0,
            PingsTotal = last?.PingsTotal ?? 0,
            AdapterName = _lastInput?.AdapterName ?? "",
            GatewayAddress = _lastInput?.GatewayAddress ?? "",
            OpenOutageStartUtc = _detector.OpenOutage?.StartUtc,
            OpenOutageSource = _detector.OpenOutage is { } open ? FaultSourceText.Plain(open.Source) : null,
            OpenSlowdownStartUtc = _detector.OpenSlowdown?.StartUtc,
            Rounds = _rounds,
            Notice = _notice
        };
        StatusFile.Write(status, _statusPath);
    }

    /// <summary>
    /// Runs a log operation, returning <see langword="null"/> (and remembering what happened) when the log could not be
    /// written: a permissions change, an anti-virus hold, a sync tool in the way, a disk gone. The monitor keeps checking
    /// either way; this is what stops one refused write from ending everything, while the status file's <c>Notice</c>
    /// reports that the record has gaps and why. An exception that is not one of those failure types (a genuine bug) is not
    /// caught here: it goes up to the service loop, which logs it and carries on.
    /// </summary>
    private T? Safe<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
        {
            // The record is now short as long as this lasts, and the windows, the status file and a support request all
            // need to know that; "logged and dropped" is not enough when the dropping goes on for hours.
            _notice = "The log could not be written: " + ex.GetType().Name;
            Log.Warning("Log write failed ({Type})", ex.GetType().Name);
            // For an unconstrained T, T? on a value type is T itself, so a failed call returns
            // that type's default (false or 0), not null. Only a reference or nullable result can
            // be tested for null.
            return default;
        }
    }

    /// <summary>A log operation with no result to keep; the same guard as <see cref="Safe{T}(Func{T})"/>.</summary>
    private void Safe(Action action) => Safe<bool>(() => { action(); return true; });
}
