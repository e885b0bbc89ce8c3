using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Agent;

/// <summary>
/// Keeps the latest log lines for the panel. Program creates the sink before the panel exists, so
/// the lines are kept statically: the panel shows those logged before it opened and takes later
/// ones from <see cref="LineAdded"/>, raised on the logging thread.
/// </summary>
public sealed class StatusFormSink : ILogEventSink
{
    private const int MaxLines = 500;
    private static readonly Queue<string> _lines = new();
    private static readonly MessageTemplateTextFormatter _formatter = new("{Timestamp:HH:mm:ss} {Message:lj}");

    public static event Action<string>? LineAdded;

    public static string[] Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public void Emit(LogEvent logEvent)
    {
        using var writer = new StringWriter();
        _formatter.Format(logEvent, writer);
        var line = writer.ToString();
        lock (_lines)
        {
            _lines.Enqueue(line);
            if (_lines.Count > MaxLines) _lines.Dequeue();
        }
        LineAdded?.Invoke(line);
    }
}
