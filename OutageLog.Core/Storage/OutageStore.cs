/*
 * Keeps outage and slowdown events, not-monitored gaps, per-minute aggregates and key/value meta
 * in one SQLite connection per instance. Instances come only from OpenReadWrite, which creates the
 * folder and the schema, or OpenReadOnly, which returns null when no file exists yet. Every
 * timestamp is written by Text and read back by Parse, so stored values are fixed-width UTC
 * strings that range queries compare as plain text. SaveMinutes sets the shared _tx field so that
 * SaveMinute commands join its batch transaction; all other writes run as single statements.
 */
using Microsoft.Data.Sqlite;
using OutageLog.Core.Config;
using OutageLog.Core.Detection;
using OutageLog.Core.Probing;

namespace OutageLog.Core.Storage;

/// <summary>
/// The SQLite event store.
///
/// Durability -> rollback journal, never WAL, so no sidecar files are left beside the database.
/// The meta keys Heartbeat and FirstRun are kept alongside the data. Single connection plus short
/// transactions.
/// </summary>
public sealed class OutageStore : IDisposable
{
    public const string HeartbeatKey = "heartbeat_utc";
    public const string FirstRunKey = "first_run_utc";
    /// <summary>
    /// Text and Parse share this format, and it ends in a literal Z. Changing it would stop Parse
    /// reading rows already stored, and it would break the text ordering that the range queries
    /// depend on.
    /// </summary>
    private const string Fmt = "yyyy-MM-ddTHH:mm:ss.fffZ";
    private readonly SqliteConnection _db;
    /// <summary>
    /// This is non-null only while SaveMinutes runs. Microsoft.Data.Sqlite rejects a command on a
    /// connection with a pending transaction unless the command names that transaction, so
    /// SaveMinute attaches this field to its command.
    /// </summary>
    private SqliteTransaction? _tx;

    private OutageStore(SqliteConnection db) => _db = db;

    public static OutageStore OpenReadWrite(string? path = null)
    {
        path ??= Paths.DatabaseFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // With Pooling=False, disposing the store really closes the file. Default Timeout sets the
        // command timeout to 10 seconds.
        var store = new OutageStore(Open($"Data Source={path};Pooling=False;Default Timeout=10"));
        // Migrate runs on every read-write open. It is idempotent because it uses IF NOT EXISTS
        // and INSERT OR IGNORE.
        store.Migrate();
        return store;
    }

    /// <summary>Read-only handle, null when the file does not exist yet (nothing has been recorded).</summary>
    public static OutageStore? OpenReadOnly(string? path = null)
    {
        path ??= Paths.DatabaseFile;
        // Migrate is not run here, because a read-only connection cannot create tables.
        return File.Exists(path)
            ? new OutageStore(Open($"Data Source={path};Mode=ReadOnly;Pooling=False;Default Timeout=10"))
            : null;
    }

    private static SqliteConnection Open(string cs)
    {
        var c = new SqliteConnection(cs);
        c.Open();
        return c;
    }

    /// <summary>
    /// No `PRAGMA journal_mode = WAL` here; keeps the classic rollback journal so the DB
    /// stays self-contained with no sibling sidecar file.
    /// </summary>
    private void Migrate() => Exec("""
        CREATE TABLE IF NOT EXISTS events (
          id INTEGER PRIMARY KEY AUTOINCREMENT, kind INTEGER NOT NULL, start_utc TEXT NOT NULL, end_utc TEXT NULL,
          source INTEGER NOT NULL, rounds INTEGER NOT NULL, worst_rtt_ms INTEGER NULL, detail TEXT NOT NULL DEFAULT '', alerted INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS ix_events_start ON events(start_utc);
        CREATE TABLE IF NOT EXISTS gaps (id INTEGER PRIMARY KEY AUTOINCREMENT, start_utc TEXT NOT NULL, end_utc TEXT NOT NULL, reason TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS minutes (
          minute_utc TEXT PRIMARY KEY, rounds INTEGER NOT NULL, down_rounds INTEGER NOT NULL, slow_rounds INTEGER NOT NULL,
          sum_rtt REAL NOT NULL, rtt_samples INTEGER NOT NULL, max_rtt INTEGER NOT NULL, sum_dns REAL NOT NULL, dns_samples INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS meta (k TEXT PRIMARY KEY, v TEXT NOT NULL);
        INSERT OR IGNORE INTO meta(k, v) VALUES ('schema', '1');
        """);

