/*
 * Starts the tray UI as a single instance per mode. It reads the `--edit` and `--tray` flags and
 * holds a named mutex for the whole run. It sets up daily rolling file logging on a best-effort
 * basis and installs handlers for UI-thread and other-thread exceptions. It then initializes
 * theming and licensing, runs `MainForm` until it closes, and flushes the log before exiting.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using OutageLog.Core.Config;
using OutageLog.Core.Licensing;
using OutageLog.Core.Logging;
using SGU.Tools.WinFormsKit;
using Serilog;

namespace OutageLog.UI;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Flags match case-insensitively; edit mode takes a different mutex name, so one edit
        // instance can run alongside one normal instance.
        bool edit = args.Contains("--edit", StringComparer.OrdinalIgnoreCase);
        bool tray = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);

        using Mutex mutex = new(true, edit ? @"Local\OutageLog_UI_Edit" : @"Local\OutageLog_UI", out bool created);
        if (!created)
        {
            // Already running. Don't start a second instance (the tray app already lives in
            // the taskbar), and don't nag the user about it either — exit silently.
            return 0;
        }

        // Logging is best effort: if the folder cannot be created or written, the exception is
        // swallowed and Serilog's default silent logger stays in place, so later `Log` calls go
        // nowhere.
        try
        {
            Directory.CreateDirectory(Paths.LogDir);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(w => w.File(Path.Combine(Paths.LogDir, "OutageLog-ui-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024L * 1024 * 1024,      // 1 GB per file — effectively max, one per day
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14))                   // two weeks back: at most ~14 GB
                .AddAutoTicket("OutageLog", AutoTicketLogging.CurrentVersion())
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        ApplicationConfiguration.Initialize();
        // `CatchException` sends UI-thread exceptions to `ThreadException` instead of ending the
        // process; it must be set before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "UI.ThreadException");
            MessageBox.Show($"Something went wrong and was reported to Contoso: {e.Exception.Message}",
                "OutageLog", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // Exceptions from other threads still end the process, so this handler flushes the async
        // sink to get buffered entries onto disk first.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Fatal(ex, "UI.UnhandledException");
            Log.CloseAndFlush();
        };

        ThemeManager.Initialize(UiSettingsStore.PathFor("OutageLog"), ThemeChoice.SystemDefault);
        AppLicense.Initialize();

        // Blocks until the main form closes; the flush that follows writes out any entries still
        // queued by the async sink.
        Application.Run(new MainForm(editMode: edit, startTray: tray));
        Log.CloseAndFlush();
        return 0;
    }
}
