using System.Diagnostics;
using OutageLog.Core.Probing;

// Every test points OUTAGELOG_DATA at its own folder, and that variable is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutageLog.Tests;

/// <summary>A fresh data folder for one test, named by OUTAGELOG_DATA until disposed.</summary>
public sealed class DataFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("outagelog-test-").FullName;

    public DataFolder(bool standInSettings = false)
    {
        Environment.SetEnvironmentVariable("OUTAGELOG_DATA", Path);
        Environment.SetEnvironmentVariable("OUTAGELOG_USERDATA", Path);
        if (standInSettings)
            System.IO.File.Copy(StandInNetwork.File("settings.json"), System.IO.Path.Combine(Path, "settings.json"));
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OUTAGELOG_DATA", null);
        Environment.SetEnvironmentVariable("OUTAGELOG_USERDATA", null);
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>The stand-in network of stubs/network; the README's test command brings it up and runs the tests inside it.</summary>
public static class StandInNetwork
{
    public static string File(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs", "network"))) dir = dir.Parent!;
        return System.IO.Path.Combine(dir.FullName, "stubs", "network", name);
    }

    /// <summary>Flips one of the stand-in's fault switches, e.g. Switch("dns", "off").</summary>
    public static void Switch(string what, string state)
    {
        using var p = Process.Start("bash", new[] { File("outagelog-net"), what, state })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }
}

/// <summary>Round readings for tests that feed the engine or the classifier directly.</summary>
public static class Rounds
{
    public static RoundInput Online(DateTime t) => Measured(t, 20);

    public static RoundInput Slow(DateTime t) => Measured(t, 900);

    static RoundInput Measured(DateTime t, int rttMs) => new()
    {
        TimeUtc = t, AdapterName = "eth0", GatewayAddress = "10.0.0.1", GatewayEverAnswered = true,
        Gateway = new PingResult("10.0.0.1", true, 1),
        Internet = { new("a", true, rttMs), new("b", true, rttMs), new("c", true, rttMs) },
        DnsOk = true, DnsMs = 5,
    };

    public static RoundInput Down(DateTime t) => new()
    {
        TimeUtc = t, AdapterName = "eth0", GatewayAddress = "10.0.0.1", GatewayEverAnswered = true,
        Gateway = new PingResult("10.0.0.1", true, 1),
        Internet = { new("a", false, null), new("b", false, null), new("c", false, null) },
        DnsOk = true, DnsMs = 5, HttpOk = false,
    };
}

/// <summary>A probe that hands out whatever the test says the network looks like now.</summary>
public sealed class FakeProbe : IRoundProbe
{
    public Func<DateTime, RoundInput> Next { get; set; } = t => Rounds.Online(t);

    public Task<RoundInput> MeasureAsync(DateTime nowUtc, bool forceWeb, CancellationToken ct) => Task.FromResult(Next(nowUtc));
}
