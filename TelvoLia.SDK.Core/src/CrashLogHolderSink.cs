/*
 * Serilog sink that keeps recent log output in memory. Each event is rendered with the given
 * output template, cut to at most LOG_ITEM_MAX_LENGTH characters, and queued in a queue created
 * with capacity LOG_QUEUE_CAPACITY. GetLastLog joins the items the queue holds at that moment, one
 * per line.
 */
using System.Text;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using TelvoLia.Common.Collections;

namespace TelvoLia.SDK.Core;

public class CrashLogHolderSink : ILogEventSink
{
    private readonly MessageTemplateTextFormatter _formatter;
    private readonly LimitedCapacityConcurrentQueue<string> _items;

    public CrashLogHolderSink(string format)
    {
        _formatter = new MessageTemplateTextFormatter(format);
        _items = new LimitedCapacityConcurrentQueue<string>(DTO.Constants.LOG_QUEUE_CAPACITY);
    }

    public void Emit(LogEvent logEvent)
    {
        _items.Enqueue(RenderMessage(logEvent));
    }

    public string GetLastLog()
    {
        var builder = new StringBuilder();
        foreach (var item in _items.GetCurrentItems())
        {
            builder.AppendLine(item);
        }

        return builder.ToString();
    }

    private string RenderMessage(LogEvent logEvent)
    {
        using var renderSpace = new StringWriter();
        _formatter.Format(logEvent, renderSpace);
        // A longer message keeps only its first LOG_ITEM_MAX_LENGTH characters; shorter or equal
        // ones pass unchanged.
        if (renderSpace.ToString().Length > DTO.Constants.LOG_ITEM_MAX_LENGTH)
            return renderSpace.ToString().Substring(0, DTO.Constants.LOG_ITEM_MAX_LENGTH);
        return renderSpace.ToString();
    }
}
