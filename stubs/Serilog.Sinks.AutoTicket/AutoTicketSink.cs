// STAND-IN for the maker's AutoTicket sink, which sends error events to a ticket service that can't be
// had here. This one writes each event at or above its level as one labelled line on standard error.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public bool IncludeProperties { get; set; } = true;
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration writeTo, string key,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel level = LogEventLevel.Error)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return writeTo.Sink(new AutoTicketSink(options), level);
    }
}

sealed class AutoTicketSink : ILogEventSink
{
    readonly AutoTicketSinkOptions _o;

    public AutoTicketSink(AutoTicketSinkOptions options) => _o = options;

    public void Emit(LogEvent e)
    {
        var line = $"[AutoTicket {_o.AppName} {_o.AppVersion} {_o.Environment}] {e.Level}: {e.RenderMessage()}";
        if (e.Exception is { } ex) line += $" ({ex.GetType().Name}: {ex.Message})";
        if (_o.IncludeProperties && e.Properties.Count > 0)
            line += " " + string.Join(", ", e.Properties.Select(p => p.Key + "=" + p.Value));
        Console.Error.WriteLine(line);
    }
}