    // ---- events --------------------------------------------------------------------------

    public long InsertEvent(EventRecord e)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT INTO events(kind,start_utc,end_utc,source,rounds,worst_rtt_ms,detail,alerted) "
            + "VALUES($k,$s,$e,$src,$r,$w,$d,$a); SELECT last_insert_rowid();";
        Bind(cmd, e);
        // The SELECT in the same command text returns the new row id. It is written back into the
        // record so that a later UpdateEvent on the same record targets this row.
        e.Id = (long)cmd.ExecuteScalar()!;
        return e.Id;
    }

    public void UpdateEvent(EventRecord e)
    {
        using var cmd = _db.CreateCommand();
        // This rewrites every column from the record, not only the changed ones. The record must
        // therefore already hold an Id from InsertEvent or from a read.
        cmd.CommandText = "UPDATE events SET kind=$k,start_utc=$s,end_utc=$e,source=$src,rounds=$r,worst_rtt_ms=$w,detail=$d,alerted=$a WHERE id=$id";
        Bind(cmd, e);
        cmd.Parameters.AddWithValue("$id", e.Id);
        cmd.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand cmd, EventRecord e)
    {
        cmd.Parameters.AddWithValue("$k", (int)e.Kind);
        cmd.Parameters.AddWithValue("$s", Text(e.StartUtc));
        // A missing end time is stored as NULL, and an event with a NULL end counts as still open
        // for OpenEvent, Events and Prune.
        cmd.Parameters.AddWithValue("$e", e.EndUtc is { } en ? Text(en) : DBNull.Value);
        cmd.Parameters.AddWithValue("$src", (int)e.Source);
        cmd.Parameters.AddWithValue("$r", e.Rounds);
        cmd.Parameters.AddWithValue("$w", (object?)e.WorstRttMs ?? DBNull.Value);
        // A null Detail is stored as an empty string, because the column is NOT NULL.
        cmd.Parameters.AddWithValue("$d", e.Detail ?? "");
        cmd.Parameters.AddWithValue("$a", e.Alerted ? 1 : 0);
    }

    /// <summary>Events that overlap the given range.</summary>
    public List<EventRecord> Events(DateTime fromUtc, DateTime toUtc, EventKind? kind = null)
    {
        using var cmd = _db.CreateCommand();
        // This is an overlap test: the event started before the end of the range, and it is either
        // still open or ended after the start. For a range of 10:00–11:00, an event from 09:50 to
        // 10:05 is included and one ending exactly at 10:00 is not. Ordering by id breaks ties
        // between equal start times.
        cmd.CommandText = "SELECT id,kind,start_utc,end_utc,source,rounds,worst_rtt_ms,detail,alerted " +
            "FROM events WHERE start_utc < $to AND (end_utc IS NULL OR end_utc > $from)" +
            (kind is null ? "" : " AND kind=$k") + " ORDER BY start_utc, id";
        cmd.Parameters.AddWithValue("$from", Text(fromUtc));
        cmd.Parameters.AddWithValue("$to", Text(toUtc));
        if (kind is { } k) cmd.Parameters.AddWithValue("$k", (int)k);
        return ReadEvents(cmd);
    }

    /// <summary>Completed but not-yet-alerted outages.</summary>
    public List<EventRecord> UnalertedClosedOutages(DateTime sinceUtc) => UnalertedClosed(EventKind.Outage, sinceUtc);

    public List<EventRecord> UnalertedClosed(EventKind kind, DateTime sinceUtc)
    {
        using var cmd = _db.CreateCommand();
        // Only events with an end time later than sinceUtc are returned. Open events are left out
        // until UpdateEvent gives them an end time.
        cmd.CommandText = "SELECT id,kind,start_utc,end_utc,source,rounds,worst_rtt_ms,detail,alerted " +
            "FROM events WHERE kind=$k AND alerted=0 AND end_utc IS NOT NULL AND end_utc > $since ORDER BY start_utc";
        cmd.Parameters.AddWithValue("$k", (int)kind);
        cmd.Parameters.AddWithValue("$since", Text(sinceUtc));
        return ReadEvents(cmd);
    }

    public EventRecord? OpenEvent(EventKind kind)
    {
        using var cmd = _db.CreateCommand();
        // If several events of this kind are open, only the one with the latest start is returned.
        cmd.CommandText = "SELECT id,kind,start_utc,end_utc,source,rounds,worst_rtt_ms,detail,alerted " +
            "FROM events WHERE kind=$k AND end_utc IS NULL ORDER BY start_utc DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$k", (int)kind);
        return ReadEvents(cmd).FirstOrDefault();
    }

    private static List<EventRecord> ReadEvents(SqliteCommand cmd)
    {
        var list = new List<EventRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The column positions here must match the column order in the SELECT lists of Events,
            // UnalertedClosed and OpenEvent. The kind and source integers are cast back to the
            // enums they were stored from.
            list.Add(new EventRecord
            {
                Id = r.GetInt64(0), Kind = (EventKind)r.GetInt32(1), StartUtc = Parse(r.GetString(2)),
                EndUtc = r.IsDBNull(3) ? null : Parse(r.GetString(3)), Source = (FaultSource)r.GetInt32(4),
                Rounds = r.GetInt32(5), WorstRttMs = r.IsDBNull(6) ? null : r.GetInt32(6),
                Detail = r.GetString(7), Alerted = r.GetInt32(8) != 0,
            });
        }
        return list;
    }

    // ---- gaps ----------------------------------------------------------------------------

    public void AddGap(GapRecord g)
    {
        // Gaps of zero or negative length are dropped without an error.
        if (g.EndUtc <= g.StartUtc) return;
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT INTO gaps(start_utc,end_utc,reason) VALUES($s,$e,$r)";
        cmd.Parameters.AddWithValue("$s", Text(g.StartUtc));
        cmd.Parameters.AddWithValue("$e", Text(g.EndUtc));
        cmd.Parameters.AddWithValue("$r", g.Reason);
        cmd.ExecuteNonQuery();
    }

    public List<GapRecord> Gaps(DateTime fromUtc, DateTime toUtc)
    {
        using var cmd = _db.CreateCommand();
        // This is the same overlap test as Events. Gaps always have an end, so there is no open
        // case.
        cmd.CommandText = "SELECT start_utc,end_utc,reason FROM gaps WHERE start_utc < $to AND end_utc > $from ORDER BY start_utc";
        cmd.Parameters.AddWithValue("$from", Text(fromUtc));
        cmd.Parameters.AddWithValue("$to", Text(toUtc));
        var list = new List<GapRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new GapRecord(Parse(r.GetString(0)), Parse(r.GetString(1)), r.GetString(2)));
        return list;
    }

    // ---- minute aggregates ---------------------------------------------------------------

    public void SaveMinute(MinuteStat m)
    {
        using var cmd = _db.CreateCommand();
        cmd.Transaction = _tx;
        // The minute is the primary key, so saving the same minute again replaces its row rather
        // than adding one.
        cmd.CommandText = "INSERT OR REPLACE INTO minutes(minute_utc,rounds,down_rounds,slow_rounds,sum_rtt,rtt_samples,max_rtt,sum_dns,dns_samples) "
            + "VALUES($m,$r,$d,$s,$sr,$rs,$mr,$sd,$ds)";
        cmd.Parameters.AddWithValue("$m", Text(m.MinuteUtc));
        cmd.Parameters.AddWithValue("$r", m.Rounds);
        cmd.Parameters.AddWithValue("$d", m.DownRounds);
        cmd.Parameters.AddWithValue("$s", m.SlowRounds);
        cmd.Parameters.AddWithValue("$sr", m.SumRttMs);
        cmd.Parameters.AddWithValue("$rs", m.RttSamples);
        cmd.Parameters.AddWithValue("$mr", m.MaxRttMs);
        cmd.Parameters.AddWithValue("$sd", m.SumDnsMs);
        cmd.Parameters.AddWithValue("$ds", m.DnsSamples);
        cmd.ExecuteNonQuery();
    }

    public void SaveMinutes(IEnumerable<MinuteStat> minutes)
    {
        // If any SaveMinute throws, Commit is skipped and disposing tx rolls the whole batch back.
        // The finally block clears _tx before the using disposes the transaction.
        using var tx = _db.BeginTransaction();
        _tx = tx;
        try
        {
            foreach (var m in minutes) SaveMinute(m);
            tx.Commit();
        }
        finally { _tx = null; }
    }

    public List<MinuteStat> Minutes(DateTime fromUtc, DateTime toUtc)
    {
        using var cmd = _db.CreateCommand();
        // The range is half-open: a minute equal to fromUtc is included, and one equal to toUtc is
        // not.
        cmd.CommandText = "SELECT minute_utc,rounds,down_rounds,slow_rounds,sum_rtt,rtt_samples,max_rtt,sum_dns,dns_samples "
            + "FROM minutes WHERE minute_utc >= $from AND minute_utc < $to ORDER BY minute_utc";
        cmd.Parameters.AddWithValue("$from", Text(fromUtc));
        cmd.Parameters.AddWithValue("$to", Text(toUtc));
        var list = new List<MinuteStat>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MinuteStat
            {
                MinuteUtc = Parse(r.GetString(0)), Rounds = r.GetInt32(1), DownRounds = r.GetInt32(2),
                SlowRounds = r.GetInt32(3), SumRttMs = r.GetDouble(4), RttSamples = r.GetInt32(5),
                MaxRttMs = r.GetInt32(6), SumDnsMs = r.GetDouble(7), DnsSamples = r.GetInt32(8),
            });
        return list;
    }

    // ---- meta & housekeeping -------------------------------------------------------------

    public string? GetMeta(string key)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT v FROM meta WHERE k=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing key makes ExecuteScalar return null, so the result is null.
        return cmd.ExecuteScalar() as string;
    }

    public void SetMeta(string key, string value)
    {
        using var cmd = _db.CreateCommand();
        // This works as an upsert keyed on k, so setting an existing key overwrites its value.
        cmd.CommandText = "INSERT OR REPLACE INTO meta(k,v) VALUES($k,$v)";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The result is null when the key is missing or its value does not parse. AdjustToUniversal
    /// makes a parsed value come back as UTC.
    /// </summary>
    public DateTime? Heartbeat() => DateTime.TryParse(GetMeta(HeartbeatKey), System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;

    public void SetHeartbeat(DateTime utc) => SetMeta(HeartbeatKey, Text(utc));

    /// <summary>First and last minute of recorded data (for the no-data message).</summary>
    public (DateTime From, DateTime To)? DataSpan()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT MIN(minute_utc), MAX(minute_utc) FROM minutes";
        using var r = cmd.ExecuteReader();
        // MIN and MAX over an empty table still return one row holding NULLs, which is why column
        // 0 is checked before parsing.
        return r.Read() && !r.IsDBNull(0) ? (Parse(r.GetString(0)), Parse(r.GetString(1))) : null;
    }

    /// <summary>Delete everything recorded before <paramref name="beforeUtc"/>; returns rows removed.</summary>
    public int Prune(DateTime beforeUtc)
    {
        int removed = 0;
        // Events are pruned by end time, so open events are never removed. Gaps are pruned by end
        // time and minutes by their start key; meta is not touched. The three deletes run without
        // a shared transaction, and the returned count is their sum.
        foreach (var sql in new[]
        {
            "DELETE FROM events WHERE end_utc IS NOT NULL AND end_utc < $b",
            "DELETE FROM gaps WHERE end_utc < $b",
            "DELETE FROM minutes WHERE minute_utc < $b",
        })
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$b", Text(beforeUtc));
            removed += cmd.ExecuteNonQuery();
        }
        return removed;
    }

    private void Exec(string sql) { using var c = _db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    // UTC ISO text with millisecond precision always has the same length, so plain string
    // comparison in SQL matches chronological order.
    public static string Text(DateTime utc) => utc.ToUniversalTime().ToString(Fmt, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// ParseExact throws FormatException for text not in Fmt. SpecifyKind guarantees that the
    /// result has Kind set to Utc.
    /// </summary>
    public static DateTime Parse(string text) => DateTime.SpecifyKind(DateTime.ParseExact(text, Fmt, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal), DateTimeKind.Utc);

    public void Dispose() => _db.Dispose();
}
