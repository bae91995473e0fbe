using System;

namespace PrinterService.Console.Models
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The LogLevel name, such as "Information" or "Warning".
        /// </summary>
        public string Level { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;
    }
}
