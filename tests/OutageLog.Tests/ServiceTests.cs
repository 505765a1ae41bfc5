/*
 * Runs the built service as a child process, with its data folder pointed at a temporary folder
 * that holds this network's settings and a corrupt database. It then checks the service end to
 * end. The service must set the damaged database aside and report an outage through the status
 * file. On SIGTERM it must exit with code 0 after closing the outage and marking itself stopped.
 */
using System.Diagnostics;
using OutageLog.Core.Engine;
using OutageLog.Core.Storage;

namespace OutageLog.Tests;

/// <summary>The built outagelog-svc started with no arguments, as the service runs, inside the stand-in network.</summary>
public class ServiceTests
{
    [Fact]
    public async Task The_service_monitors_logs_and_stops_cleanly_on_sigterm()
    {
        using var data = new DataFolder(standInSettings: true);
        // The text is long but not a database, so the service must move it aside (checked below)
        // and start a new one.
        File.WriteAllText(data.File("outagelog.db"), "not a database, but long enough to be read as a database header");
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "outagelog-svc.dll")) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["OUTAGELOG_DATA"] = data.Path;
        using var service = Process.Start(start)!;
        try
        {
            // The Free plan watches the code's default addresses, which nothing answers here.
            ServiceStatus? status = null;
            // Polls every half second, for at most 30 s, until the status shows an open outage.
            for (var i = 0; i < 60 && status?.OpenOutageStartUtc is null; i++)
            {
                await Task.Delay(500);
                status = StatusFile.Read();
            }
            Assert.True(StatusFile.IsServiceAlive(status, DateTime.UtcNow));
            Assert.Equal("Down", status!.State);
            Assert.Equal("Your internet provider", status.OpenOutageSource);
        }
        finally
        {
            // kill -TERM takes the normal shutdown path. Sending it from finally stops the process
            // even when an assert above failed.
            Process.Start("kill", new[] { "-TERM", service.Id.ToString() })!.WaitForExit();
            Assert.True(service.WaitForExit(20000));
        }
        Assert.Equal(0, service.ExitCode);
        Assert.True(StatusFile.Read()!.Stopped);
        Assert.Single(Directory.GetFiles(data.Path, "outagelog.db.damaged-*"));
        using var store = OutageStore.OpenReadOnly()!;
        Assert.NotNull(store.Heartbeat());
        Assert.NotEmpty(store.Minutes(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1)));
        var outage = store.Events(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1)).Single();
        Assert.NotNull(outage.EndUtc);
        // Shutdown gives the open outage an end time and a note in its detail.
        Assert.Contains("OutageLog stopped", outage.Detail);
    }
}
