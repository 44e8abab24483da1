/*
 * Immutable log record stamped with local time at construction, carrying a severity, a message and
 * an optional exception.
 */
using System;

namespace Brironix.ERPAnalyser.Core
{
    public class LogEntry
    {
        public readonly DateTime TimeStamp;
        public readonly LoggingEventType Severity;
        public readonly string Message;
        public readonly Exception Exception;

        public LogEntry(LoggingEventType severity, string message, Exception exception = null)
        {
            TimeStamp = DateTime.Now;
            Severity = severity;
            Message = message;
            Exception = exception;
        }

        public override string ToString()
        {
            var exceptionString = string.Empty;
            if (Exception != null)
            {
                exceptionString = $": {Exception.ToString()}";
            }

            // The ' - ' separator is always added, so Warning with message 'low' and no exception
            // renders as 'Warning - low - '; an exception's full text then follows after ': '.
            var exceptionInnerMessageString = $" - {Exception?.InnerException?.Message ?? string.Empty}";
            return $"{Severity} - {Message}{exceptionInnerMessageString}{exceptionString}";
        }
    }
}
