using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using PrinterService.Console.Models;

namespace PrinterService.Console.Services
{
    /// <summary>
    /// Keeps the program's log for the Log tab. As a logger provider it receives every entry
    /// written through the App's logger factory, from any thread.
    /// </summary>
    public class LogCollectionService : ILoggerProvider, ILogger
    {
        private readonly List<LogEntry> _logs = new();
        private readonly object _lockObject = new();

        public event EventHandler? CollectionChanged;

        /// <summary>
        /// A copy of the entries, oldest first, safe to read while others are added.
        /// </summary>
        public List<LogEntry> Logs
        {
            get
            {
                lock (_lockObject)
                {
                    return _logs.ToList();
                }
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                _logs.Clear();
            }
        }

        public ILogger CreateLogger(string categoryName) => this;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            if (exception != null)
            {
                message += $" ({exception.Message})";
            }

            lock (_lockObject)
            {
                _logs.Add(new LogEntry { Timestamp = DateTime.Now, Level = logLevel.ToString(), Message = message });
            }
            // Raised outside the lock, so a handler that waits on the UI thread cannot block
            // other threads that are logging.
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
        }
    }
}
