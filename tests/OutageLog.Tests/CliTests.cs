using System.Text.Json;
using OutageLog.Core.Config;
using OutageLog.Core.Engine;
using OutageLog.Svc;

namespace OutageLog.Tests;

/// <summary>The service's commands, through Cli.RunAsync as Program.cs calls it.</summary>
public class CliTests
{
    static async Task<(int Code, string Text)> Run(params string[] args)
    {
        var output = new StringWriter();
        var code = await Cli.RunAsync(args, output);
        return (code, output.ToString());
    }

    [Fact]
    public async Task Status_tells_missing_running_and_stale_services_apart()
    {
        using var data = new DataFolder();
        var (code, text) = await Run("status");
        Assert.Equal(1, code);
        Assert.Contains("has not written a status yet", text);

        StatusFile.Write(new ServiceStatus { HeartbeatUtc = DateTime.UtcNow, State = "Down", Source = "Your internet provider", PlanName = "Free", OpenOutageStartUtc = DateTime.UtcNow.AddMinutes(-1), OpenOutageSource = "Your internet provider" });
        (code, text) = await Run("status");
        Assert.Equal(0, code);
        Assert.Contains("Service: running", text);
        Assert.Contains("Connection: Down - Your internet provider", text);
        Assert.Contains("Outage in progress since", text);

        StatusFile.Write(new ServiceStatus { HeartbeatUtc = DateTime.UtcNow.AddMinutes(-5), State = "Online" });
        (code, text) = await Run("status");
        Assert.Equal(1, code);
        Assert.Contains("Service: NOT running", text);
    }

    [Fact]
    public async Task Report_checks_its_arguments_then_refuses_files_on_the_free_plan()
    {
        using var data = new DataFolder();
        Assert.Equal((1, "Usage: report [--days N] [--pdf FILE] [--csv FILE]"), Trim(await Run("report", "--days", "0", "--csv", "x.csv")));
        Assert.Equal((1, "Name at least one file: --pdf FILE and/or --csv FILE."), Trim(await Run("report", "--days", "3")));
        var (code, text) = await Run("report", "--csv", data.File("r.csv"));
        Assert.Equal(1, code);
        Assert.StartsWith("The Free plan shows the numbers in the window but does not create report files.", text);
        Assert.False(File.Exists(data.File("r.csv")));
    }

    [Fact]
    public async Task License_commands_stay_on_the_free_plan_without_a_valid_license()
    {
        using var data = new DataFolder();
        var (code, text) = await Run("license", "status");
        Assert.Equal(0, code);
        Assert.EndsWith("| plan: Free", text.Trim());

        Assert.Equal((1, "Refused: Enter a valid email address."), Trim(await Run("license", "trial", "not-an-email")));
        (code, text) = await Run("license", "trial", "a@b.example");
        Assert.Equal(1, code);
        Assert.Contains("license server could not be reached", text);
        (code, text) = await Run("license", "activate", "KEY-1234", "a@b.example");
        Assert.Equal(1, code);
        Assert.StartsWith("Refused:", text);

        // A well-formed file under the pinned key id whose signature is not the signer's.
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { product = "OutageLog", tier = "business", email = "a@b.example", expiresUtc = DateTime.UtcNow.AddYears(1) }));
        var forged = data.File("forged.dat");
        File.WriteAllText(forged, JsonSerializer.Serialize(new { keyId = "0d079fbbcf121a11", payload, signature = Convert.ToBase64String(new byte[64]) }));
        (code, text) = await Run("license", "import", forged);
        Assert.Equal(1, code);
        Assert.StartsWith("Refused:", text);
        Assert.False(File.Exists(Paths.LicenseFile));
        Assert.EndsWith("| plan: Free", (await Run("license", "status")).Text.Trim());
    }

    [Fact]
    public async Task Secret_set_saves_encrypted_and_refuses_unknown_names_and_empty_input()
    {
        using var data = new DataFolder();
        var stdin = Console.In;
        try
        {
            Console.SetIn(new StringReader("https://hooks.example/teams\n"));
            Assert.Equal((0, "Saved (encrypted)."), Trim(await Run("secret", "set", "teams")));
            Assert.Equal("https://hooks.example/teams", CredentialStore.TryGet("alert:teams", out _));
            Assert.DoesNotContain("hooks.example", File.ReadAllText(Paths.CredentialFile));

            Console.SetIn(new StringReader("x"));
            Assert.Equal((1, "Usage: secret set teams|slack|smtp (the value is read from standard input)"), Trim(await Run("secret", "set", "pager")));
            Console.SetIn(new StringReader("  \n"));
            Assert.Equal((1, "Refused: nothing was read from standard input."), Trim(await Run("secret", "set", "slack")));
        }
        finally { Console.SetIn(stdin); }
    }

    [Fact]
    public async Task Version_and_help()
    {
        using var data = new DataFolder();
        Assert.Matches(@"^\d+\.\d+\.\d+$", (await Run("--version")).Text.Trim());
        var (code, text) = await Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("license trial EMAIL", text);
        // A known command without its arguments prints the same text but fails.
        Assert.Equal(1, (await Run("license")).Code);
        Assert.True(Cli.IsCommand(new[] { "STATUS" }));
        Assert.False(Cli.IsCommand(new[] { "--run" }));
    }

    [Theory]
    [InlineData(null, 0, "Result: Online")]
    [InlineData("internet", 1, "Result: Down - Your internet provider")]
    [InlineData("dns", 1, "Result: Down - Name lookup (DNS)")]
    [InlineData("link", 1, "Result: Down - Your Wi-Fi, router or cable")]
    [InlineData("lossy", 0, "Result: Slow - Your internet provider")]
    public async Task Selftest_names_the_fault_of_the_stand_in_network(string? fault, int expectedCode, string expected)
    {
        using var data = new DataFolder(standInSettings: true);
        if (fault is not null) StandInNetwork.Switch(fault, fault == "lossy" ? "on" : "off");
        try
        {
            var (code, text) = await Run("selftest");
            Assert.Contains(expected, text);
            Assert.Equal(expectedCode, code);
        }
        finally
        {
            if (fault is not null) StandInNetwork.Switch(fault, fault == "lossy" ? "off" : "on");
        }
    }

    static (int, string) Trim((int Code, string Text) r) => (r.Code, r.Text.Trim());
}
