/*
 * Either runs one command-line action and exits with its code, or sets up a daily rolling file log
 * and hosts the monitor as a Windows service. Cli picks a handler from the first argument; each
 * handler writes to the given TextWriter and returns 0 for success or 1 otherwise. MonitorService
 * opens the outage store, moving an unreadable database aside, and builds the engine from
 * delegates for settings, plan and license text, so later calls see changed values without a
 * restart. Alongside the engine it runs a loop that reloads the license when its file changes and
 * revalidates it online. The global Serilog logger is shared by the host and the service and is
 * flushed on exit.
 */
using System;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OutageLog.Core.Alerts;
using OutageLog.Core.Config;
using OutageLog.Core.Engine;
using OutageLog.Core.Logging;
using OutageLog.Core.Probing;
using OutageLog.Core.Storage;
using OutageLog.Svc;
using Serilog;
using Serilog.Events;

// The command check comes first, so a command-line call never creates the service log or starts
// the host; the command's result becomes the process exit code.
if (Cli.IsCommand(args))
{
    return await Cli.RunAsync(args, Console.Out);
}

try
{
    // Folders are created before the file sink needs LogDir, and the catch below covers a failure
    // in either step, leaving Serilog's default silent logger in place.
    Paths.EnsureAll();
    // Files roll daily with the date appended after "OutageLog-svc-", and 14 of them are kept,
    // each capped at 1 GiB (1024 × 1024 × 1024 bytes). The Async wrapper writes on a background
    // worker, which is why the log must be flushed at the end.
    Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.Async(a => a.File(
            Path.Combine(Paths.LogDir, "OutageLog-svc-.log"),
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 14,
            fileSizeLimitBytes: 1024L * 1024 * 1024,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"))
        .AddAutoTicket("OutageLog_Svc", AutoTicketLogging.CurrentVersion())
        .CreateLogger();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    // Nothing else can be done without a data folder; the service still runs without a log.
}

try
{
    var builder = Host.CreateApplicationBuilder(args);
    // Under the service control manager the host runs as the "OutageLog" service; started from a
    // console, the same host runs as a plain console app.
    builder.Services.AddWindowsService(o => o.ServiceName = "OutageLog");
    builder.Services.AddHostedService<MonitorService>();
    // RunAsync returns when the host stops. Exceptions that escape building or running the host
    // are logged as fatal and give exit code 1.
    await builder.Build().RunAsync();
    return 0;
}
catch (Exception ex)
{
    Log.Fatal(ex, "Service.Host stopped unexpectedly");
    return 1;
}
finally
{
    // This runs on both the success and the failure path, so queued async log events are written
    // before the process ends.
    await Log.CloseAndFlushAsync();
}

namespace OutageLog.Svc
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Data.Sqlite;
    using Microsoft.Extensions.Hosting;
    using OutageLog.Core.Alerts;
    using OutageLog.Core.Config;
    using OutageLog.Core.Engine;
    using OutageLog.Core.Licensing;
    using OutageLog.Core.Logging;
    using OutageLog.Core.Probing;
    using OutageLog.Core.Reporting;
    using OutageLog.Core.Storage;
    using Serilog;

    // The command line surface of the service (the status, selftest, report, license, secret and --version commands).
    public static class Cli
    {
        /// <summary>
        /// Matching is case-insensitive through ToLowerInvariant. No arguments, or any other first
        /// argument, starts the service instead; "--help" and "-h" count as commands, so they print
        /// usage rather than start the host.
        /// </summary>
        public static bool IsCommand(string[] args) =>
            args.Length != 0 && args[0].ToLowerInvariant() is
                "license" or "status" or "report" or "secret" or "--help" or "selftest" or "--version" or "-h";

        public static async Task<int> RunAsync(string[] args, TextWriter output)
        {
            // Every command creates the folders and loads the license state first, because status,
            // report and license read the current plan.
            Paths.EnsureAll();
            AppLicense.Initialize();
            switch (args[0].ToLowerInvariant())
            {
                case "--version":
                    output.WriteLine(AutoTicketLogging.CurrentVersion());
                    return 0;
                case "status":
                    return PrintStatus(output);
                case "selftest":
                    return await SelfTestAsync(output);
                case "report":
                    return Report(args, output);
                case "license":
                    // "license" without a subcommand, or "secret" without "set" and a name, breaks
                    // out of the switch and falls through to the usage text.
                    if (args.Length >= 2)
                    {
                        return await LicenseAsync(args, output);
                    }
                    break;
                case "secret":
                    if (args.Length >= 3 && args[1].Equals("set", StringComparison.OrdinalIgnoreCase))
                    {
                        return SetSecret(args, output);
                    }
                    break;
            }
            output.WriteLine("OutageLog service. Commands:");
            output.WriteLine("  outagelog-svc.exe status                           what the running service reports");
            output.WriteLine("  outagelog-svc.exe selftest                         one round of checks right now (nothing is logged)");
            output.WriteLine("  outagelog-svc.exe report [--days N] [--pdf FILE] [--csv FILE]   build the evidence report (Home and Business plans)");
            output.WriteLine("  outagelog-svc.exe license status                   the license state");
            output.WriteLine("  outagelog-svc.exe license trial EMAIL              start the 7-day trial (an email is required)");
            output.WriteLine("  outagelog-svc.exe license activate KEY EMAIL       activate a purchased key");
            output.WriteLine("  outagelog-svc.exe license import FILE              import a license file");
            output.WriteLine("  outagelog-svc.exe secret set teams|slack|smtp      save a webhook address or the mail password (standard input; administrator)");
            // The usage text exits with 0 only when help was asked for. An incomplete command,
            // such as "secret set" with no name, prints the same text and exits with 1.
            return args[0].ToLowerInvariant() is "--help" or "-h" ? 0 : 1;
        }

        private static int PrintStatus(TextWriter output)
        {
            var status = StatusFile.Read();
            if (status is null) { output.WriteLine("The service has not written a status yet (it has never run on this computer)."); return 1; }
            // Liveness is judged from the stored heartbeat against the current time, and the exit
            // code reflects it, so a script can test whether the service is running.
            var alive = StatusFile.IsServiceAlive(status, DateTime.UtcNow);
            output.WriteLine($"Service: {(alive ? "running" : "NOT running")} (version {status.Version}, last heartbeat {status.HeartbeatUtc:u})");
            output.WriteLine($"Plan: {status.PlanName} - {status.LicenseText}");
            // Missing measurements are null and print as "-". The invariant culture keeps the
            // numbers in the same format on any locale.
            output.WriteLine($"Connection: {status.State}{(status.Source.Length > 0 ? " - " + status.Source : "")} since {status.StateSinceUtc:u}; ping {status.InternetRttMs?.ToString(CultureInfo.InvariantCulture) ?? "-"} ms, router {status.GatewayRttMs?.ToString(CultureInfo.InvariantCulture) ?? "-"} ms, DNS {status.DnsMs?.ToString(CultureInfo.InvariantCulture) ?? "-"} ms, web {status.HttpMs?.ToString(CultureInfo.InvariantCulture) ?? "-"} ms ({status.PingsOk}/{status.PingsTotal} pings answered)");
            if (status.OpenOutageStartUtc is { } start) { output.WriteLine($"Outage in progress since {start:u} ({status.OpenOutageSource})"); }
            if (status.Notice is not null) { output.WriteLine(status.Notice); }
            return alive ? 0 : 1;
        }

        private static async Task<int> SelfTestAsync(TextWriter output)
        {
            var settings = SettingsStore.Load();
            var probe = new NetworkProbe(() => settings);
            // The token passed to the round is canceled after 20 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The settings delegate always returns the single instance loaded above. Unlike the
            // service, this test does not swap in the default targets for plans without custom
            // targets.
            var round = await probe.MeasureAsync(DateTime.UtcNow, true, cts.Token);
            var result = Classifier.Classify(round, new ClassifierOptions { SlowRttMs = settings.SlowRttMs });
            output.WriteLine("Adapter: " + (round.HasLink ? round.AdapterName : "none") + "  gateway " + round.GatewayAddress);
            output.WriteLine("Router ping: " + (round.Gateway?.Ok == true ? round.Gateway.RttMs + " ms" : "no answer"));
            foreach (var ping in round.Internet) { output.WriteLine("Ping " + ping.Target + ": " + (ping.Ok ? ping.RttMs + " ms" : "no answer")); }
            // DnsOk and HttpOk have three states: null means the check was not made at all.
            output.WriteLine("DNS: " + (round.DnsOk == true ? round.DnsMs + " ms" : round.DnsOk == false ? "no answer" : "not asked"));
            output.WriteLine("Web: " + (round.HttpOk == true ? round.HttpMs + " ms" : round.HttpOk == false ? "no answer" : "not asked"));
            output.WriteLine($"Result: {result.State}{(result.Source != FaultSource.None ? " - " + FaultSourceText.Plain(result.Source) : "")} {result.Note}".TrimEnd());
            // Only a Down result gives exit code 1; a slow or degraded round still gives 0.
            return result.State == RoundState.Down ? 1 : 0;
        }

        private static int Report(string[] args, TextWriter output)
        {
            string? pdf = null, csv = null;
            var days = 7;
            // For example, "report --days 30 --pdf a.pdf" sets days to 30 and pdf to a.pdf.
            // "--days 0", "--days x", a flag with no value after it, or an unknown word fails its
            // guard and reaches the usage branch. A repeated flag keeps the last value.
            for (var i = 1; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--days" when i + 1 < args.Length && int.TryParse(args[i + 1], out var d) && d > 0: days = d; i++; break;
                    // The prefix increment consumes the value, so the loop does not read it again
                    // as a flag.
                    case "--pdf" when i + 1 < args.Length: pdf = args[++i]; break;
                    case "--csv" when i + 1 < args.Length: csv = args[++i]; break;
                    default: output.WriteLine("Usage: report [--days N] [--pdf FILE] [--csv FILE]"); return 1;
                }
            }
            if (pdf is null && csv is null) { output.WriteLine("Name at least one file: --pdf FILE and/or --csv FILE."); return 1; }
            var plan = PlanPolicy.Current();
            // The plan is checked only after the arguments are valid, so bad arguments get the
            // usage text even on a plan without reports.
            if (!plan.Reports)
            {
                output.WriteLine("The " + plan.Name + " plan shows the numbers in the window but does not create report files. Home and Business do: https://www.outage-vendor.example/products_services");
                return 1;
            }
            // A null store is taken to mean that no log exists yet. The using statement closes the
            // store once the files are written.
            using var store = OutageStore.OpenReadOnly();
            if (store is null) { output.WriteLine("There is no log yet (the service has never run on this computer)."); return 1; }
            var endUtc = DateTime.UtcNow;
            // The window is the last `days` × 24 hours ending now in UTC; with the default that is
            // 7 days.
            var report = ReportBuilder.Build(store, endUtc.AddDays(-days), endUtc, ReportProfile.Load(), SettingsStore.Load(), null, plan.Branding, AutoTicketLogging.CurrentVersion());
            if (pdf is not null) { PdfReport.Write(report, pdf); output.WriteLine("Wrote " + pdf); }
            if (csv is not null) { CsvReport.Write(report, csv); output.WriteLine("Wrote " + csv); }
            // Availability can be null and is then printed as "n/a".
            output.WriteLine($"{report.OutageCount} outage(s), {report.SlowdownCount} slowdown(s), availability {report.AvailabilityPercent?.ToString("0.00", CultureInfo.InvariantCulture) ?? "n/a"} %");
            return 0;
        }

        private static async Task<int> LicenseAsync(string[] args, TextWriter output)
        {
            switch (args[1].ToLowerInvariant())
            {
                // Trial, activate and import each need their arguments. With fewer, no case
                // matches, and the command gets the usage line and exit code 1.
                case "status": output.WriteLine(AppLicense.StatusText() + " | plan: " + PlanPolicy.Current().Name); return 0;
                case "trial" when args.Length >= 3: return Print(output, await AppLicense.StartTrialAsync(args[2]));
                case "activate" when args.Length >= 4: return Print(output, await AppLicense.ActivateAsync(args[2], args[3]));
                case "import" when args.Length >= 3: return Print(output, await AppLicense.ImportLicenseFileAsync(args[2]));
            }
            output.WriteLine("Usage: license status | trial EMAIL | activate KEY EMAIL | import FILE");
            return 1;
        }

        private static int SetSecret(string[] args, TextWriter output)
        {
            // An unknown secret name maps to null and is refused below.
            var key = args[2].ToLowerInvariant() switch
            {
                "teams" => AlertDispatcher.TeamsKey,
                "slack" => AlertDispatcher.SlackKey,
                "smtp" => AlertDispatcher.SmtpPasswordKey,
                _ => null,
            };
            if (key is null) { output.WriteLine("Usage: secret set teams|slack|smtp (the value is read from standard input)"); return 1; }
            // The value is read from standard input, not from the arguments, and reading runs to
            // the end of the stream, so an interactive user must close input. Trim removes the
            // trailing newline that a piped echo adds.
            var value = Console.In.ReadToEnd().Trim();
            if (value.Length == 0) { output.WriteLine("Refused: nothing was read from standard input."); return 1; }
            // Denied access, I/O and cryptographic failures become a refusal with exit code 1; any
            // other exception propagates.
            try { CredentialStore.Set(key, value); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or CryptographicException)
            { output.WriteLine("Refused: the secret could not be saved (run as administrator): " + ex.Message); return 1; }
            output.WriteLine("Saved (encrypted).");
            return 0;
        }

        private static int Print(TextWriter output, (bool Valid, string Text) result)
        {
            // On success the refreshed license status is printed instead of the returned text.
            output.WriteLine(result.Valid ? "Done. " + AppLicense.StatusText() : "Refused: " + result.Text);
            return result.Valid ? 0 : 1;
        }
    }

    // The hosted service: runs the monitor engine and keeps the license state current while it runs.
    internal sealed class MonitorService : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The license is loaded again here because each CLI command loads it in its own
                // process, not in the service process.
                AppLicense.Initialize();
                var version = AutoTicketLogging.CurrentVersion();
                Log.Information("OutageLog service {Version} started. License: {License}", version, AppLicense.StatusText());
                // The settings delegate checks the plan on every call, so a plan change switches
                // between custom and default targets without a restart.
                var cache = new SettingsCache();
                // A plan without custom targets watches the default targets.
                Func<AppSettings> settings = () => PlanPolicy.Current().CustomTargets ? cache.Get() : cache.Get().WithDefaultTargets();
                // The store is disposed when ExecuteAsync leaves, after the engine has returned.
                using var store = OpenStore();
                var engine = new MonitorEngine(
                    new NetworkProbe(settings),
                    settings,
                    PlanPolicy.Current,
                    store,
                    new AlertDispatcher(settings),
                    version,
                    AppLicense.StatusText);
                // The license loop is not awaited and runs alongside the engine on the same
                // stopping token. It catches its own errors, so a failure there does not stop
                // monitoring.
                _ = Task.Run(() => RevalidateLoopAsync(stoppingToken), stoppingToken);
                await engine.RunAsync(stoppingToken).ConfigureAwait(false);
                Log.Information("OutageLog service stopped");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Service.Engine stopped unexpectedly");
                // The exception is rethrown after logging, so the host sees the engine failure.
                throw;
            }
        }

        private static OutageStore OpenStore()
        {
            // Only FormatException and SqliteException are treated as a damaged file; other errors
            // propagate. If the second open also fails, its exception reaches the fatal handler in
            // ExecuteAsync.
            try { return OutageStore.OpenReadWrite(); }
            catch (Exception ex) when (ex is FormatException or SqliteException)
            {
                // A log file that cannot be opened is kept out of the way and a new log is started: a repair step, never a deletion.
                var damaged = Paths.DatabaseFile + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                Log.Warning("The log file could not be opened ({Type}); it is kept as {Name} and a new log is started", ex.GetType().Name, Path.GetFileName(damaged));
                // The new name carries a UTC stamp to the second (yyyyMMddHHmmss) after
                // ".damaged-".
                File.Move(Paths.DatabaseFile, damaged);
                return OutageStore.OpenReadWrite();
            }
        }

        /// <summary>
        /// Null when there is no license file, so deleting the file also counts as a change in the
        /// loop below.
        /// </summary>
        private static DateTime? LicenseStamp() => File.Exists(AppLicense.LicenseFilePath) ? File.GetLastWriteTimeUtc(AppLicense.LicenseFilePath) : null;

        // Reacts to a changed license file (checked every 10 seconds) and revalidates the license online from time to time.
        private static async Task RevalidateLoopAsync(CancellationToken ct)
        {
            try
            {
                DateTime? lastStamp = LicenseStamp();
                // The first online revalidation runs about two minutes after startup and then every 30 minutes.
                var nextRevalidate = DateTime.UtcNow.AddMinutes(2);
                while (!ct.IsCancellationRequested)
                {
                    // The delay comes first, so the first check runs 10 seconds after start.
                    // Cancellation during the delay throws and ends the loop through the outer
                    // catch.
                    await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                    try
                    {
                        var stamp = LicenseStamp();
                        if (stamp != lastStamp)
                        {
                            lastStamp = stamp;
                            AppLicense.Initialize();
                            Log.Information("License file changed: {License}", AppLicense.StatusText());
                        }
                        // With 10-second ticks, revalidation runs on the first tick at or after
                        // the due time, about 2 minutes after start. The next due time is set
                        // before the call, so a failed call still waits 30 minutes before the next
                        // attempt.
                        if (DateTime.UtcNow >= nextRevalidate)
                        {
                            nextRevalidate = DateTime.UtcNow.AddMinutes(30);
                            await AppLicense.RevalidateIfDueAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Only the exception type is logged, and the loop goes on to the next
                        // tick.
                        Log.Warning("License check failed ({Type}); will retry", ex.GetType().Name);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
