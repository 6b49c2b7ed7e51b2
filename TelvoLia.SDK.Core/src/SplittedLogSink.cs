/*
 * Serilog sink that writes rendered events to text files. It switches between a common log file
 * and per-user files depending on whether the directory getter returns a path, and it checks this
 * on every event. While there is no user directory, events go to a file opened at the given common
 * name. Once there is one, the common file is closed and events go to a file in that directory
 * named by the current UTC tick count. A new user file is started when the current one is full or
 * no longer writable, and whenever AppLogPortionResetRequested arrives on the event bus.
 */
using LanguageExt;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.Core;
using static LanguageExt.Prelude;

public class SplittedLogSink : ILogEventSink, IDisposable
{
    private SplittedLogSink.LogFilePortion _commonLogFilePortion;
    private SplittedLogSink.LogFilePortion _lastLogPortion;
    private readonly IEventBus _eventBus;
    private readonly MessageTemplateTextFormatter _formater;
    private readonly string _logFileName;
    private readonly GetUserLogDirectory _getUserLogDirectory;
    private readonly long _maxFileSize;
        
    /// <summary>
    /// The default limit of 10485760 bytes is 10 × 1024 × 1024, i.e. 10 MiB per file.
    /// </summary>
    public SplittedLogSink(IEventBus eventBus, GetUserLogDirectory getUserLogDirectory, string format,
        string logFileName, long maxFileSize = 10485760L)
    {
        _eventBus = eventBus;
        _getUserLogDirectory = getUserLogDirectory;
        _formater = new MessageTemplateTextFormatter(format);
        _logFileName = logFileName;
        _maxFileSize = maxFileSize;
        _eventBus.Subscribe<AppLogPortionResetRequested>(_ => SetNextLogPortion());
    }

    public void Emit(LogEvent logEvent)
    {
        if (!_getUserLogDirectory().IsSome)
        {
            // If the user directory goes away again later, the common file is opened again in
            // append mode and continues where it stopped.
            if (_commonLogFilePortion == null)
                _commonLogFilePortion = new SplittedLogSink.LogFilePortion(_logFileName, _maxFileSize);
            _commonLogFilePortion.WriteMessage(RenderMessage(logEvent));
        }
        else
        {
            _commonLogFilePortion?.Close();
            _commonLogFilePortion = null;
            // The user file is created on the first event after the directory appears, and
            // replaced once the current one reports overflow.
            if (_lastLogPortion == null || _lastLogPortion.HasOverflow)
                SetNextLogPortion();
            _lastLogPortion.WriteMessage(RenderMessage(logEvent));
        }
    }

    public void SetNextLogPortion()
    {
        // The old file is closed first, so it cannot stay open next to the new one.
        _lastLogPortion?.Close();
        GetNextLogPortion().IfSome(c => _lastLogPortion = c);
    }

    private Option<LogFilePortion> GetNextLogPortion()
    {
        var logDirectoryPath = _getUserLogDirectory();
        return logDirectoryPath.Match(
            userLogDirectory => Some(new LogFilePortion(
                Path.Combine(userLogDirectory, $"{DateTime.UtcNow.Ticks}.log"),
                _maxFileSize)),
            () => None);
    }

    private string RenderMessage(LogEvent logEvent)
    {
        using var renderSpace = new StringWriter();
        _formater.Format(logEvent, renderSpace);
        return renderSpace.ToString();
    }

    public void Dispose()
    {
        _commonLogFilePortion?.Dispose();
        _lastLogPortion?.Dispose();
    }

    public class LogFilePortion : IDisposable
    {
        private readonly StreamWriter _streamWriter;
        private readonly object _lockObject;
        private readonly long _maxFileSize;

        public LogFilePortion(string logFilePath, long maxFileSize)
        {
            // Opened for appending, so an existing file at this path keeps its content, and that
            // content counts toward the size limit.
            _streamWriter = new StreamWriter(logFilePath, true);
            _lockObject = new object();
            _maxFileSize = maxFileSize;
        }

        /// <summary>
        /// True after Close, since a closed stream can't write, or once the length reaches the
        /// limit. With 10485760 bytes, a file of exactly that size is full. The message that
        /// crosses the limit is still written in full, so a file can end slightly larger.
        /// </summary>
        public bool HasOverflow =>
            !_streamWriter.BaseStream.CanWrite || _streamWriter?.BaseStream?.Length >= _maxFileSize;

        public void WriteMessage(string message)
        {
            lock (_lockObject)
            {
                // Messages for a full file are dropped here. The user path rotates before calling
                // this, but the common file is never replaced, so once it is full its later
                // messages are lost.
                if (HasOverflow)
                    return;
                _streamWriter.Write(message);
                // Flushed after each message so the text is on disk without waiting for the
                // writer's buffer.
                _streamWriter.Flush();
            }
        }

        public void Close()
        {
            _streamWriter.Close();
        }

        public void Dispose()
        {
            _streamWriter.Dispose();
        }
    }
}
