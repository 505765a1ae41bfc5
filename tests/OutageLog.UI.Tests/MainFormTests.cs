/*
 * Drives MainForm in-process. Each test gets a fresh temporary folder for both data environment
 * variables and seeds a status file, a store or settings there. It then opens the window on one
 * shared STA thread and reads its labels, text boxes and tray icon. WithForm queues the test body
 * to that thread, waits, and carries any failure back to the test thread. The tray test runs its
 * own message loop on the same thread. Parallel runs are off because the environment variables and
 * the UI thread are shared by the whole process.
 */
using System.Windows.Forms;
using OutageLog.Core.Config;
using OutageLog.Core.Detection;
using OutageLog.Core.Engine;
using OutageLog.Core.Probing;
using OutageLog.Core.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutageLog.UI.Tests;

/// <summary>The window, opened as Program.cs opens it, on a data folder of the test's own.</summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// The name is unique per instance, and xUnit makes one instance per test, so no test sees
    /// another's files.
    /// </summary>
    readonly string _data = Path.Combine(Path.GetTempPath(), "outagelog-ui-test-" + Guid.NewGuid().ToString("N"));

    public MainFormTests()
    {
        Directory.CreateDirectory(_data);
        // Both variables point at the same folder, so service data and user data land together.
        Environment.SetEnvironmentVariable("OUTAGELOG_DATA", _data);
        Environment.SetEnvironmentVariable("OUTAGELOG_USERDATA", _data);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OUTAGELOG_DATA", null);
        Environment.SetEnvironmentVariable("OUTAGELOG_USERDATA", null);
        // An IOException from the delete is swallowed so that cleanup never fails a test.
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    // Mono's Windows Forms keeps to the first thread that used it, so every test's form lives on this one.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Starts one STA thread that runs queued actions in order for the life of the process.
    /// IsBackground lets the test host exit while the thread waits for work.
    /// </summary>
    static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>Runs the test's body with a shown form on the UI thread.</summary>
    static void WithForm(bool editMode, Action<MainForm> body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                // The form is disposed on the UI thread whether the body returns or throws.
                using var form = new MainForm(editMode, startTray: false);
                form.Show();
                // DoEvents runs the messages queued by Show before the body reads the controls.
                Application.DoEvents();
                body(form);
            }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        // The UI thread's exception text, stack trace included, becomes the test failure.
        if (failure is not null) throw new Xunit.Sdk.XunitException("On the UI thread: " + failure);
    }

    /// <summary>
    /// Searches nested controls too. Single throws unless exactly one control of type T has the
    /// name.
    /// </summary>
    static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single(c => c is T);

    /// <summary>
    /// Reads the private _tray field by reflection.
    /// </summary>
    static NotifyIcon Tray(MainForm form) => (NotifyIcon)typeof(MainForm).GetField("_tray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!;

    [Fact]
    public void The_window_shows_the_service_status_and_the_tray_icon_its_state()
    {
        // The status is written before the form opens, so the form's first read already sees it.
        StatusFile.Write(new ServiceStatus { HeartbeatUtc = DateTime.UtcNow, Version = "1.2.3", State = "Slow", Source = "Your internet provider", PlanName = "Free" });
        WithForm(false, form =>
        {
            Assert.Contains("Service: running (version 1.2.3", Find<Label>(form, "status").Text);
            Assert.Contains("Connection: Slow - Your internet provider", Find<Label>(form, "status").Text);
            Assert.Same(TrayIcons.Slow, Tray(form).Icon);
            Assert.Equal("OutageLog: Slow - Your internet provider", Tray(form).Text);
            // The fresh folder has no database, hence this text.
            Assert.Equal("There is no log yet (the service has never run on this computer).", Find<Label>(form, "numbers").Text);
        });
    }

    [Fact]
    public void The_window_shows_the_numbers_of_the_log()
    {
        // The using block closes the store before the form opens it.
        using (var store = OutageStore.OpenReadWrite())
        {
            var start = MinuteStat.MinuteOf(DateTime.UtcNow.AddHours(-1));
            // Worked: 30 logged minutes with a 3-minute outage gives 27 / 30 = 90.00 %
            // availability.
            for (var m = 0; m < 30; m++) store.SaveMinute(new MinuteStat { MinuteUtc = start.AddMinutes(m), Rounds = 12 });
            store.InsertEvent(new EventRecord { Kind = EventKind.Outage, StartUtc = start, EndUtc = start.AddMinutes(3), Source = FaultSource.Provider });
        }
        WithForm(false, form =>
        {
            var numbers = Find<Label>(form, "numbers").Text;
            Assert.Contains("1 outage(s), 0 slowdown(s), availability 90.00 %", numbers);
            Assert.Contains("longest outage 3 min 00 s", numbers);
            // No service status: grey.
            Assert.Same(TrayIcons.Unknown, Tray(form).Icon);
        });
    }

    [Fact]
    public void Started_in_the_tray_it_shows_no_window_follows_the_service_and_exit_ends_it()
    {
        StatusFile.Write(new ServiceStatus { HeartbeatUtc = DateTime.UtcNow, State = "Slow" });
        var shown = true;
        System.Drawing.Icon? icon = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            using var form = new MainForm(editMode: false, startTray: true);
            EventHandler? started = null;
            // Runs once, after Application.Run has started the loop. It unhooks itself, records
            // whether the form became visible, then writes a Down status for the form to pick up.
            started = (_, _) =>
            {
                Application.Idle -= started;
                shown = form.Visible;
                // The captured context lets the background task reach the UI thread.
                var ui = SynchronizationContext.Current!;
                StatusFile.Write(new ServiceStatus { HeartbeatUtc = DateTime.UtcNow, State = "Down" });
                Task.Run(async () =>
                {
                    // Checks every 250 ms for up to 15 s. Send reads the icon on the UI thread and
                    // waits for the result.
                    for (var waited = 0; waited < 15000 && icon != TrayIcons.Down; waited += 250)
                    {
                        await Task.Delay(250);
                        ui.Send(_ => icon = Tray(form).Icon, null);
                    }
                    // Post queues the Exit click without waiting, whether or not Down was seen.
                    // The asserts below report which happened.
                    ui.Post(_ => Tray(form).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick(), null);
                });
            };
            Application.Idle += started;
            Application.Run(form);
            done.Set();
        });
        // 25 s covers the 15 s poll plus the time Exit takes to end the loop.
        Assert.True(done.Wait(TimeSpan.FromSeconds(25)), "Application.Run did not return after Exit.");
        Assert.False(shown);
        Assert.Same(TrayIcons.Down, icon);
    }

    [Fact]
    public void Check_now_fills_its_box()
    {
        // Puts the settings from the repository's stubs/network folder where the form will read
        // them.
        File.Copy(StandInSettings(), Paths.SettingsFile);
        WithForm(false, form =>
        {
            var check = form.CheckNowAsync();
            while (!check.IsCompleted) Application.DoEvents();
            check.GetAwaiter().GetResult();
            var text = Find<TextBox>(form, "checkResult").Text;
            Assert.Contains("Ping 10.77.1.1: ", text);
            Assert.Contains("Online: every check answered normally. (This check was not logged.)", text);
        });
    }

    [Fact]
    public void The_free_plan_refuses_a_pdf()
    {
        WithForm(false, form =>
        {
            // The fresh folder holds no licence, so the Free plan applies.
            Find<Button>(form, "pdf").PerformClick();
            Assert.StartsWith("The Free plan shows the numbers in the window but does not create report files.", Find<Label>(form, "message").Text);
        });
    }

    [Fact]
    public void The_settings_copy_saves_settings_and_secrets_for_the_service()
    {
        WithForm(true, form =>
        {
            Find<NumericUpDown>(form, "interval").Value = 10;
            // The blank line and the surrounding spaces should disappear on save.
            Find<TextBox>(form, "pingTargets").Text = "10.77.1.1\r\n\r\n 10.77.1.2 ";
            Find<CheckBox>(form, "onDns").Checked = false;
            Find<TextBox>(form, "smtpTo").Text = "ops@example.com";
            Find<TextBox>(form, "teams").Text = "https://hooks.example/teams";
            Find<Button>(form, "save").PerformClick();
            Assert.Equal("Saved.", Find<Label>(form, "message").Text);
            Assert.Equal(new[] { "10.77.1.1", "10.77.1.2" }, SettingsStore.Load().PingTargets);

            // What Save cleaned up shows as it was stored: an empty list is the default targets.
            Find<TextBox>(form, "pingTargets").Text = "";
            Find<Button>(form, "save").PerformClick();
            var stored = SettingsStore.Load().PingTargets;
            Assert.Equal(new AppSettings().Sanitized().PingTargets, stored);
            Assert.Equal(string.Join(Environment.NewLine, stored), Find<TextBox>(form, "pingTargets").Text);
        });
        var saved = SettingsStore.Load();
        Assert.Equal(10, saved.IntervalSeconds);
        Assert.False(saved.Alerts.OnDns);
        Assert.Equal(new[] { "ops@example.com" }, saved.Alerts.Smtp.To);
        // The webhook address is kept in CredentialStore under alert:teams.
        Assert.Equal("https://hooks.example/teams", CredentialStore.TryGet("alert:teams", out _));
        Assert.Null(CredentialStore.TryGet("alert:slack", out _)); // left blank: nothing stored
    }

    /// <summary>
    /// Walks up from the build output until it finds a folder holding stubs/network, and returns
    /// that folder's settings.json.
    /// </summary>
    static string StandInSettings()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "network"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "network", "settings.json");
    }
}
