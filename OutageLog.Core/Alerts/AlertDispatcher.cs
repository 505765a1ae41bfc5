using System.Net.Http;
using System.Text;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using OutageLog.Core.Config;
using Serilog;

namespace OutageLog.Core.Alerts;

/// <summary>One alert, ready to go out on any channel.</summary>
public sealed class AlertMessage
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime TimeUtc { get; set; }
}

/// <summary>Where alerts go.</summary>
public interface IAlertSink
{
    /// <summary>True when the message went out; false makes the caller try again later.</summary>
    Task<bool> SendAsync(AlertMessage message, CancellationToken ct);
}

/// <summary>
/// Sends each alert to every configured channel: the Teams and Slack incoming webhooks (the addresses
/// stored as the secrets alert:teams and alert:slack) and mail through the SMTP server of the settings.
/// </summary>
public sealed class AlertDispatcher : IAlertSink
{
    public const string TeamsKey = "alert:teams";
    public const string SlackKey = "alert:slack";
    public const string SmtpPasswordKey = "alert:smtp:password";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    readonly Func<AppSettings> _settings;

    public AlertDispatcher(Func<AppSettings> settings) => _settings = settings;

    /// <summary>
    /// True when at least one configured channel took the message, false when every configured channel
    /// failed (so the caller tries again); nothing configured sends nothing and is true.
    /// </summary>
    public async Task<bool> SendAsync(AlertMessage message, CancellationToken ct)
    {
        bool? ok = null;
        foreach (var key in new[] { TeamsKey, SlackKey })
        {
            if (CredentialStore.TryGet(key, out var error) is { } url)
                ok = await PostAsync(key, url, message, ct).ConfigureAwait(false) || ok == true;
            else
                Log.Debug("Alert channel {Key} not used: {Error}", key, error);
        }
        var smtp = _settings().Alerts.Smtp;
        if (smtp.Host.Length > 0 && smtp.To.Count > 0)
            ok = await MailAsync(smtp, message, ct).ConfigureAwait(false) || ok == true;
        return ok ?? true;
    }

    static async Task<bool> PostAsync(string key, string url, AlertMessage message, CancellationToken ct)
    {
        try
        {
            var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["text"] = message.Title + "\n\n" + message.Body });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return true;
            Log.Warning("Alert to {Key} refused with HTTP {Code}", key, (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            Log.Warning("Alert to {Key} failed ({Type})", key, ex.GetType().Name);
        }
        return false;
    }

    static async Task<bool> MailAsync(SmtpSettings smtp, AlertMessage message, CancellationToken ct)
    {
        string? password = null;
        if (smtp.User.Length > 0 && (password = CredentialStore.TryGet(SmtpPasswordKey, out var error)) is null)
        {
            Log.Warning("Alert mail not sent: {Error}", error);
            return false;
        }
        try
        {
            var mail = new MimeMessage { Subject = message.Title, Body = new TextPart("plain") { Text = message.Body } };
            mail.From.Add(MailboxAddress.Parse(smtp.From.Length > 0 ? smtp.From : smtp.User));
            foreach (var to in smtp.To) mail.To.Add(MailboxAddress.Parse(to));
            using var client = new SmtpClient();
            await client.ConnectAsync(smtp.Host, smtp.Port, SecureSocketOptions.Auto, ct).ConfigureAwait(false);
            if (password is not null) await client.AuthenticateAsync(smtp.User, password, ct).ConfigureAwait(false);
            await client.SendAsync(mail, ct).ConfigureAwait(false);
            await client.DisconnectAsync(true, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Warning("Alert mail failed ({Type})", ex.GetType().Name);
            return false;
        }
    }
}
