using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ObveTor.Tests.Support;

/// <summary>
/// Serilog's Log.Logger (debug level) while this lives: keeps each event's rendered message, followed by
/// its exception's message if it has one; disposing puts the previous logger back.
/// </summary>
public sealed class LogSink : ILogEventSink, IDisposable
{
    private readonly ILogger _previous = Log.Logger;
    private readonly List<string> _lines = [];

    public LogSink() => Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(this).CreateLogger();

    public string[] Lines
    {
        get
        {
            lock (_lines)
                return [.. _lines];
        }
    }

    public void Emit(LogEvent logEvent)
    {
        lock (_lines)
            _lines.Add(logEvent.Exception == null ? logEvent.RenderMessage() : logEvent.RenderMessage() + " " + logEvent.Exception.Message);
    }

    public void Dispose() => Log.Logger = _previous;
}
