using OutageLog.Core.Probing;

namespace OutageLog.Core.Config;

/// <summary>When an alert goes out, and the mail server it goes through. The webhook addresses and the
/// mail password are secrets, kept in the <see cref="CredentialStore"/>.</summary>
public sealed class AlertSettings
{
    /// <summary>A closed outage at least this long is announced; 0 announces every one.</summary>
    public int OutageMinutesBeforeAlert { get; set; } = 1;
    public int SlowdownMinutesBeforeAlert { get; set; } = 10;
    public bool OnSlowdown { get; set; }

    // One switch per likely place of an outage.
    public bool OnLocal { get; set; } = true;
    public bool OnProvider { get; set; } = true;
    public bool OnDns { get; set; } = true;
    public bool OnUnknown { get; set; } = true;

    public SmtpSettings Smtp { get; set; } = new();

    /// <summary>Whether outages with this likely place are announced.</summary>
    public bool WantsSource(FaultSource source) => source switch
    {
        FaultSource.Local => OnLocal,
        FaultSource.Provider => OnProvider,
        FaultSource.Dns => OnDns,
        _ => OnUnknown,
    };
}

/// <summary>The mail server for alerts; mail is sent when a host and at least one recipient are set.</summary>
public sealed class SmtpSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    /// <summary>Sign-in name; its password is the secret alert:smtp:password.</summary>
    public string User { get; set; } = "";
    public string From { get; set; } = "";
    public List<string> To { get; set; } = new();
}
